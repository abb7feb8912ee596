using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;
using DalraVio.Settings;
using Google.Protobuf;
using Hbb;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>The host runtime started as App starts it (approve-mode "both"), registered with the hub stand-in.</summary>
public sealed class HostRuntimeFixture : IAsyncLifetime
{
    private TestHome home = null!;
    internal ManagedHostRuntimeOwner Runtime = null!;
    internal readonly ConcurrentQueue<KeyValuePair<string, string>> Events = new ConcurrentQueue<KeyValuePair<string, string>>();

    public async Task InitializeAsync()
    {
        home = new TestHome();
        ManagedRuntimeProfile profile = await ManagedRuntimeProfile.OpenAsync();
        await home.UseHubAsync(profile);
        await profile.SetOptionAsync(SettingsSchema.Connection, "approve-mode", "both");
        await profile.StopAsync();
        Runtime = await ManagedHostRuntimeOwner.StartAsync(
            new ManagedWindowsDesktopHost(address => address != null, (_, token) => Task.CompletedTask, error => { }).CreateConfiguration());
        Runtime.ConnectionManager.Start((name, json) => Events.Enqueue(new KeyValuePair<string, string>(name, json)));
        for (int i = 0; i < 200 && Runtime.NetworkState != LocalHostNetworkState.Connected; i++) await Task.Delay(50);
    }

    internal string Folder => home.Folder;

    /// <summary>Opens a controller link, checks the host's identity proof and returns the login challenge.</summary>
    internal async Task<(PeerConnection link, Hash hash)> ConnectAsync(CancellationToken token)
    {
        var route = new PeerConnectOptions
        {
            Hub = "127.0.0.1:" + home.Hub.Port, HubKey = home.Hub.PublicKey, LocalId = "100000001", PeerId = Runtime.LocalId, ForceRelay = true
        };
        PeerConnection link = await PeerConnector.ConnectAsync(route, token);
        Hash hash = (await NextAsync(link, m => m.Hash != null, token)).Hash;
        byte[] signed = HostSession.SignedText(link.Transport.Frames.Binding, hash.Challenge);
        Assert.True(Ed25519.Verify(hash.Signature.ToByteArray(), 0, link.PeerPublicKey, 0, signed, 0, signed.Length));
        return (link, hash);
    }

    internal static Task LoginAsync(PeerConnection link, Hash hash, string? password, CancellationToken token)
    {
        var login = new LoginRequest { MyId = "100000001", MyName = "operator" };
        if (password != null)
            login.Password = ByteString.CopyFrom(LinkKeys.Hash(LoginCredentials.SaltPassword(password, hash.Salt), Encoding.UTF8.GetBytes(hash.Challenge)));
        return link.Transport.Frames.SendAsync(new Message { LoginRequest = login }, token);
    }

    internal static async Task<Message> NextAsync(PeerConnection link, Func<Message, bool> wanted, CancellationToken token)
    {
        while (true)
        {
            Message message = await link.Transport.Frames.ReceiveAsync(Message.Parser, token) ?? throw new EndOfStreamException();
            if (wanted(message)) return message;
        }
    }

    /// <summary>The latest connection-manager event named <paramref name="name"/> that matches, waited for up to 10 s.</summary>
    internal async Task<string> EventAsync(string name, Func<string, bool> matches)
    {
        for (int i = 0; i < 200; i++)
        {
            string? found = Events.Where(e => e.Key == name && matches(e.Value)).Select(e => e.Value).LastOrDefault();
            if (found != null) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException("No " + name + " event.");
    }

    public async Task DisposeAsync()
    {
        await Runtime.StopAsync();
        home.Dispose();
    }
}

public class HostSessionTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public HostSessionTests(HostRuntimeFixture host) => this.host = host;

    private static bool Login(Message m) => m.LoginResponse != null;

    [Fact]
    public async Task The_peer_info_carries_the_wallpaper_and_a_display_the_host_lacks_is_answered_with_its_display_count_block_input_with_its_state_and_elevation_with_a_reason()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Mono takes ApplicationData from XDG_CONFIG_HOME, where the theme's transcoded wallpaper is looked for first.
        string themes = Path.Combine(host.Folder, "config", "Microsoft", "Windows", "Themes");
        Directory.CreateDirectory(themes);
        using (var wallpaper = new System.Drawing.Bitmap(64, 36)) wallpaper.Save(Path.Combine(themes, "TranscodedWallpaper"), System.Drawing.Imaging.ImageFormat.Png);
        var (link, hash) = await host.ConnectAsync(timeout.Token);
        using (link)
        {
            await HostRuntimeFixture.LoginAsync(link, hash, host.Runtime.TemporaryPassword, timeout.Token);
            PeerInfo peer = (await HostRuntimeFixture.NextAsync(link, Login, timeout.Token)).LoginResponse.PeerInfo;
            Assert.True(HostDesktopWallpaper.ValidJpeg(Convert.FromBase64String(JsonValueReader.GetString(peer.PlatformAdditions, "wallpaper_preview_jpeg"))));
            await link.Transport.Frames.SendAsync(new Message { Misc = new Misc { SwitchDisplay = new SwitchDisplay { Display = peer.Displays.Count + 1 } } }, timeout.Token);
            SwitchDisplay shown = (await HostRuntimeFixture.NextAsync(link, m => m.Misc?.SwitchDisplay != null, timeout.Token)).Misc.SwitchDisplay;
            Assert.Equal((peer.Displays.Count, -1, -1), (shown.Display, shown.Width, shown.Height));

            // Without a Windows desktop the block fails and the viewer is told so.
            await link.Transport.Frames.SendAsync(new Message { Misc = new Misc { Option = new OptionMessage { BlockInput = OptionMessage.Types.BoolOption.Yes } } }, timeout.Token);
            BackNotification state = (await HostRuntimeFixture.NextAsync(link, m => m.Misc?.BackNotification != null, timeout.Token)).Misc.BackNotification;
            Assert.Equal(BackNotification.Types.BlockInputState.BlkOnFailed, state.BlockInputState);

            // Nor is there a local user to consent to elevation: the request is answered with the reason.
            await link.Transport.Frames.SendAsync(new Message { Misc = new Misc { ElevationRequest = new ElevationRequest { Direct = true } } }, timeout.Token);
            Misc elevation = (await HostRuntimeFixture.NextAsync(link, m => m.Misc?.UnionCase == Misc.UnionOneofCase.ElevationResponse, timeout.Token)).Misc;
            Assert.NotEmpty(elevation.ElevationResponse);
        }
    }

    [Fact]
    public async Task A_login_without_password_waits_for_the_click_and_a_rejected_peer_is_closed()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Connections of the tests before this one are older.
        int id = host.Events.Where(e => e.Key == "add-connection").Select(e => JsonValueReader.GetInt(e.Value, "id")).DefaultIfEmpty(0).Max();
        var (approved, hash) = await host.ConnectAsync(timeout.Token);
        using (approved)
        {
            await HostRuntimeFixture.LoginAsync(approved, hash, null, timeout.Token);
            int older = id;
            string pending = await host.EventAsync("add-connection", json => JsonValueReader.GetInt(json, "id") > older && !JsonValueReader.GetBool(json, "authorized"));
            Task<Message> answer = HostRuntimeFixture.NextAsync(approved, Login, timeout.Token);
            await Task.Delay(300);
            Assert.False(answer.IsCompleted);
            id = JsonValueReader.GetInt(pending, "id");
            Assert.True(host.Runtime.ConnectionManager.Authorize(id));
            Assert.NotNull((await answer).LoginResponse.PeerInfo);
            await host.EventAsync("add-connection", json => JsonValueReader.GetInt(json, "id") == id && JsonValueReader.GetBool(json, "authorized"));

        }

        var (rejected, second) = await host.ConnectAsync(timeout.Token);
        using (rejected)
        {
            await HostRuntimeFixture.LoginAsync(rejected, second, null, timeout.Token);
            string pending = await host.EventAsync("add-connection", json => JsonValueReader.GetInt(json, "id") > id);
            Assert.True(host.Runtime.ConnectionManager.Remove(JsonValueReader.GetInt(pending, "id")), pending);
            await Assert.ThrowsAnyAsync<Exception>(() => HostRuntimeFixture.NextAsync(rejected, m => false, timeout.Token));
            Assert.False(timeout.IsCancellationRequested);
        }
    }
}

public class HostAttemptLimitTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public HostAttemptLimitTests(HostRuntimeFixture host) => this.host = host;

    [Fact]
    public async Task Repeated_wrong_passwords_block_the_address_even_for_the_right_password()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var (link, hash) = await host.ConnectAsync(timeout.Token);
            using (link)
            {
                await HostRuntimeFixture.LoginAsync(link, hash, "wrong" + attempt, timeout.Token);
                Assert.Equal("Wrong Password", (await HostRuntimeFixture.NextAsync(link, m => m.LoginResponse != null, timeout.Token)).LoginResponse.Error);
            }
        }
        var (blocked, challenge) = await host.ConnectAsync(timeout.Token);
        using (blocked)
        {
            await HostRuntimeFixture.LoginAsync(blocked, challenge, host.Runtime.TemporaryPassword, timeout.Token);
            LoginResponse refused = (await HostRuntimeFixture.NextAsync(blocked, m => m.LoginResponse != null, timeout.Token)).LoginResponse;
            Assert.Null(refused.PeerInfo);
            Assert.Equal("Too many wrong password attempts", refused.Error);
        }
    }
}

public class HostRuntimeServiceTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public HostRuntimeServiceTests(HostRuntimeFixture host) => this.host = host;

    [Fact]
    public async Task Lan_discovery_answers_a_ping_with_the_host_id()
    {
        using var client = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        byte[] ping = new RendezvousMessage { PeerDiscovery = new PeerDiscovery { Cmd = "ping" } }.ToByteArray();
        await client.SendAsync(ping, ping.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, ManagedLanDiscoveryOwner.Port));
        var reply = client.ReceiveAsync();
        Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(5000)));
        PeerDiscovery pong = RendezvousMessage.Parser.ParseFrom(reply.Result.Buffer).PeerDiscovery;
        Assert.Equal(("pong", host.Runtime.LocalId), (pong.Cmd, pong.Id));
    }

    [Fact]
    public async Task A_permanent_password_saved_and_turned_on_is_accepted_without_a_restart()
    {
        // As the main window does: the bridge saves the password, then the settings panel turns it on.
        Assert.True(new ManagedMainWindowBridge(host.Runtime).SetPermanentPassword("Correct-Horse-7"));
        Assert.True(host.Runtime.ClientSettings.SetPermanentPasswordEnabled(true));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var (link, hash) = await host.ConnectAsync(timeout.Token);
        using (link)
        {
            await HostRuntimeFixture.LoginAsync(link, hash, "Correct-Horse-7", timeout.Token);
            Assert.NotNull((await HostRuntimeFixture.NextAsync(link, m => m.LoginResponse != null, timeout.Token)).LoginResponse.PeerInfo);
        }
    }

    [Fact]
    public async Task A_peer_off_the_allowed_list_is_refused_at_login()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        IClientSettingsFacade settings = host.Runtime.ClientSettings;
        IncomingPeerIdPolicy.Bind(settings);
        settings.SetOption("whitelist", "111111111, 222222222;333333333");
        try
        {
            var (link, hash) = await host.ConnectAsync(timeout.Token);
            using (link)
            {
                await HostRuntimeFixture.LoginAsync(link, hash, host.Runtime.TemporaryPassword, timeout.Token);
                LoginResponse refused = (await HostRuntimeFixture.NextAsync(link, m => m.LoginResponse != null, timeout.Token)).LoginResponse;
                Assert.Equal("Connection not allowed", refused.Error);
            }
        }
        finally
        {
            settings.SetOption("whitelist", "");
            IncomingPeerIdPolicy.Bind(null!);
        }
    }

    [Fact]
    public void Keep_awake_option_holds_the_display_lock_until_it_is_turned_off()
    {
        IClientSettingsFacade settings = host.Runtime.ClientSettings;
        settings.SetOption(RunningWakeLockService.OptionKey, "Y");
        RunningWakeLockService.Refresh(settings);
        Assert.True(DisplayWakeLock.IsHeld);
        Assert.True(RunningWakeLockService.TryReapply());

        settings.SetOption(RunningWakeLockService.OptionKey, "N");
        RunningWakeLockService.Refresh(settings);
        // Only an open incoming session may still hold it.
        Assert.Equal(IncomingSessionWakeLockService.HasActive, DisplayWakeLock.IsHeld);
    }
}
