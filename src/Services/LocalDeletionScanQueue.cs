using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Lists what a local folder delete will remove: every file and link below the folder, hidden ones
/// included, as names relative to it, without going into linked folders. The listing has the
/// folder-files shape RemoteDirectoryDeletion reads in its local mode.
/// </summary>
internal sealed class LocalDeletionScanQueue : LocalJobQueue
{
    /// <summary>
    /// completion gets (listing, null) or (null, error) on a worker thread, and nothing once the
    /// job was cancelled.
    /// </summary>
    internal bool Start(int jobId, string path, Action<string?, string?> completion)
    {
        return Enqueue(jobId, token =>
        {
            string? json = null, error = null;
            try
            {
                var root = new DirectoryInfo(PinnedLocalFileSystem.RequireRealParents(path));
                if ((root.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка является ссылкой: " + root.FullName);
                var entries = new List<Dictionary<string, object>>();
                Scan(root, string.Empty, entries, token);
                json = LocalDirectoryReader.Listing(jobId, path, entries);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (PinnedLocalFileSystem.IsFileError(ex)) { error = ex.Message; }
            if (!token.IsCancellationRequested) completion(json, error);
        });
    }

    private static void Scan(DirectoryInfo folder, string prefix, List<Dictionary<string, object>> entries, CancellationToken token)
    {
        foreach (FileSystemInfo item in folder.EnumerateFileSystemInfos())
        {
            token.ThrowIfCancellationRequested();
            if (item is DirectoryInfo child && (item.Attributes & FileAttributes.ReparsePoint) == 0)
                Scan(child, prefix + item.Name + Path.DirectorySeparatorChar, entries, token);
            else entries.Add(LocalDirectoryReader.Entry(item, prefix + item.Name));
            if (entries.Count > RemoteDirectoryDeletion.MaximumFiles) throw new IOException("Слишком много файлов для удаления.");
        }
    }
}
