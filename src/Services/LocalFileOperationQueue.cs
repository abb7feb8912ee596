using System;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Local create, rename and delete steps of the file manager, run off the UI thread.
/// </summary>
internal sealed class LocalFileOperationQueue : LocalJobQueue
{
    /// <summary>
    /// Queues one operation; completion gets null on success or the error text, on a worker thread,
    /// and is not called once the job was cancelled.
    /// </summary>
    internal bool Start(int jobId, PinnedLocalFileSystem.Operation operation, string path, string? newName, Action<string?> completion)
    {
        return Enqueue(jobId, token =>
        {
            string? error = null;
            try { PinnedLocalFileSystem.Apply(operation, path, newName); }
            catch (Exception ex) when (PinnedLocalFileSystem.IsFileError(ex)) { error = ex.Message; }
            if (!token.IsCancellationRequested) completion(error);
        });
    }
}
