using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;
using Hbb;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>Where two parts meet: managed events against the keys their readers take, and the controller against the host.</summary>
public class ContractTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public ContractTests(HostRuntimeFixture host) => this.host = host;

    private static async Task<string> EventAsync(ConcurrentQueue<(string Name, string Json)> events, string name, Func<string, bool> matches)
    {
        for (int i = 0; i < 300; i++)
        {
            foreach (var e in events)
                if (e.Name == name && matches(e.Json)) return e.Json;
            await Task.Delay(50);
        }
        throw new TimeoutException("No " + name + " event; had " + string.Join(", ", events.Select(e => e.Name + e.Json)));
    }

    [Fact]
    public async Task Permissions_switched_off_before_admission_reach_the_viewer_and_a_refused_file_action_names_its_job()
    {
        var factory = new ManagedOutgoingDesktopFactory(host.Runtime.LocalId, "", "connect");
        ManagedDesktopWindowConfiguration configuration = await factory.CreateAsync(false, CancellationToken.None, TimeSpan.Zero);
        using IDisposable lease = configuration.RuntimeLifetime;
        configuration.Transport.ReceiveOther = (_, _) => Task.CompletedTask;
        var events = new ConcurrentQueue<(string Name, string Json)>();
        var files = new ConcurrentQueue<(string Name, string Json)>();
        using var desktop = new ManagedDesktopSessionAdapter(configuration.Transport, (name, json) => events.Enqueue((name, json)));
        desktop.Start();
        int id = JsonValueReader.GetInt(await host.EventAsync("add-connection", json => !JsonValueReader.GetBool(json, "authorized")), "id");
        Assert.True(host.Runtime.ConnectionManager.SwitchPermission(id, "recording", false));
        Assert.True(host.Runtime.ConnectionManager.SwitchPermission(id, "file", false));
        Assert.True(host.Runtime.ConnectionManager.Authorize(id));

        Assert.NotEmpty(JsonValueReader.GetString(await EventAsync(events, "connection-type", _ => true), "streamType"));
        // recording-ready goes out with the login, before the host's notes on what is off.
        Assert.True(JsonValueReader.GetBool(await EventAsync(events, "recording-ready", _ => true), "permission"));
        foreach (string name in new[] { "recording", "file" })
            await EventAsync(events, "permission", json => JsonValueReader.GetString(json, "name") == name && json.Contains("\"value\":false"));
        Assert.False(desktop.IsPermissionEnabled(PermissionInfo.Types.Permission.Recording));

        desktop.AttachFileUi((name, json) => files.Enqueue((name, json)));
        Assert.True(desktop.SendFilePacket(RemoteFileActionBuilder.RemoveFile(9, Path.Combine(host.Folder, "kept.txt"), 0)));
        Assert.Equal("No permission of file transfer", JsonValueReader.GetString(await EventAsync(files, "job-error", json => JsonValueReader.GetInt(json, "id") == 9), "error"));
    }
}
