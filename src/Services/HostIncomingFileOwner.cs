/*
 * Runs host-side file transfer jobs that a peer starts. Messages enter through HandleAsync, which
 * passes file actions to HandleActionAsync and file responses to HandleResponseAsync. A background
 * pump, started in the constructor, streams uploads. All jobs live in one dictionary keyed by the
 * peer's job id and guarded by gate; handlers take the lock only to look up, add or remove a job,
 * and work on its TransferDiskJob outside it. A failure while handling a response or pumping an
 * upload removes and disposes the job and reports the exception message to the peer as a
 * FileTransferError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Owns peer-initiated RustDesk file jobs.
    /// </summary>
    internal sealed partial class HostIncomingFileOwner : IDisposable
    {
        /// <summary>
        /// Upper bound on jobs held at once; StartSendAsync and StartReceiveAsync throw once the
        /// dictionary holds this many.
        /// </summary>
        private const int MaximumJobs = 128;

        /// <summary>
        /// Outgoing message sink, called both from the response handlers and from the pump task, so
        /// the two can overlap.
        /// </summary>
        private readonly Func<Hbb.Message, CancellationToken, Task> send;
        /// <summary>
        /// Guards the jobs dictionary; no code in this class holds it across an await.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Active jobs keyed by the id the peer chose; registering an id that is already present
        /// overwrites the entry through the indexer.
        /// </summary>
        private readonly Dictionary<int, Job> jobs = new Dictionary<int, Job>();
        /// <summary>
        /// Cancelled by Dispose; it ends the pump and is linked into every HandleAsync call, so
        /// in-flight handlers see the cancellation too.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Task pump;
        private bool disposed;

        internal HostIncomingFileOwner(Func<Hbb.Message, CancellationToken, Task> send)
        {
            this.send = send ?? throw new ArgumentNullException(nameof(send));
            // The pump starts at once on a thread-pool thread and idles until an upload job
            // appears.
            pump = Task.Run(() => PumpAsync(lifetime.Token));
        }

        /// <summary>
        /// A message carrying a FileAction is handled only as an action, never also as a response.
        /// Null messages and messages with neither part are ignored.
        /// </summary>
        internal async Task HandleAsync(Hbb.Message message, CancellationToken token)
        {
            if (message == null) return;
            // The linked token cancels when either the caller's token or the owner's lifetime is
            // cancelled; the source is disposed after the awaited handler completes.
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
            {
                if (message.FileAction != null)
                {
                    await HandleActionAsync(message.FileAction, cancel.Token).ConfigureAwait(false);
                    return;
                }
                if (message.FileResponse != null)
                {
                    await HandleResponseAsync(message.FileResponse, cancel.Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Handles the peer's responses for download jobs: Digest announces a file and gets a
        /// confirmation, Block writes data, Done completes the job and Error drops it. Responses
        /// for unknown ids or for upload jobs are ignored. Returns the send task for a confirmation
        /// or failure report, otherwise a completed task.
        /// </summary>
        private Task HandleResponseAsync(Hbb.FileResponse response, CancellationToken token)
        {
            // The job id comes from the first present part in the order Dir, Digest, Block, Done,
            // Error. A response with none of them yields 0, which only matches a job registered
            // with id 0.
            var id = response.Dir?.Id ??
                     response.Digest?.Id ??
                     response.Block?.Id ??
                     response.Done?.Id ??
                     response.Error?.Id ??
                     0;
            Job job;
            lock (gate)
            {
                // The job is looked up under the lock but used after it is released; the pump only
                // picks upload jobs, so it does not work on this one.
                if (!jobs.TryGetValue(id, out job) || job.Upload) return Task.CompletedTask;
            }

            try
            {
                if (response.Digest != null)
                {
                    // Inspect compares the announced file number, size and modification time with
                    // what is on disk. Its Decision and Identical values choose between skipping,
                    // resuming and refusing.
                    var inspection = job.Disk.Inspect(
                        response.Digest.FileNum, response.Digest.FileSize, response.Digest.LastModified);
                    job.ExpectedFile = response.Digest.FileNum;
                    job.DigestSize = response.Digest.FileSize;
                    job.DigestModified = response.Digest.LastModified;
                    job.BlockAuthorized = inspection.Decision != TransferDiskJob.TransferDecision.Refuse;
                    var identical = inspection.Identical != 0;
                    // The resume offset is what Inspect reports as already transferred:
                    // Transferred 40 gives OffsetBlk 40. An identical file uses 0, and a value
                    // above uint.MaxValue falls back to 0 rather than being truncated.
                    var offset = identical || inspection.Transferred > uint.MaxValue ? 0U : unchecked((uint)inspection.Transferred);
                    // The disk job gets the same skip and offset that are sent to the peer, so
                    // both sides agree where writing resumes.
                    job.Disk.Confirm(response.Digest.FileNum, identical, offset);
                    var confirm = new Hbb.FileTransferSendConfirmRequest
                    {
                        Id = id,
                        FileNum = response.Digest.FileNum
                    };
                    // Skip and OffsetBlk are alternatives: a skipped file carries no offset.
                    if (identical) confirm.Skip = true;
                    else confirm.OffsetBlk = offset;
                    return send(new Hbb.Message { FileAction = new Hbb.FileAction { SendConfirm = confirm } }, token);
                }

                if (response.Block != null)
                {
                    // Each block is written with the size and modification time recorded from the
                    // preceding Digest.
                    job.Disk.Write(response.Block, job.DigestSize, job.DigestModified);
                    // An empty block ends the current file: it is finished normally, the expected
                    // file number advances, and blocks stay unauthorized until the next Digest.
                    if (response.Block.Data.Length == 0)
                    {
                        job.Disk.Finish(false);
                        job.ExpectedFile++;
                        job.BlockAuthorized = false;
                    }
                }

                if (response.Done != null)
                {
                    // Finish(false) closes the disk job normally before the job is removed and
                    // disposed.
                    job.Disk.Finish(false);
                    lock (gate) { jobs.Remove(id); job.Dispose(); }
                }

                if (response.Error != null)
                {
                    // A peer-reported error drops the job without finishing it and sends no reply.
                    lock (gate) { jobs.Remove(id); job.Dispose(); }
                }
            }
            catch (Exception error)
            {
                // Any local failure drops the job and answers the peer under the same id.
                lock (gate) { jobs.Remove(id); job.Dispose(); }
                return ReportFailureAsync(id, error, token);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a FileTransferError for the job id through Reply; a fallback text covers a null
        /// exception message.
        /// </summary>
        private Task ReportFailureAsync(int id, Exception error, CancellationToken token) =>
            Reply(new Hbb.FileResponse { Error = new Hbb.FileTransferError { Id = id, Error = error.Message ?? "File transfer failed." } }, token);

        /// <summary>
        /// Starts an upload: the path is validated and made absolute, Collect fills Entries, the
        /// listing goes to the peer as a FileDirectory response, and only then is the job
        /// registered for the pump. Throws when the request is null, the job limit is reached or
        /// the path is not absolute.
        /// </summary>
        private async Task StartSendAsync(Hbb.FileTransferSendRequest request, CancellationToken token)
        {
            if (request == null || jobs.Count >= MaximumJobs) throw new InvalidOperationException("File job limit.");
            var path = RequirePath(request.Path);
            var job = new Job
            {
                Id = request.Id,
                Upload = true,
                Disk = new TransferDiskJob(path, false, request.FileNum, false)
            };
            // A controlled host is the file sender: it owns the selected tree.
            job.Disk.Collect(request.IncludeHidden);
            // Collect must finish, and the manifest reach the peer, before the job is added: the
            // pump would otherwise read a tree still being listed or send a digest ahead of the
            // manifest.
            job.ManifestReceived = true;
            var directory = new Hbb.FileDirectory { Id = request.Id, Path = path };
            // Entries are cloned, so the outgoing message shares no objects with the disk job.
            foreach (var entry in job.Disk.Entries) directory.Entries.Add(entry.Clone());
            await send(new Hbb.Message { FileResponse = new Hbb.FileResponse { Dir = directory } }, token).ConfigureAwait(false);
            lock (gate) jobs[request.Id] = job;
        }

        /// <summary>
        /// Starts a download whose manifest comes in the request itself, so the job is registered
        /// at once. It then waits for the peer's digest and block responses. The null, limit and
        /// path checks match StartSendAsync.
        /// </summary>
        private Task StartReceiveAsync(Hbb.FileTransferReceiveRequest request, CancellationToken token)
        {
            if (request == null || jobs.Count >= MaximumJobs) throw new InvalidOperationException("File job limit.");
            var path = RequirePath(request.Path);
            var job = new Job
            {
                Id = request.Id,
                Upload = false,
                Disk = new TransferDiskJob(path, true, request.FileNum, false)
            };
            job.Disk.SetManifest(request.Files);
            job.ManifestReceived = true;
            lock (gate) jobs[request.Id] = job;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies the peer's skip or resume offset to an upload job; confirmations for unknown ids
        /// or download jobs are ignored.
        /// </summary>
        private void Confirm(Hbb.FileTransferSendConfirmRequest confirmation)
        {
            Job job;
            lock (gate)
            {
                if (!jobs.TryGetValue(confirmation.Id, out job) || !job.Upload) return;
            }
            job.Disk.Confirm(confirmation.FileNum, confirmation.Skip, confirmation.OffsetBlk);
        }

        /// <summary>
        /// Finish(true) ends the disk job as cancelled; the finally removes and disposes the job
        /// even if Finish throws. Unknown ids are ignored.
        /// </summary>
        private void Cancel(int id)
        {
            Job job;
            lock (gate)
            {
                if (!jobs.TryGetValue(id, out job)) return;
            }
            try { job.Disk.Finish(true); }
            finally { lock (gate) jobs.Remove(id); job.Dispose(); }
        }

        /// <summary>
        /// Each pass takes the first upload job the dictionary enumerates, sends its next digest if
        /// one is ready, then at most one block. When no block is left and the manifest is
        /// exhausted, it sends Done and drops the job. Cancellation of the token ends the loop.
        /// </summary>
        private async Task PumpAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Do not keep gate across an await: HandleResponseAsync must be
                // able to take the same lock while the worker awaits send().
                Job job = null;
                lock (gate)
                {
                    foreach (var candidate in jobs.Values)
                    {
                        if (!candidate.Upload) continue;
                        job = candidate;
                        break;
                    }
                }
                if (job != null)
                {
                    try
                    {
                        // OpenDigest returns null when no new file needs announcing; otherwise the
                        // digest goes out before any block of that file.
                        var digest = job.Disk.OpenDigest(job.Id);
                        if (digest != null)
                        {
                            await send(
                                new Hbb.Message { FileResponse = new Hbb.FileResponse { Digest = digest } },
                                token).ConfigureAwait(false);
                        }
                        // A null block alone is not completion; FileNumber must also have reached
                        // ManifestCount. Example: with a manifest of 3 files, Done is sent once
                        // FileNumber is 3 and Read returns null.
                        var block = job.Disk.Read(job.Id);
                        if (block != null)
                        {
                            await send(new Hbb.Message { FileResponse = new Hbb.FileResponse { Block = block } }, token)
                                .ConfigureAwait(false);
                        }
                        else if (job.Disk.Snapshot.FileNumber >= job.Disk.Snapshot.ManifestCount)
                        {
                            await send(new Hbb.Message
                            {
                                FileResponse = new Hbb.FileResponse
                                {
                                    Done = new Hbb.FileTransferDone
                                    {
                                        Id = job.Id,
                                        FileNum = job.Disk.Snapshot.FileNumber
                                    }
                                }
                            }, token).ConfigureAwait(false);
                            // The job is dropped only after Done has been sent, so a failed send
                            // reaches the catch below and is reported instead.
                            lock (gate) { jobs.Remove(job.Id); job.Dispose(); }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception error)
                    {
                        // A failed upload is dropped and its message is reported to the peer,
                        // like the download path.
                        lock (gate) { jobs.Remove(job.Id); job.Dispose(); }
                        // Reporting may fail too: cancellation ends the pump, and other errors are
                        // dropped so the loop keeps serving the remaining jobs.
                        try { await ReportFailureAsync(job.Id, error, token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                        catch (Exception) { }
                    }
                }
                // The short delay between passes keeps an idle loop from spinning without pause.
                try { await Task.Delay(1, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Builds a FileDirectory listing. A blank path lists the local drives, with size 0 for
        /// drives that are not ready. Otherwise the path must be absolute and a missing directory
        /// yields an empty listing. Hidden items are skipped unless hidden is true, and
        /// modification times are Unix seconds from the UTC write time.
        /// </summary>
        private static Hbb.FileDirectory ListDirectory(string path, bool hidden, int id)
        {
            var response = new Hbb.FileDirectory { Id = id, Path = path ?? string.Empty };
            if (string.IsNullOrWhiteSpace(path))
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    response.Entries.Add(new Hbb.FileEntry
                    {
                        Name = drive.Name,
                        EntryType = Hbb.FileType.DirDrive,
                        Size = drive.IsReady ? (ulong)Math.Max(0L, drive.TotalSize) : 0
                    });
                }
                return response;
            }

            var directory = new DirectoryInfo(RequirePath(path));
            if (!directory.Exists) return response;
            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                var hiddenItem = (item.Attributes & FileAttributes.Hidden) != 0;
                if (hiddenItem && !hidden) continue;
                var isDirectory = (item.Attributes & FileAttributes.Directory) != 0;
                var entry = new Hbb.FileEntry
                {
                    Name = item.Name,
                    EntryType = isDirectory ? Hbb.FileType.Dir : Hbb.FileType.File,
                    IsHidden = hiddenItem,
                    ModifiedTime = (ulong)new DateTimeOffset(item.LastWriteTimeUtc).ToUnixTimeSeconds()
                };
                if (!isDirectory)
                {
                    // A file whose length cannot be read keeps size 0 rather than failing the
                    // whole listing.
                    try { entry.Size = (ulong)new FileInfo(item.FullName).Length; }
                    catch (Exception) { }
                }
                response.Entries.Add(entry);
            }
            return response;
        }

        /// <summary>
        /// Reports the direct child directories of path that contain no entries at all, hidden
        /// children skipped unless hidden is true. A blank or missing path gives an empty response.
        /// </summary>
        private static Hbb.ReadEmptyDirsResponse ListEmpty(string path, bool hidden)
        {
            var response = new Hbb.ReadEmptyDirsResponse { Path = path ?? string.Empty };
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return response;
            foreach (var child in Directory.EnumerateDirectories(path))
            {
                var directory = new DirectoryInfo(child);
                if ((directory.Attributes & FileAttributes.Hidden) != 0 && !hidden) continue;
                var empty = true;
                // Stops at the first entry, hidden or not, so a large directory is not enumerated
                // in full.
                foreach (var item in directory.EnumerateFileSystemInfos()) { empty = false; break; }
                if (empty) response.EmptyDirs.Add(new Hbb.FileDirectory { Path = directory.FullName });
            }
            return response;
        }

        /// <summary>
        /// Rejects blank paths, paths with an embedded NUL and relative paths with
        /// InvalidDataException. It then returns the normalised full form, so C:\a\..\b becomes
        /// C:\b.
        /// </summary>
        private static string RequirePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOf('\0') >= 0 || !Path.IsPathRooted(path))
                throw new InvalidDataException("An absolute local path is required.");
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Cancelling first stops the pump and every linked handler token. The pump gets at most
        /// 500 ms before the remaining jobs are disposed under the lock.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            try { pump.Wait(500); } catch (Exception) { }
            lock (gate)
            {
                foreach (var job in jobs.Values) job.Dispose();
                jobs.Clear();
            }
            lifetime.Dispose();
        }

        /// <summary>
        /// Per-job state. Disk belongs to the job and is released by Dispose, after which Disk is
        /// null.
        /// </summary>
        private sealed class Job : IDisposable
        {
            internal int Id;
            internal bool Upload;
            internal TransferDiskJob Disk;
            internal ulong DigestSize;
            internal ulong DigestModified;
            internal int ExpectedFile;
            internal bool ManifestReceived;
            internal bool BlockAuthorized;
            public void Dispose() { Disk?.Dispose(); Disk = null; }
        }
    }
}
