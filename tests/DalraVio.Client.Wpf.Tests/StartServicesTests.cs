using System.Collections.Generic;
using System.Web.Script.Serialization;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class StartServicesTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public StartServicesTests(HostRuntimeFixture host) => this.host = host;

    [Fact]
    public void Autostart_runs_the_main_instance_in_the_tray_while_helper_starts_run_beside_it()
    {
        string runValue = StartupRegistrationService.RunValue(@"C:\Program Files\DalraVio\DalraVio.exe", true);
        Assert.Equal("\"C:\\Program Files\\DalraVio\\DalraVio.exe\" --tray -logs", runValue);
        Assert.True(MainInstanceCommandService.TakesMainInstance(new[] { "--tray", "-logs" }));
        Assert.True(MainInstanceCommandService.TakesMainInstance(new[] { "--connect" }));
        Assert.False(MainInstanceCommandService.TakesMainInstance(new[] { "--connect", "123456789", "--relay" }));
        Assert.False(MainInstanceCommandService.TakesMainInstance(new[] { "--apply-update", "a.msi", "DalraVio.exe", "42", "r" }));
        Assert.False(MainInstanceCommandService.TakesMainInstance(new[] { "--repair-firewall" }));
    }

    [Fact]
    public void Peer_lists_keep_the_latest_recent_first_and_give_back_a_saved_contact_password()
    {
        // The main window's bridge over the running host's settings, as App joins them.
        var peers = new ManagedMainWindowBridge(host.Runtime);
        for (int i = 0; i < 32; i++)
            peers.RecordRecentPeer("1000000" + i.ToString("00"));
        peers.RecordRecentPeer("100 000 005");
        Assert.True(peers.SetPeerFavorite("100000005", true));
        Assert.True(peers.AddAddressBookPeer(new PeerSessionModel { Id = "777 888 999", Alias = "Office", Password = "s3cret", Tags = new[] { "work" }, Note = "desk" }));
        // Adding it again, as the view model does with empty fields, keeps what is stored.
        Assert.True(peers.AddAddressBookPeer(new PeerSessionModel { Id = "777888999", Alias = "", Password = "", Tags = new string[0], Note = "" }));

        var recent = Read(peers.GetRecentSessionsJson());
        Assert.Equal(30, recent.Length);
        Assert.Equal("100000005", recent[0]["id"]);
        Assert.Equal(true, recent[0]["is_favorite"]);
        var book = Read(peers.GetAddressBookSessionsJson());
        Assert.Equal("s3cret", book[0]["password"]);
        Assert.Equal(new object[] { "work" }, book[0]["tags"]);
        Assert.Equal("desk", book[0]["note"]);
        Assert.Equal("Office", peers.GetAddressBookAlias("777888999"));
        Assert.DoesNotContain("s3cret", host.Runtime.ClientSettings.GetLocalOption(ManagedPeerLists.AddressBookOptionKey));
        Assert.True(peers.RemoveAddressBookPeer("777888999"));
        Assert.Empty(Read(peers.GetAddressBookSessionsJson()));
    }

    private static Dictionary<string, object>[] Read(string json) => new JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(json);
}
