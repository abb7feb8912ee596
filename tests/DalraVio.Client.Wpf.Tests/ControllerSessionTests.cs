using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;
using Hbb;
using Microsoft.Win32;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

/// <summary>The controller side against the program's own host runtime, through the adapters the session bridge drives.</summary>
public class ControllerSessionTests : IClassFixture<HostRuntimeFixture>
{
    private readonly HostRuntimeFixture host;

    public ControllerSessionTests(HostRuntimeFixture host) => this.host = host;

    /// <summary>Adapter events as (name, json); <see cref="WaitAsync"/> returns the first unseen match.</summary>
    private sealed class Events
    {
        private readonly ConcurrentQueue<KeyValuePair<string, string>> all = new ConcurrentQueue<KeyValuePair<string, string>>();
        private readonly HashSet<KeyValuePair<string, string>> seen = new HashSet<KeyValuePair<string, string>>();
        internal void Add(string name, string json) => all.Enqueue(new KeyValuePair<string, string>(name, json));

        internal async Task<string> WaitAsync(string name, Func<string, bool>? matches = null)
        {
            for (int i = 0; i < 300; i++)
            {
                foreach (var entry in all)
                    if (entry.Key == name && (matches == null || matches(entry.Value)) && seen.Add(entry)) return entry.Value;
                await Task.Delay(50);
            }
            throw new TimeoutException("No " + name + " event; had " + string.Join(", ", all.Select(e => e.Key + e.Value)));
        }
    }

    private static async Task<T> Within<T>(Task<T> task)
    {
        if (await Task.WhenAny(task, Task.Delay(15000)) != task) throw new TimeoutException();
        return await task;
    }

    [Fact]
    public async Task A_terminal_session_reports_a_wrong_password_then_logs_in_chats_both_ways_and_runs_the_hosts_shell()
    {
        var factory = new ManagedOutgoingDesktopFactory(host.Runtime.LocalId, "wrong", "terminal");
        ManagedDesktopWindowConfiguration configuration = await factory.CreateAsync(false, CancellationToken.None, TimeSpan.Zero);
        using IDisposable lease = configuration.RuntimeLifetime;
        var output = new StringBuilder();
        var opened = new TaskCompletionSource<TerminalOpened>();
        configuration.Transport.ReceiveOther = (message, _) =>
        {
            TerminalResponse? response = message.TerminalResponse;
            if (response?.Opened != null) opened.TrySetResult(response.Opened);
            if (response?.Data != null) lock (output) output.Append(response.Data.Data.ToStringUtf8());
            return Task.CompletedTask;
        };
        var events = new Events();
        using var desktop = new ManagedDesktopSessionAdapter(configuration.Transport, events.Add);
        desktop.Start();
        Assert.Equal("Wrong Password", JsonValueReader.GetString(await events.WaitAsync("msgbox", json => JsonValueReader.GetString(json, "type") == "re-input-password"), "text"));
        Assert.True(desktop.Login("", "", host.Runtime.TemporaryPassword, false));
        await events.WaitAsync("connected");
        string admitted = await host.EventAsync("add-connection", json => JsonValueReader.GetBool(json, "is_terminal") && JsonValueReader.GetBool(json, "authorized"));

        Assert.False(desktop.Send(new Message { Misc = ManagedViewerPackets.Misc(SessionMessageBuilder.Chat("stale")) }, desktop.InputEpoch + 1));
        Assert.True(desktop.Send(new Message { Misc = ManagedViewerPackets.Misc(SessionMessageBuilder.Chat("hello host")) }, desktop.InputEpoch));
        await host.EventAsync("new-message", json => JsonValueReader.GetString(json, "text") == "hello host");
        Assert.True(host.Runtime.ConnectionManager.SendChat(JsonValueReader.GetInt(admitted, "id"), "hello operator"));
        await events.WaitAsync("message", json => JsonValueReader.GetString(json, "text") == "hello operator");

        Assert.True(desktop.Send(new Message { TerminalAction = ManagedViewerPackets.Terminal(TerminalPacketBuilder.Open(1, 24, 80)) }, desktop.InputEpoch));
        Assert.True((await Within(opened.Task)).Success);
        Assert.True(desktop.Send(new Message { TerminalAction = ManagedViewerPackets.Terminal(TerminalPacketBuilder.Input(1, "echo dalravio-$((6*7))\n")) }, desktop.InputEpoch));
        for (int i = 0; i < 200 && !output.ToString().Contains("dalravio-42"); i++) await Task.Delay(50);
        Assert.Contains("dalravio-42", output.ToString());
    }

    [Fact]
    public async Task A_host_that_cannot_prove_the_identity_the_hub_vouches_for_is_dropped_before_login()
    {
        using var lease = await Within(ManagedRuntimeLease.AcquireAsync());
        PeerConnectOptions route = ManagedOutgoingRoute.Create(lease.Profile, host.Runtime.LocalId, true);
        using PeerConnection link = await Within(PeerConnector.ConnectAsync(route, CancellationToken.None));
        byte[] otherKey = new byte[32];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(new byte[32], 0, otherKey, 0);
        var impostor = new PeerConnection(link.Transport, link.Route, "", "", otherKey);
        using var session = new ClientSession(impostor, new LoginRequest { MyId = lease.Profile.LocalId });
        var seen = new List<Message>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(m => { seen.Add(m); return Task.CompletedTask; }, timeout.Token));
        Assert.Empty(seen);
    }

    [Fact]
    public async Task Files_go_up_and_down_and_a_stopped_download_resumes_from_its_saved_job()
    {
        string root = Path.Combine(host.Folder, "files"), remote = Path.Combine(root, "remote"), local = Path.Combine(root, "local");
        Directory.CreateDirectory(remote);
        Directory.CreateDirectory(Path.Combine(local, "down"));
        File.WriteAllText(Path.Combine(remote, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(remote, "b.txt"), "bravo");
        File.WriteAllText(Path.Combine(local, "up.txt"), "upload");
        string oldB = Path.Combine(local, "down", "b.txt"), localA = Path.Combine(local, "down", "a.txt");
        File.WriteAllText(oldB, "old");

        var saved = new TaskCompletionSource<TransferResumeInfo[]>();
        var events = new Events();
        ManagedFileSessionConfiguration configuration = await ManagedOutgoingFileFactory.CreateAsync(host.Runtime.LocalId, host.Runtime.TemporaryPassword, true);
        configuration.SaveJobs = jobs => { saved.TrySetResult(jobs); return Task.CompletedTask; };
        int download;
        using (var files = new ManagedFileSessionAdapter(configuration, events.Add))
        {
            files.Start();
            await events.WaitAsync("connected");
            int upload = files.NextJobId();
            Assert.True(files.StartTransfer(upload, 0, Path.Combine(local, "up.txt"), Path.Combine(remote, "sent", "up.txt"), 0, false, false, false));
            await events.WaitAsync("job-done", json => JsonValueReader.GetInt(json, "id") == upload);
            Assert.Equal("upload", await ReadWhenClosedAsync(Path.Combine(remote, "sent", "up.txt")));

            download = files.NextJobId();
            Assert.True(files.StartTransfer(download, 0, remote, Path.Combine(local, "down"), 0, false, true, false));
            string confirm = await events.WaitAsync("override-file-confirm", json => JsonValueReader.GetInt(json, "id") == download);
            Assert.EndsWith("b.txt", JsonValueReader.GetString(confirm, "to"));
        }
        TransferResumeInfo job = Assert.Single(await Within(saved.Task));
        Assert.Equal(remote, job.RemotePath);
        Assert.False(job.Upload);
        File.Delete(localA);

        ManagedFileSessionConfiguration again = await ManagedOutgoingFileFactory.CreateAsync(host.Runtime.LocalId, host.Runtime.TemporaryPassword, true);
        again.SaveJobs = _ => Task.CompletedTask;
        again.RestoredJobs = new[] { job };
        using (var files = new ManagedFileSessionAdapter(again, events.Add))
        {
            files.Start();
            // The file window restores the job from this event (FileTransferViewModel.LoadLastJob).
            string last = await events.WaitAsync("load-last-job");
            int id = files.NextJobId();
            Assert.True(files.StartTransfer(id, 0, JsonValueReader.GetString(last, "path"), JsonValueReader.GetString(last, "to"),
                JsonValueReader.GetInt(last, "fileNum"), false, JsonValueReader.GetBool(last, "isRemote"), true));
            Assert.True(files.Resume(id));
            string confirm = await events.WaitAsync("override-file-confirm", json => JsonValueReader.GetInt(json, "id") == id);
            Assert.Equal(job.FileNumber, JsonValueReader.GetInt(confirm, "fileNum"));
            Assert.True(files.Confirm(id, job.FileNumber, true, false));
            await events.WaitAsync("job-done", json => JsonValueReader.GetInt(json, "id") == id);
        }
        Assert.Equal("bravo", File.ReadAllText(oldB));
        // a.txt comes again only when it follows b.txt in the host's listing: the resumed job starts at b.txt.
        string listing = await events.WaitAsync("folder-files", json => JsonValueReader.GetInt(json, "id") == download);
        Assert.Equal(listing.IndexOf("\"a.txt\"", StringComparison.Ordinal) > listing.IndexOf("\"b.txt\"", StringComparison.Ordinal), File.Exists(localA));
    }

    [Fact]
    public async Task A_remote_folder_is_deleted_recursively_as_the_file_window_drives_it()
    {
        string doomed = Path.Combine(host.Folder, "doomed");
        Directory.CreateDirectory(Path.Combine(doomed, "inner"));
        File.WriteAllText(Path.Combine(doomed, "a.txt"), "a");
        File.WriteAllText(Path.Combine(doomed, "inner", "b.txt"), "b");
        ManagedFileSessionConfiguration configuration = await ManagedOutgoingFileFactory.CreateAsync(host.Runtime.LocalId, host.Runtime.TemporaryPassword, true);
        configuration.SaveJobs = _ => Task.CompletedTask;
        var finished = new TaskCompletionSource<string>();
        RemoteDirectoryDeletion? deletes = null;
        ManagedFileSessionAdapter? files = null;
        var events = new Events();
        // Wired as FileTransferViewModel wires its remote deletion engine and its session events.
        using (files = new ManagedFileSessionAdapter(configuration, (name, json) =>
        {
            if (name == "folder-files" && deletes!.HandleListing(JsonValueReader.GetInt(json, "id"), json)) return;
            if ((name == "job-done" || name == "job-error") && deletes!.HandleStatus(JsonValueReader.GetInt(json, "id"),
                JsonValueReader.GetInt(json, "fileNum", -1), name == "job-error" ? JsonValueReader.GetString(json, "error") : null)) return;
            events.Add(name, json);
        }))
        {
            deletes = new RemoteDirectoryDeletion(files.NextJobId,
                (id, path) => files.SendAction(RemoteFileActionBuilder.ReadAllFiles(id, path, true)),
                (id, path, number) => files.SendAction(RemoteFileActionBuilder.RemoveFile(id, path, number)),
                (id, path) => files.SendAction(RemoteFileActionBuilder.RemoveDirectory(id, path)),
                (id, progress, status, terminal) => { if (terminal) finished.TrySetResult(status); },
                () => Environment.TickCount);
            files.Start();
            await events.WaitAsync("connected");
            Assert.True(deletes.Start(files.NextJobId(), doomed));
            await Within(finished.Task);
        }
        Assert.False(Directory.Exists(doomed));
    }

    [Fact]
    public async Task The_rdp_tunnel_carries_bytes_both_ways_to_the_hosts_rdp_port()
    {
        const string keyPath = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";
        var rdp = new TcpListener(IPAddress.Loopback, 0);
        rdp.Start();
        bool existed;
        object? port;
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath)) (existed, port) = (key != null, key?.GetValue("PortNumber"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath)) key.SetValue("PortNumber", ((IPEndPoint)rdp.LocalEndpoint).Port, RegistryValueKind.DWord);
        var owner = new ManagedRdpTunnelOwner(host.Runtime.LocalId, host.Runtime.TemporaryPassword, true);
        try
        {
            await owner.StartAsync();
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, owner.LocalPort);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"), 0, 4);
            using TcpClient server = await Within(rdp.AcceptTcpClientAsync());
            Assert.Equal("ping", await ReadAsync(server.GetStream(), 4));
            await server.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong"), 0, 4);
            Assert.Equal("pong", await ReadAsync(client.GetStream(), 4));
        }
        finally
        {
            await owner.StopAsync();
            rdp.Stop();
            if (!existed) Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
            else using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                if (port != null) key.SetValue("PortNumber", port, RegistryValueKind.DWord);
                else key.DeleteValue("PortNumber", false);
        }
    }

    /// <summary>
    /// A logged-in desktop link as ManagedDesktopWindowSession holds it (adapter, media, controls). The window session itself
    /// cannot run here: its media owner's Receive and its clipboard watcher need WPF.
    /// </summary>
    private async Task<(ManagedDesktopSessionAdapter link, ManagedDesktopControls controls, Events events)> DesktopAsync(ManagedOutgoingDesktopFactory factory)
    {
        ManagedDesktopWindowConfiguration configuration = await factory.CreateAsync(true, CancellationToken.None);
        var events = new Events();
        ManagedDesktopControls? controls = null;
        var peer = new TaskCompletionSource<bool>();
        // As the window session's ReceiveOther hands the login's peer info to the controls.
        configuration.Transport.ReceiveOther = (message, _) =>
        {
            if (message.LoginResponse?.PeerInfo != null) { controls!.SetPeerInfo(message.LoginResponse.PeerInfo); peer.TrySetResult(true); }
            return Task.CompletedTask;
        };
        var link = new ManagedDesktopSessionAdapter(configuration.Transport, events.Add);
        controls = new ManagedDesktopControls(link, new ManagedDesktopMediaOwner(link, events.Add), configuration.Preferences,
            configuration.Decoding, configuration.SaveDisplay, configuration.FileClipboardEnabled);
        _ = link.Completion.ContinueWith(_ => configuration.RuntimeLifetime.Dispose());
        link.Start();
        await events.WaitAsync("connected");
        await Within(peer.Task);
        return (link, controls, events);
    }

    [Fact]
    public async Task Display_changes_in_a_desktop_session_are_saved_for_the_peer_and_open_the_next_session()
    {
        var factory = new ManagedOutgoingDesktopFactory(host.Runtime.LocalId, host.Runtime.TemporaryPassword);
        var (link, controls, _) = await DesktopAsync(factory);
        using (link)
        {
            // The program's own host reports a version that the map keyboard mode accepts.
            Assert.True(controls.SaveKeyboardMode("map"));
            Assert.False(controls.SaveImageQuality("grainy"));
            Assert.True(controls.SaveImageQuality("low"));
            Assert.True(controls.Toggle("show-remote-cursor"));
            Assert.Equal("low", controls.ImageQuality);
            OptionMessage? opening = null;
            for (int i = 0; i < 100 && opening?.ShowRemoteCursor != OptionMessage.Types.BoolOption.Yes; i++)
            {
                await Task.Delay(50);
                ManagedDesktopWindowConfiguration next = await factory.CreateAsync(true, CancellationToken.None);
                using (next.RuntimeLifetime) opening = ManagedDesktopControls.InitialOptions(next.Preferences, next.Decoding, false);
            }
            Assert.Equal((ImageQuality.Low, OptionMessage.Types.BoolOption.Yes), (opening!.ImageQuality, opening.ShowRemoteCursor));
        }
    }

    [Fact]
    public async Task Files_inside_a_desktop_session_list_a_host_folder_as_the_file_window_reads_it_and_one_goes_up()
    {
        string remote = Path.Combine(host.Folder, "desk-files"), local = Path.Combine(host.Folder, "desk-up.txt");
        Directory.CreateDirectory(remote);
        File.WriteAllText(Path.Combine(remote, "there.txt"), "there");
        File.WriteAllText(local, "up");
        var (link, _, _) = await DesktopAsync(new ManagedOutgoingDesktopFactory(host.Runtime.LocalId, host.Runtime.TemporaryPassword));
        using (link)
        {
            var files = new Events();
            link.AttachFileUi(files.Add);
            Assert.True(link.SendFilePacket(RemoteFileActionBuilder.ReadDirectory(remote, false)));
            string listing = await files.WaitAsync("folder-files");
            Assert.Equal((0, remote, false, false), (JsonValueReader.GetInt(listing, "id", -1), JsonValueReader.GetString(listing, "path"),
                JsonValueReader.GetBool(listing, "is_local"), JsonValueReader.GetBool(listing, "only_count")));
            Assert.Equal(new[] { "there.txt" }, JsonValueReader.EnumerateObjects(JsonValueReader.GetArray(listing, "entries")).Select(e => JsonValueReader.GetString(e, "name")));

            // As DalraVioSessionBridge.SendFiles routes an upload (isRemote false) on a desktop session.
            int id = link.NextFileJobId();
            Assert.True(link.StartDesktopTransfer(id, local, Path.Combine(remote, "up.txt"), true, false, 0, false));
            await files.WaitAsync("job-done", json => JsonValueReader.GetInt(json, "id") == id);
            Assert.Equal("up", await ReadWhenClosedAsync(Path.Combine(remote, "up.txt")));

            // The file window stays attached after the session ends: a start is then refused.
            await link.StopAsync();
            Assert.False(link.StartDesktopTransfer(link.NextFileJobId(), local, remote, true, false, 0, false));
        }
    }

    /// <summary>The host writes an upload after the controller's last block: waits until the file is there and closed.</summary>
    private static async Task<string> ReadWhenClosedAsync(string path)
    {
        for (int i = 0; ; i++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (i < 100) { await Task.Delay(50); }
        }
    }

    private static async Task<string> ReadAsync(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int read = await Within(stream.ReadAsync(buffer, done, count - done));
            if (read == 0) throw new EndOfStreamException();
            done += read;
        }
        return Encoding.ASCII.GetString(buffer);
    }
}
