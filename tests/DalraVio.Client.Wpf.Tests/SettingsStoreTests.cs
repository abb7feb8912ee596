using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalraVio.Client.Wpf.Services;
using DalraVio.InstallPolicy;
using DalraVio.Session;
using DalraVio.Settings;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>
/// The settings store as the host runtime opens it (ManagedRuntimeProfile.OpenAsync), in a temporary
/// LocalAppData: Mono takes LocalApplicationData from XDG_DATA_HOME and its data-protection key store
/// from XDG_CONFIG_HOME.
/// </summary>
public class SettingsStoreTests : IDisposable
{
    private static readonly string Home = Path.Combine(Path.GetTempPath(), "dalravio-settings-" + Guid.NewGuid().ToString("N"));

    static SettingsStoreTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    }

    public SettingsStoreTests()
    {
        Assert.StartsWith(Home, UserDataReset.DefaultRoot);
        if (Directory.Exists(UserDataReset.DefaultRoot)) Directory.Delete(UserDataReset.DefaultRoot, true);
    }

    public void Dispose() => Directory.Delete(Home, true);

    private static string StoreFile(string name) => Path.Combine(UserDataReset.DefaultRoot, "settings", name);

    private static void EditStoredField(string name, string field, string value)
    {
        var json = new JavaScriptSerializer();
        var document = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(StoreFile(name)));
        document[field] = value;
        File.WriteAllText(StoreFile(name), json.Serialize(document));
    }

    [Fact]
    public async Task First_start_creates_the_identity_and_the_next_start_reads_the_same_one()
    {
        ManagedRuntimeProfile first = await ManagedRuntimeProfile.OpenAsync();
        string id = first.LocalId;
        byte[] publicKey = first.CopyPublicKey();
        string salt = first.Identity.ReadIdentity().Salt;
        Assert.Matches("^[1-9][0-9]{8}$", id);
        Assert.Equal(32, publicKey.Length);
        Assert.Equal(64, first.CopySecretKey().Length);
        Assert.NotEmpty(salt);
        Assert.True(first.IsFirstRunIdentity);
        await first.StopAsync();

        ManagedRuntimeProfile second = await ManagedRuntimeProfile.OpenAsync();
        Assert.Equal(id, second.LocalId);
        Assert.Equal(publicKey, second.CopyPublicKey());
        Assert.Equal(salt, second.Identity.ReadIdentity().Salt);
        Assert.True(second.IsFirstRunIdentity);
        Assert.Equal("hub.example", second.ConnectionProfile.CopyOptions()["custom-rendezvous-server"]);
        await second.StopAsync();
    }

    [Fact]
    public async Task Options_set_as_the_settings_facade_sets_them_are_there_after_reopening()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        await profile.SetOptionAsync(SettingsSchema.Connection, "enable-keyboard", "N");
        await profile.SetOptionAsync(SettingsSchema.Connection, "enable-terminal", "N");
        // As the main window writes it on every start.
        await profile.SetOptionAsync(SettingsSchema.Connection, "enable-tunnel", "N");
        await profile.SetOptionAsync(SettingsSchema.Connection, "custom-rendezvous-server", " HUB.example:1314 ");
        await profile.SetOptionAsync(SettingsSchema.UserDefault, "view_style", "stretch");
        await profile.StopAsync();

        profile = await ManagedRuntimeProfile.OpenAsync();
        HostPermission permissions = HostSessionPermissions.FromProfile(profile);
        Assert.False(permissions.HasFlag(HostPermission.Keyboard));
        Assert.True(permissions.HasFlag(HostPermission.Clipboard));
        Assert.Equal((false, true), (permissions.HasFlag(HostPermission.Terminal), permissions.HasFlag(HostPermission.Tunnel)));
        Assert.Equal("hub.example", profile.GetOption(SettingsSchema.Connection, "custom-rendezvous-server"));
        Assert.Equal("stretch", profile.GetOption(SettingsSchema.UserDefault, "view_style"));
        await profile.StopAsync();
    }

    [Fact]
    public async Task Permanent_password_is_stored_and_matched_and_a_wrong_one_is_not()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        await profile.EnsureHostPasswordMaterialAsync();
        byte[] digest = await profile.SetPermanentPasswordAsync("correct horse");
        Assert.True(profile.HasPermanentPassword());
        await profile.StopAsync();

        profile = await ManagedRuntimeProfile.OpenAsync();
        SettingsDocument.StoredIdentity stored = profile.Identity.ReadIdentity();
        Assert.True(PermanentPasswordStorage.MatchesStoredHash("correct horse", stored.PasswordStorage, stored.Salt));
        Assert.False(PermanentPasswordStorage.MatchesStoredHash("correct horsE", stored.PasswordStorage, stored.Salt));
        Assert.DoesNotContain("correct horse", File.ReadAllText(StoreFile("identity.json")));
        Assert.Equal(digest, await profile.SetPermanentPasswordAsync("correct horse"));
        await profile.StopAsync();
    }

    [Fact]
    public async Task Clear_text_password_from_an_older_store_is_upgraded_to_its_salted_digest()
    {
        await (await ManagedRuntimeProfile.OpenAsync()).StopAsync();
        EditStoredField("identity.json", "password", "old secret");

        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        Assert.False(profile.HasPermanentPassword());
        await profile.EnsureHostPasswordMaterialAsync();
        SettingsDocument.StoredIdentity stored = profile.Identity.ReadIdentity();
        Assert.True(profile.HasPermanentPassword());
        Assert.True(PermanentPasswordStorage.MatchesStoredHash("old secret", stored.PasswordStorage, stored.Salt));
        Assert.DoesNotContain("old secret", File.ReadAllText(StoreFile("identity.json")));
        await profile.StopAsync();
    }

    [Fact]
    public async Task Host_policy_follows_the_stored_approval_and_temporary_password_options()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        await profile.SetOptionAsync(SettingsSchema.Connection, "approve-mode", "click");
        await profile.SetOptionAsync(SettingsSchema.Connection, "temporary-password-length", "8");
        await profile.SetOptionAsync(SettingsSchema.Connection, "allow-numeric-one-time-password", "Y");
        await profile.SetOptionAsync(SettingsSchema.Connection, "verification-method", "use-permanent-password");
        await profile.EnsureHostPasswordMaterialAsync();
        using (ManagedHostPolicy policy = ManagedHostPolicy.Create(profile))
        {
            Assert.Equal(HostApprovalMode.Click, policy.Approval);
            // No permanent password is set, so the temporary one stays on despite the method.
            Assert.Matches("^[0-9]{8}$", policy.Credentials.TemporaryPassword);
        }
        await profile.StopAsync();
    }

    [Fact]
    public async Task Saved_peer_password_is_kept_protected_and_unreadable_for_another_identity()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        ManagedRuntimeProfile.IdentitySnapshot identity = profile.CaptureIdentitySnapshot();
        byte[] digest = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        await ManagedPeerProfileBinding.SavePasswordAsync(profile.Owner, "987654321", identity.Keys, identity.Identity, profile.AccountSid, digest);

        SettingsDocument peer = await ManagedPeerProfileBinding.LoadAsync(profile.Owner, "987654321");
        Assert.Equal(digest, ManagedPeerProfileBinding.ReadPassword(peer, identity.Keys, identity.Identity, profile.AccountSid));
        Assert.DoesNotContain(Convert.ToBase64String(digest), File.ReadAllText(StoreFile("peers/987654321.json")));

        SettingsDocument other = InitialIdentity.Create();
        using (var keys = new AccountKeyContext(profile.AccountSid, other, profile.CopyMachineUuid()))
            Assert.Throws<InvalidDataException>(() => ManagedPeerProfileBinding.ReadPassword(peer, keys, other, profile.AccountSid));
        await profile.StopAsync();
    }

    [Fact]
    public async Task Damaged_preferences_are_quarantined_and_recreated_but_a_damaged_identity_stops_the_start()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        string id = profile.LocalId;
        await profile.StopAsync();
        File.WriteAllText(StoreFile("local.json"), "{\"options\":");

        profile = await ManagedRuntimeProfile.OpenAsync();
        Assert.Equal(id, profile.LocalId);
        Assert.False(profile.IsFirstRunIdentity);
        string quarantined = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(StoreFile("local.json"))!, "local.json.quarantined-*"));
        Assert.Equal("{\"options\":", File.ReadAllText(quarantined));
        await profile.SetOptionAsync(SettingsSchema.Local, "first-run-id", id);
        await profile.StopAsync();
        profile = await ManagedRuntimeProfile.OpenAsync();
        Assert.True(profile.IsFirstRunIdentity);
        await profile.StopAsync();

        File.WriteAllText(StoreFile("identity.json"), "not json");
        await Assert.ThrowsAsync<InvalidDataException>(ManagedRuntimeProfile.OpenAsync);
        Assert.Equal("not json", File.ReadAllText(StoreFile("identity.json")));
    }

    [Fact]
    public async Task Settings_pinned_to_another_account_are_moved_aside_and_a_new_id_is_made()
    {
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        string id = profile.LocalId;
        await profile.StopAsync();
        EditStoredField("identity.json", "owner", "S-1-5-21-1-2-3-1001");

        profile = await ManagedRuntimeProfile.OpenAsync();
        Assert.NotEqual(id, profile.LocalId);
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(UserDataReset.DefaultRoot)!, "DalraVio.reset-*"));
        await profile.StopAsync();
    }
}
