using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using Xunit;
using Op = DalraVio.Client.Wpf.Services.PinnedLocalFileSystem.Operation;

namespace DalraVio.Client.Wpf.Tests;

public class LocalFileTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalravio-files-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly LocalFileOperationQueue files = new LocalFileOperationQueue();

    public void Dispose()
    {
        files.Close();
        Directory.Delete(root, true);
    }

    private string Make(string relative, bool folder = false)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(folder ? path : Path.GetDirectoryName(path)!);
        if (!folder) File.WriteAllText(path, "x");
        return path;
    }

    private static void Link(string link, string target) => Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")!.WaitForExit();

    /// <summary>Runs one queued operation as the file manager does and gives its completion's error.</summary>
    private string? Run(int job, Op operation, string path, string? newName = null)
    {
        var done = new TaskCompletionSource<string?>();
        Assert.True(files.Start(job, operation, path, newName, error => done.SetResult(error)));
        Assert.True(done.Task.Wait(5000));
        return done.Task.Result;
    }

    [Fact]
    public void Local_folder_delete_scans_every_file_and_link_then_removes_them_and_the_empty_tree()
    {
        string target = Make("delete", true);
        Make(@"delete/a.txt"); Make(@"delete/.hidden"); Make(@"delete/sub/deep/b.txt"); Make(@"delete/empty", true);
        string outside = Make(@"outside/keep.txt");
        Link(Path.Combine(target, "sub", "linked"), Path.GetDirectoryName(outside)!);
        var scanned = new TaskCompletionSource<string?>();
        Assert.True(new LocalDeletionScanQueue().Start(7, target, (json, error) => scanned.SetResult(json ?? "error: " + error)));
        Assert.True(scanned.Task.Wait(5000));
        string listing = scanned.Task.Result!;

        Assert.Equal(7, JsonValueReader.GetInt(listing, "id"));
        Assert.Equal(target, JsonValueReader.GetString(listing, "path"));
        Assert.True(JsonValueReader.GetBool(listing, "is_local"));
        var entries = JsonValueReader.EnumerateObjects(JsonValueReader.GetArray(listing, "entries"))
            .ToDictionary(item => JsonValueReader.GetString(item, "name").Replace('\\', '/'), item => JsonValueReader.GetInt(item, "entry_type", -1));
        Assert.Equal(new[] { ".hidden", "a.txt", "sub/deep/b.txt", "sub/linked" }, entries.Keys.OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal(2, entries["sub/linked"]);
        Assert.Equal(4, JsonValueReader.GetInt(listing, "num_entries"));

        foreach (string name in entries.Keys) Assert.Null(Run(7, Op.RemoveFile, Path.Combine(target, name)));
        Assert.Null(Run(7, Op.RemoveEmptyTree, target));
        Assert.False(Directory.Exists(target));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void A_folder_swapped_for_a_link_after_the_scan_is_refused_and_the_link_target_kept()
    {
        string outside = Make(@"outside/sub/b.txt");
        string target = Make(@"delete/sub/b.txt");
        Directory.Delete(Path.GetDirectoryName(target)!, true);
        Link(Path.GetDirectoryName(target)!, Path.GetDirectoryName(outside)!);

        Assert.Contains("ссылку", Run(1, Op.RemoveFile, target));
        Assert.Contains("ссылк", Run(1, Op.RemoveEmptyTree, Path.GetDirectoryName(target)!));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void Create_and_rename_report_completion_and_an_existing_name_is_an_error()
    {
        string created = Path.Combine(Make("work", true), "new");
        Assert.Null(Run(2, Op.CreateDirectory, created));
        Assert.NotNull(Run(3, Op.CreateDirectory, created));
        Make(@"work/taken");
        Assert.NotNull(Run(4, Op.Rename, created, "taken"));
        Assert.Null(Run(4, Op.Rename, created, "renamed"));
        Assert.True(Directory.Exists(Path.Combine(root, "work", "renamed")));
        Assert.False(Directory.Exists(created));
    }

    [Fact]
    public void Cancel_drops_a_jobs_waiting_operations()
    {
        string file = Make(@"cancel/a.txt");
        var started = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        bool laterReported = false;
        Assert.True(files.Start(5, Op.CreateDirectory, Path.Combine(root, "cancel", "made"), null, _ => { started.Set(); release.Wait(5000); }));
        Assert.True(files.Start(5, Op.RemoveFile, file, null, _ => laterReported = true));
        Assert.True(started.Wait(5000));
        files.Cancel(5);
        release.Set();
        Assert.Null(Run(6, Op.CreateDirectory, Path.Combine(root, "cancel", "after")));
        Thread.Sleep(100);
        Assert.True(File.Exists(file));
        Assert.False(laterReported);
    }

    [Fact]
    public void Saved_file_manager_state_is_read_back_by_a_new_store_per_peer()
    {
        using var home = new TestHome();
        new FileTransferStateStore().Save("123 456 789", new FileTransferStateStore.FileTransferState { LocalPath = @"C:\Data", RemotePath = "/srv", RemoteShowHidden = true });

        var store = new FileTransferStateStore();
        FileTransferStateStore.FileTransferState state = store.Load("123 456 789");
        Assert.Equal(@"C:\Data", state.LocalPath);
        Assert.Equal("/srv", state.RemotePath);
        Assert.True(state.RemoteShowHidden && !state.LocalShowHidden);
        Assert.Null(store.Load("other").LocalPath);
    }

    [Fact]
    public void Local_listing_shows_hidden_entries_only_when_asked_and_reports_a_missing_folder()
    {
        string folder = Make("list", true);
        Make(@"list/visible.txt"); Make(@"list/child", true);
        string hidden = Make(@"list/.secret");
        File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);

        string Names(bool includeHidden) => string.Join(",", JsonValueReader.EnumerateObjects(JsonValueReader.GetArray(LocalDirectoryReader.Read(folder, includeHidden), "entries"))
            .Select(item => JsonValueReader.GetString(item, "name") + ":" + JsonValueReader.GetInt(item, "entry_type", -1) + ":" + JsonValueReader.GetUInt64(item, "size", 9)).OrderBy(name => name, StringComparer.Ordinal));
        Assert.Equal("child:0:0,visible.txt:4:1", Names(false));
        Assert.Equal(".secret:4:1,child:0:0,visible.txt:4:1", Names(true));
        Assert.NotEmpty(JsonValueReader.GetString(LocalDirectoryReader.Read(Path.Combine(folder, "missing"), false), "error"));
    }
}
