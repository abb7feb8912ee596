using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hbb;

namespace DalraVio.Session
{
    internal enum TransferEventKind { Manifest, Progress, Confirmation, Done, Error, Cancelled }

    internal sealed class TransferEvent
    {
        internal TransferEventKind Kind;
        internal int Id;
        internal int FileNumber;
        internal string Path;
        internal FileEntry[] Files;
        internal bool Upload;
        internal ulong FinishedSize;
        internal ulong Transferred;
        internal bool Identical;
        internal string Error;
    }

    /// <summary>
    /// What a job needs to start again in a later session: it resumes at <see cref="FileNumber"/>.
    /// </summary>
    internal sealed class TransferResumeInfo
    {
        internal string LocalPath { get; set; }
        internal string RemotePath { get; set; }
        internal int FileNumber { get; set; }
        internal bool Upload { get; set; }
        internal bool IncludeHidden { get; set; }
        internal TransferResumeInfo Clone() => (TransferResumeInfo)MemberwiseClone();
    }

    /// <summary>
    /// The controller's file jobs over a peer link (the host side is HostIncomingFileOwner): an
    /// upload sends FileAction.Receive with its manifest, then per file a digest, waits for the
    /// host's confirmation, sends blocks and an empty block, and Done at the end; a download sends
    /// FileAction.Send and answers the host's digests the same way. A local file that already
    /// exists is offered to the user (<see cref="TransferEventKind.Confirmation"/>) first.
    /// </summary>
    internal sealed class FileTransferSession : IDisposable
    {
        private readonly Func<Message, CancellationToken, Task> send;
        private readonly Action<TransferEvent> onEvent;
        private readonly Func<bool> fileAllowed;
        private readonly Dictionary<int, Job> jobs = new Dictionary<int, Job>();
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0);
        private bool disposed;

        internal FileTransferSession(Func<Message, CancellationToken, Task> send, Action<TransferEvent> onEvent, Func<bool> fileAllowed)
        {
            this.send = send ?? throw new ArgumentNullException(nameof(send));
            this.onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
            this.fileAllowed = fileAllowed ?? throw new ArgumentNullException(nameof(fileAllowed));
        }

        private sealed class Job
        {
            internal TransferResumeInfo Info;
            internal TransferDiskJob Disk;
            internal bool Running;
            internal ulong Done;
            internal bool? Overwrite;
            internal FileTransferDigest Pending;
            internal ulong Modified;
        }

        /// <summary>
        /// Drives the uploads (digests and blocks) until <paramref name="token"/> ends.
        /// </summary>
        internal async Task RunAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    bool busy = false;
                    foreach (KeyValuePair<int, Job> entry in Snapshot(job => job.Running && job.Info.Upload && job.Disk != null))
                        busy |= await PumpAsync(entry.Key, entry.Value, token).ConfigureAwait(false);
                    if (!busy) await wake.WaitAsync(50, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (ObjectDisposedException) { }
        }

        private async Task<bool> PumpAsync(int id, Job job, CancellationToken token)
        {
            try
            {
                FileTransferDigest digest = job.Disk.OpenDigest(id);
                if (digest != null)
                {
                    job.Info.FileNumber = digest.FileNum;
                    await send(new Message { FileResponse = new FileResponse { Digest = digest } }, token).ConfigureAwait(false);
                }
                FileTransferBlock block = job.Disk.Read(id);
                if (block != null)
                {
                    await send(new Message { FileResponse = new FileResponse { Block = block } }, token).ConfigureAwait(false);
                    Progress(id, job, block);
                    return true;
                }
                TransferDiskJob.Progress done = job.Disk.Snapshot;
                if (done.FileNumber < done.ManifestCount) return digest != null;
                await send(new Message { FileResponse = new FileResponse { Done = new FileTransferDone { Id = id, FileNum = done.FileNumber } } }, token)
                    .ConfigureAwait(false);
                End(id, TransferEventKind.Done);
                return true;
            }
            catch (Exception error) when (!(error is OperationCanceledException))
            {
                Stop(id, error.Message);
                return false;
            }
        }

        private void Progress(int id, Job job, FileTransferBlock block)
        {
            if (block.Data.Length == 0) job.Info.FileNumber++;
            job.Done += (ulong)block.Data.Length;
            onEvent(new TransferEvent
            {
                Kind = TransferEventKind.Progress, Id = id, FileNumber = job.Info.FileNumber, Upload = job.Info.Upload,
                FinishedSize = job.Done, Transferred = job.Done
            });
        }

        /// <summary>
        /// Takes the peer's file traffic for live jobs; false for everything else (listings, other
        /// actions).
        /// </summary>
        internal async Task<bool> ReceiveAsync(Message message, CancellationToken token)
        {
            FileResponse response = message?.FileResponse;
            FileTransferSendConfirmRequest confirm = message?.FileAction?.SendConfirm;
            if (response == null && confirm == null) return false;
            int id = confirm?.Id ?? response.Dir?.Id ?? response.Digest?.Id ?? response.Block?.Id ?? response.Done?.Id ?? response.Error?.Id ?? 0;
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job) || !job.Running || (response?.EmptyDirs != null)) return false;
            try
            {
                if (confirm != null)
                {
                    if (job.Info.Upload) job.Disk?.Confirm(confirm.FileNum, confirm.Skip, confirm.OffsetBlk);
                    wake.Release();
                }
                else if (response.Error != null) Stop(id, response.Error.Error);
                else if (job.Info.Upload) return response.Done != null;
                else if (response.Dir != null)
                {
                    job.Disk?.Dispose();
                    job.Disk = new TransferDiskJob(job.Info.LocalPath, true, job.Info.FileNumber, false);
                    job.Disk.SetManifest(response.Dir.Entries);
                    onEvent(new TransferEvent { Kind = TransferEventKind.Manifest, Id = id, Path = response.Dir.Path, Files = response.Dir.Entries.ToArray() });
                }
                else if (response.Digest != null)
                {
                    FileTransferDigest digest = response.Digest;
                    job.Info.FileNumber = digest.FileNum;
                    job.Modified = digest.LastModified;
                    TransferDiskJob.Inspection inspection = job.Disk.Inspect(digest.FileNum, digest.FileSize, digest.LastModified);
                    if (inspection.Decision == TransferDiskJob.TransferDecision.Refuse) throw new InvalidDataException("The peer named a file outside the job.");
                    string target = job.Disk.Target(digest.FileNum);
                    bool exists = File.Exists(target);
                    if (exists && !job.Overwrite.HasValue)
                    {
                        job.Pending = digest.Clone();
                        onEvent(new TransferEvent
                        {
                            Kind = TransferEventKind.Confirmation, Id = id, FileNumber = digest.FileNum, Path = target, Identical = inspection.Identical != 0
                        });
                    }
                    else await AnswerAsync(id, job, digest.FileNum, !exists || job.Overwrite.Value, token).ConfigureAwait(false);
                }
                else if (response.Block != null)
                {
                    job.Disk.Write(response.Block, 0, job.Modified);
                    if (response.Block.Data.Length == 0) job.Disk.Finish(false);
                    Progress(id, job, response.Block);
                }
                else if (response.Done != null)
                {
                    job.Disk?.Finish(false);
                    End(id, TransferEventKind.Done);
                }
            }
            catch (Exception error) when (!(error is OperationCanceledException))
            {
                await CancelRemoteAsync(id, token).ConfigureAwait(false);
                Stop(id, error.Message);
            }
            return true;
        }

        private Task AnswerAsync(int id, Job job, int number, bool overwrite, CancellationToken token)
        {
            job.Pending = null;
            job.Disk.Confirm(number, !overwrite, 0);
            var confirm = new FileTransferSendConfirmRequest { Id = id, FileNum = number };
            if (overwrite) confirm.OffsetBlk = 0; else confirm.Skip = true;
            if (!overwrite) job.Info.FileNumber = number + 1;
            return send(new Message { FileAction = new FileAction { SendConfirm = confirm } }, token);
        }

        /// <summary>Adds a job; a restored one waits for <see cref="ResumeAsync"/>.</summary>
        internal async Task StartAsync(int id, string localPath, string remotePath, bool upload, bool includeHidden, bool peerWindows,
            int fileNumber, bool restored, CancellationToken token)
        {
            var job = new Job
            {
                Info = new TransferResumeInfo
                {
                    LocalPath = localPath, RemotePath = remotePath, Upload = upload, IncludeHidden = includeHidden, FileNumber = Math.Max(0, fileNumber)
                }
            };
            lock (jobs)
            {
                if (disposed || jobs.ContainsKey(id)) throw new InvalidOperationException("File job " + id + " already exists.");
                jobs[id] = job;
            }
            if (!restored) await BeginAsync(id, job, token).ConfigureAwait(false);
        }

        /// <summary>Starts a stopped or restored job again at its current file.</summary>
        internal Task ResumeAsync(int id, bool peerWindows, CancellationToken token)
        {
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job) || job.Running) return Task.CompletedTask;
            return BeginAsync(id, job, token);
        }

        private async Task BeginAsync(int id, Job job, CancellationToken token)
        {
            try
            {
                if (!fileAllowed()) throw new UnauthorizedAccessException("No permission of file transfer");
                TransferResumeInfo info = job.Info;
                job.Running = true;
                if (!info.Upload)
                {
                    await send(new Message
                    {
                        FileAction = new FileAction
                        {
                            Send = new FileTransferSendRequest { Id = id, Path = info.RemotePath, IncludeHidden = info.IncludeHidden, FileNum = info.FileNumber }
                        }
                    }, token).ConfigureAwait(false);
                    return;
                }
                var disk = new TransferDiskJob(info.LocalPath, false, info.FileNumber, false);
                disk.Collect(info.IncludeHidden);
                var receive = new FileTransferReceiveRequest { Id = id, Path = info.RemotePath, FileNum = info.FileNumber };
                receive.Files.Add(disk.Entries);
                onEvent(new TransferEvent { Kind = TransferEventKind.Manifest, Id = id, Path = info.LocalPath, Files = disk.Entries.ToArray(), Upload = true });
                await send(new Message { FileAction = new FileAction { Receive = receive } }, token).ConfigureAwait(false);
                job.Disk = disk;
                wake.Release();
            }
            catch (Exception error) when (!(error is OperationCanceledException))
            {
                Stop(id, error.Message);
            }
        }

        internal async Task CancelAsync(int id, CancellationToken token)
        {
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job)) return;
            if (job.Running) await CancelRemoteAsync(id, token).ConfigureAwait(false);
            job.Disk?.Finish(!job.Info.Upload);
            End(id, TransferEventKind.Cancelled);
        }

        private async Task CancelRemoteAsync(int id, CancellationToken token)
        {
            try { await send(new Message { FileAction = new FileAction { Cancel = new FileTransferCancel { Id = id } } }, token).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
        }

        /// <summary>
        /// The user's answer to a <see cref="TransferEventKind.Confirmation"/>;
        /// <paramref name="remember"/> keeps it for the job's later files.
        /// </summary>
        internal async Task ConfirmAsync(int id, int fileNumber, bool overwrite, bool remember, CancellationToken token)
        {
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job) || job.Pending == null || job.Pending.FileNum != fileNumber) return;
            if (remember) job.Overwrite = overwrite;
            await AnswerAsync(id, job, fileNumber, overwrite, token).ConfigureAwait(false);
        }

        /// <summary>The jobs not yet done, as a later session would resume them.</summary>
        internal TransferResumeInfo[] PendingJobs()
        {
            lock (jobs) return jobs.Values.Select(job => job.Info.Clone()).ToArray();
        }

        private List<KeyValuePair<int, Job>> Snapshot(Func<Job, bool> wanted)
        {
            lock (jobs) return jobs.Where(entry => wanted(entry.Value)).ToList();
        }

        /// <summary>A failed job stays listed, stopped, so it can be resumed.</summary>
        private void Stop(int id, string error)
        {
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job)) return;
            job.Running = false;
            job.Disk?.Dispose();
            job.Disk = null;
            onEvent(new TransferEvent { Kind = TransferEventKind.Error, Id = id, FileNumber = job.Info.FileNumber, Upload = job.Info.Upload, Error = error });
        }

        private void End(int id, TransferEventKind kind)
        {
            Job job;
            lock (jobs) if (!jobs.TryGetValue(id, out job) || !jobs.Remove(id)) return;
            job.Disk?.Dispose();
            onEvent(new TransferEvent { Kind = kind, Id = id, FileNumber = job.Info.FileNumber, Upload = job.Info.Upload, FinishedSize = job.Done });
        }

        public void Dispose()
        {
            lock (jobs)
            {
                if (disposed) return;
                disposed = true;
                foreach (Job job in jobs.Values) job.Disk?.Dispose();
            }
            wake.Dispose();
        }
    }
}
