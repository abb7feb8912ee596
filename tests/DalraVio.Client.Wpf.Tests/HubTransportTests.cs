using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Services;
using DalraVio.Hub;
using DalraVio.Session;
using DalraVio.Settings;
using Google.Protobuf;
using Hbb;
using Xunit;

// The settings tests and these swap the process-wide settings root (XDG_DATA_HOME), so classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraVio.Client.Wpf.Tests;

/// <summary>
/// A host profile registered through ManagedHubOwner with the hub stand-in on loopback. Its first-run ID is
/// taken on the hub beforehand by another device. Incoming requests are accepted with IncomingPeerConnector
/// and answer one frame reversed.
/// </summary>
public sealed class HubHostFixture : IAsyncLifetime
{
    private TestHome home = null!;
    internal HubServer Hub = null!;
    internal ManagedRuntimeProfile Profile = null!;
    internal ManagedHubOwner Owner = null!;
    internal string TakenId = "";
    internal readonly ConcurrentQueue<string> HostRoutes = new ConcurrentQueue<string>();

    public async Task InitializeAsync()
    {
        home = new TestHome();
        Hub = home.Hub;
        Profile = await ManagedRuntimeProfile.OpenAsync();
        TakenId = Profile.LocalId;
        await home.UseHubAsync(Profile);
        var other = new RegisterPk { Id = TakenId, Uuid = ByteString.CopyFromUtf8("another device"), Pk = ByteString.CopyFrom(new byte[32]) };
        (await HubRegistration.ConnectAsync(Route(Hub.PublicKey), other, CancellationToken.None)).Dispose();
        Owner = new ManagedHubOwner(Profile, Accept);
        Owner.Start();
        for (int i = 0; i < 200 && !Owner.IsConnected; i++) await Task.Delay(50);
    }

    internal PeerConnectOptions Route(string key) => new PeerConnectOptions { Hub = "127.0.0.1:" + Hub.Port, HubKey = key, LocalId = "100000001", PeerId = Profile.LocalId };

    private async Task Accept(HubIncomingRequest request, CancellationToken token)
    {
        using (IncomingPeerConnection incoming = await IncomingPeerConnector.ConnectAsync(request, HostPermission.None, address => true, token))
        {
            HostRoutes.Enqueue(incoming.Route);
            byte[] frame = await incoming.Transport.Frames.ReceiveAsync(token);
            await incoming.Transport.Frames.SendAsync(Enumerable.Reverse(frame).ToArray(), token);
        }
    }

    public async Task DisposeAsync()
    {
        await Owner.StopAsync();
        await Profile.StopAsync();
        home.Dispose();
    }
}

public class HubTransportTests : IClassFixture<HubHostFixture>
{
    private readonly HubHostFixture host;

    public HubTransportTests(HubHostFixture host) => this.host = host;

    [Fact]
    public async Task Host_registers_with_a_fresh_id_when_its_first_run_id_is_taken_keeps_the_hub_name_and_shows_online()
    {
        Assert.True(host.Owner.IsConnected);
        Assert.NotEqual(host.TakenId, host.Profile.LocalId);
        Assert.False(host.Profile.IsFirstRunIdentity);
        for (int i = 0; i < 100 && host.Profile.GetOption(SettingsSchema.Connection, "hub-display-name") != host.Hub.Name; i++) await Task.Delay(50);
        Assert.Equal(host.Hub.Name, host.Profile.GetOption(SettingsSchema.Connection, "hub-display-name"));

        IReadOnlyDictionary<string, bool> online = await ManagedPeerOnlineQuery.QueryAsync(
            "127.0.0.1:" + host.Hub.Port, "100000001", new[] { host.Profile.LocalId, "999999999" }, CancellationToken.None);
        Assert.True(online[host.Profile.LocalId]);
        Assert.False(online["999999999"]);
    }

    [Theory]
    [InlineData(false, 5000, "Direct")]
    [InlineData(true, 5000, "Relay")]
    [InlineData(false, 0, "Relay")] // no direct link within the punch timeout: falls back to the relay
    public async Task Controller_reaches_the_host_and_bytes_cross_the_encrypted_link_both_ways(bool forceRelay, int punchMs, string route)
    {
        PeerConnectOptions options = ManagedOutgoingRoute.Create(host.Profile, host.Profile.LocalId, forceRelay, TimeSpan.FromMilliseconds(punchMs));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using (PeerConnection link = await PeerConnector.ConnectAsync(options, timeout.Token))
        {
            Assert.Equal(route, link.Route);
            Assert.Equal(host.Profile.CopyPublicKey(), link.PeerPublicKey);
            await link.Transport.Frames.SendAsync(Encoding.ASCII.GetBytes("ping"), timeout.Token);
            Assert.Equal("gnip", Encoding.ASCII.GetString(await link.Transport.Frames.ReceiveAsync(timeout.Token)));
        }
        Assert.Contains(route, host.HostRoutes);
    }

    [Fact]
    public async Task A_hub_that_does_not_hold_the_pinned_key_is_refused()
    {
        using (HubServer impostor = HubServer.Start(IPAddress.Loopback, 0))
        {
            PeerConnectOptions route = host.Route(impostor.PublicKey);
            await Assert.ThrowsAsync<InvalidDataException>(() => PeerConnector.ConnectAsync(route, CancellationToken.None));
            route.HubKey = "<HUB_PUBLIC_KEY>";
            await Assert.ThrowsAsync<InvalidDataException>(() => PeerConnector.ConnectAsync(route, CancellationToken.None));
        }
    }
}
