/*
 * Connects a client file session to a UI callback that receives an event name and a JSON payload.
 * Start runs Run on the thread pool; Run connects, builds the ClientFileSession, starts the
 * Commands worker and pumps incoming messages into Receive, while transfer updates arrive through
 * Transfer. The caller-facing methods never call the session directly: each wraps its work in a
 * closure and passes it to Queue, and the single Commands loop runs those closures in order. The
 * receive path and queued commands share the login challenge and pending credentials under
 * credentialLock, and share the restored jobs under restoreLock. However Run ends, its finally
 * block cancels the lifetime, waits for the worker, clears credentials and emits close-success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Hbb;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedFileSessionAdapter : IDisposable
    {
        private readonly ManagedFileSessionConfiguration configuration;
        /// <summary>
        /// Run's finally, StopCommands and Dispose all cancel this token. Cancelling it ends the
        /// worker's wait and the session run, and makes Queue refuse new work.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Queue releases the semaphore once for each entry it enqueues, so each wakeup of the
        /// worker matches at most one command.
        /// </summary>
        private readonly ConcurrentQueue<Command> commands = new ConcurrentQueue<Command>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        private readonly Action<string, string> onEvent;
        private readonly object credentialLock = new object();
        /// <summary>
        /// Holds per-job speed samples keyed by job id. Transfer creates an entry on the first
        /// event for a job and removes it when the job reaches a terminal state.
        /// </summary>
        private readonly Dictionary<int, Progress> progress = new Dictionary<int, Progress>();
        /// <summary>
        /// Holds copies of restored jobs that have not been restarted yet. StartTransfer removes an
        /// entry when it restarts that job, and every SaveJobs call appends whatever is left.
        /// </summary>
        private readonly List<TransferResumeInfo> pendingRestores;
        private readonly object restoreLock = new object();
        private ClientFileSession? session;
        private Hash? challenge;
        /// <summary>
        /// Holds the salted password from Login until a successful login response saves it. When
        /// remember is off this is an empty array, and that empty array is what gets saved.
        /// </summary>
        private byte[]? pendingPassword;
        /// <summary>
        /// Holds the trust choice from the last two-factor submission; it is saved only after a
        /// login succeeds.
        /// </summary>
        private bool? pendingTrust;
        private bool peerWindows;
        private bool trustedDevicesEnabled;
        private Task commandWorker = Task.CompletedTask;
        /// <summary>
        /// nextId is the last job id handed out, and queued counts outstanding commands, capped at
        /// 128. disposed, started and lifetimeReleased are 0/1 flags that are each set once with
        /// Interlocked.
        /// </summary>
        private int nextId, queued, disposed, started, lifetimeReleased;

        internal ManagedFileSessionAdapter(ManagedFileSessionConfiguration configuration, Action<string, string> onEvent)
        {
            // A null RestoredJobs counts as empty, and more than 128 restored jobs is rejected
            // along with any missing delegate or profile.
            if (configuration == null || configuration.Connect == null || configuration.Profile == null || configuration.Profile.FileTransfer == null ||
                configuration.SavePassword == null || configuration.SaveTrustedDevice == null || configuration.SaveJobs == null || (configuration.RestoredJobs ?? Array.Empty<TransferResumeInfo>()).Length > 128)
                throw new ArgumentException("A complete managed file-session configuration is required.");
            // The byte arrays are cloned into new arrays, so ClearCredentials can zero this
            // instance's copies without touching the caller's arrays. RestoredJobs is kept apart,
            // in pendingRestores, rather than in this copy.
            this.configuration = new ManagedFileSessionConfiguration
            {
                Connect = configuration.Connect,
                Profile = configuration.Profile.Clone(),
                Password = configuration.Password,
                SavedPassword = configuration.SavedPassword is null ? null : (byte[])configuration.SavedPassword.Clone(),
                DeviceIdentity = configuration.DeviceIdentity is null ? null : (byte[])configuration.DeviceIdentity.Clone(),
                SavePassword = configuration.SavePassword,
                SaveTrustedDevice = configuration.SaveTrustedDevice,
                SaveJobs = configuration.SaveJobs,
                SavePeerInformation = configuration.SavePeerInformation,
                RuntimeLifetime = configuration.RuntimeLifetime,
            };
            pendingRestores = (configuration.RestoredJobs ?? Array.Empty<TransferResumeInfo>())
                .Select(job => job.Clone())
                .ToList();
            this.onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
        }

        internal void Start()
        {
            // A second call throws. The task is not observed, which is why Run catches and reports
            // its own failures.
            if (Interlocked.Exchange(ref started, 1) != 0)
                throw new InvalidOperationException("Session already started.");
            _ = Task.Run(Run);
        }

        private async Task Run()
        {
            Task worker = Task.CompletedTask;
            try
            {
                // The connection and the file session are disposed when the try block exits, which
                // happens before the finally block runs.
                using var connection = await configuration.Connect(lifetime.Token).ConfigureAwait(false);
                using var file = new ClientFileSession(connection, configuration.Profile, Transfer, SaveJobs, StopCommands);
                session = file;
                // The worker starts only after session is assigned, because Commands dereferences
                // session without a null check.
                worker = commandWorker = Task.Run(Commands);
                await file.RunAsync(Receive, lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception e)
            {
                Emit("msgbox", new { type = "error", title = "Ошибка подключения", text = e.Message, link = false });
            }
            finally
            {
                // Cancelling wakes the worker out of WaitAsync so it exits. Awaiting it means no
                // command is still running when session is cleared and close-success goes out.
                lifetime.Cancel();
                try { await worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
                session = null;
                ClearCredentials();
                Emit("close-success", new { });
            }
        }

        private async Task Receive(Message message)
        {
            // Only the first non-null part of a message is handled, checked in this order:
            // challenge, login response, file response, message box, close reason.
            if (message.Hash != null)
            {
                // The challenge is kept so Login can later salt a password with its salt.
                lock (credentialLock) challenge = message.Hash.Clone();
                // With neither a plain nor a saved password, a login is still sent and the user is
                // asked for a password. The plain password is cleared after this first send, so it
                // is used once.
                bool consentOnly = string.IsNullOrEmpty(configuration.Password) &&
                    (configuration.SavedPassword == null || configuration.SavedPassword.Length == 0);
                await session!.LoginAsync(configuration.Password, configuration.SavedPassword, null, lifetime.Token).ConfigureAwait(false);
                configuration.Password = null;
                if (consentOnly)
                    Emit("msgbox", new { type = "input-password", title = "Требуется пароль", text = "Введите пароль или дождитесь разрешения удалённого пользователя.", link = false });
            }
            else if (message.LoginResponse != null)
            {
                // A wrong-code response leaves the trusted-device flag as the previous response
                // set it.
                if (message.LoginResponse.Error != "Wrong 2FA Code")
                    trustedDevicesEnabled = message.LoginResponse.EnableTrustedDevices;
                var peer = message.LoginResponse.PeerInfo;
                // A login response that carries peer information is treated as a successful login,
                // and the error branch below handles every other response.
                if (peer != null)
                {
                    peerWindows = peer.Platform == "Windows";
                    byte[]? password; bool? trust;
                    // Pending values are taken and cleared in one step under the lock, so each one
                    // is saved at most once.
                    lock (credentialLock) { password = pendingPassword; pendingPassword = null; trust = pendingTrust; pendingTrust = null; }
                    try
                    {
                        if (password != null) await configuration.SavePassword(password).ConfigureAwait(false);
                        if (trust.HasValue) await configuration.SaveTrustedDevice(trust.Value).ConfigureAwait(false);
                    }
                    finally { if (password != null) Array.Clear(password, 0, password.Length); }
                    // A failure to save peer information is only logged and does not stop the
                    // connection.
                    try { configuration.SavePeerInformation?.Invoke(peer.Clone()); }
                    catch (Exception e) { WpfClientLog.Error("Authenticated file peer information could not be saved.", e); }
                    Emit("cancel-msgbox", new { });
                    Emit("connected", new { type = 1 });
                    TransferResumeInfo[] restored;
                    // Copied under the lock so StartTransfer can remove entries while these events
                    // go out. count starts at 1 in list order; fileNum is the file the job resumes
                    // at.
                    lock (restoreLock)
                        restored = pendingRestores
                            .Select(job => job.Clone())
                            .ToArray();
                    for (int i = 0; i < restored.Length; i++)
                    {
                        TransferResumeInfo job = restored[i];
                        Emit("load-last-job", new
                        {
                            count = i + 1,
                            fileNum = job.FileNumber,
                            path = job.Upload ? job.LocalPath : job.RemotePath,
                            to = job.Upload ? job.RemotePath : job.LocalPath,
                            showHidden = job.IncludeHidden,
                            isRemote = !job.Upload,
                            isDir = false,
                        });
                    }
                }
                else
                {
                    string err = message.LoginResponse.Error;
                    // The error text is mapped to a prompt: for example, "Wrong Password" gives
                    // re-input-password, and any unknown text gives error. Only the error type is
                    // sent with link false.
                    string promptType = err == "2FA Required" || err == "Wrong 2FA Code" ? "input-2fa"
                        : err == "Wrong Password" ? "re-input-password"
                        : err == "Password Required" ? "input-password" : "error";
                    Emit("msgbox", new { type = promptType, title = "Вход", text = err, link = promptType != "error" });
                }
            }
            else if (message.FileResponse != null)
            {
                var response = message.FileResponse;
                if (response.Dir != null)
                    Directory(response.Dir.Id, response.Dir.Path, response.Dir.Entries.ToArray(), false, false);
                else if (response.Done != null)
                    Emit("job-done", new { id = response.Done.Id, fileNum = response.Done.FileNum });
                else if (response.Error != null)
                    Emit("job-error", new { id = response.Error.Id, fileNum = response.Error.FileNum, error = response.Error.Error });
                else if (response.EmptyDirs != null)
                    Emit("empty-dirs", new { path = response.EmptyDirs.Path, readEmptyDirsDone = response.EmptyDirs.EmptyDirs.Select(d => d.Path).ToArray() });
            }
            else if (message.MessageBox != null)
            {
                var dialog = message.MessageBox;
                Emit("msgbox", new { type = dialog.Msgtype, title = dialog.Title, text = dialog.Text, link = false });
            }
            else if (message.Misc?.UnionCase == Misc.UnionOneofCase.CloseReason)
                Emit("msgbox", new { type = "error", title = "Соединение закрыто", text = message.Misc.CloseReason, link = false });
        }

        /// <summary>
        /// Speed is sampled at most every 0.25 s. For example, the first event records 0 bytes at
        /// time t, and an event at t+0.5 s with 1,000,000 bytes gives a speed of 2,000,000 bytes/s.
        /// Between samples, the last speed is reported again. If the transferred count drops, the
        /// speed is 0.
        /// </summary>
        private void Transfer(TransferEvent value)
        {
            if (!progress.TryGetValue(value.Id, out var old))
                progress[value.Id] = old = new Progress { Time = Stopwatch.GetTimestamp() };
            double seconds = (Stopwatch.GetTimestamp() - old.Time) / (double)Stopwatch.Frequency;
            if (seconds >= .25)
            {
                old.Speed = value.Transferred >= old.Bytes ? (value.Transferred - old.Bytes) / seconds : 0;
                old.Bytes = value.Transferred;
                old.Time = Stopwatch.GetTimestamp();
            }
            switch (value.Kind)
            {
                case TransferEventKind.Manifest:
                    // For an upload manifest, countOnly is true, so only the count and total size
                    // are emitted, without the entries.
                    Directory(value.Id, value.Path, value.Files, value.Upload, value.Upload);
                    break;
                case TransferEventKind.Progress:
                    Emit("job-progress", new { id = value.Id, fileNum = value.FileNumber, speed = old.Speed, finishedSize = value.FinishedSize });
                    break;
                case TransferEventKind.Confirmation:
                    Emit("override-file-confirm", new { id = value.Id, fileNum = value.FileNumber, to = value.Path, isUpload = value.Upload, isIdentical = value.Identical });
                    break;
                case TransferEventKind.Done:
                    Emit("job-done", new { id = value.Id, fileNum = value.FileNumber });
                    break;
                case TransferEventKind.Error:
                    Emit("job-error", new { id = value.Id, fileNum = value.FileNumber, error = value.Error });
                    break;
                case TransferEventKind.Cancelled:
                    Emit("job-error", new { id = value.Id, fileNum = value.FileNumber, error = "Отменено" });
                    break;
            }
            // Removing the entry on a terminal event means a later event with the same id starts a
            // fresh sample.
            if (value.Kind == TransferEventKind.Done || value.Kind == TransferEventKind.Error || value.Kind == TransferEventKind.Cancelled)
                progress.Remove(value.Id);
        }

        private void Directory(int id, string path, FileEntry[] files, bool local, bool countOnly)
        {
            ulong size = 0;
            // checked makes a total above ulong.MaxValue throw OverflowException instead of
            // wrapping.
            foreach (var file in files) size = checked(size + file.Size);
            Emit("folder-files", new
            {
                id,
                path,
                is_local = local,
                only_count = countOnly,
                num_entries = files.Length,
                totalSize = size,
                entries = countOnly ? null : files.Select(file => new
                {
                    name = file.Name,
                    entry_type = (int)file.EntryType,
                    is_hidden = file.IsHidden,
                    size = file.Size,
                    modified_time = file.ModifiedTime,
                }).ToArray(),
            });
        }

        /// <summary>
        /// Ids start at 1. After int.MaxValue the increment wraps negative and this throws. Zero is
        /// never issued, which keeps it free for Queue's meaning of "not a job".
        /// </summary>
        internal int NextJobId()
        {
            int value = Interlocked.Increment(ref nextId);
            if (value <= 0) throw new InvalidOperationException("File job IDs exhausted; reconnect the session.");
            return value;
        }

        internal bool Login(string osUsername, string osPassword, string password, bool remember)
        {
            if (configuration.SavePassword == null) return false;
            // Id 0 makes any failure show as a message box rather than a job error.
            return Queue(0, async (client, token) =>
            {
                lock (credentialLock)
                {
                    // The challenge must already have arrived through Receive. If not, the throw
                    // surfaces as a message box through Commands.
                    if (challenge is null) throw new InvalidOperationException("The peer has not supplied a password challenge.");
                    if (pendingPassword is not null) Array.Clear(pendingPassword, 0, pendingPassword.Length);
                    // The previous pending bytes are zeroed before they are replaced.
                    pendingPassword = remember ? LoginCredentials.SaltPassword(password, challenge.Salt) : Array.Empty<byte>();
                }
                await client.LoginAsync(password, null, ManagedPeerProfileBinding.OptionalOsLogin(osUsername, osPassword), token).ConfigureAwait(false);
            });
        }

        internal bool SendTwoFactor(string code, bool trust)
        {
            // Asking to trust the device requires the peer to have enabled trusted devices and a
            // non-empty device identity; otherwise nothing is queued and false is returned.
            if (configuration.SaveTrustedDevice == null || trust && (!trustedDevicesEnabled || configuration.DeviceIdentity == null || configuration.DeviceIdentity.Length == 0)) return false;
            return Queue(0, async (client, token) =>
            {
                lock (credentialLock) pendingTrust = trust;
                await client.SendTwoFactorAsync(code, trust ? configuration.DeviceIdentity : null, token).ConfigureAwait(false);
            });
        }

        internal bool SendAction(string packet)
        {
            try
            {
                // The packet is base64 of a protobuf FileAction. Bad encoding or bad content
                // returns false instead of throwing.
                var action = FileAction.Parser.ParseFrom(Convert.FromBase64String(packet));
                return Queue(0, (client, token) => client.SendDirectoryActionAsync(action, token));
            }
            catch (Exception e) when (e is FormatException or Google.Protobuf.InvalidProtocolBufferException or ArgumentException)
            {
                return false;
            }
        }

        internal bool StartTransfer(int id, int type, string path, string to, int number, bool hidden, bool remote, bool restored)
        {
            // Only type 0 is accepted.
            if (type != 0) return false;
            return Queue(id, async (client, token) =>
            {
                // remote means a download: path is the peer source and to is the local target. The
                // upload flag is therefore !remote.
                string local = remote ? to : path;
                string peer = remote ? path : to;
                await client.StartTransferAsync(id, local, peer, !remote, hidden, peerWindows, number, restored, token).ConfigureAwait(false);
                // Once a restored job is restarted, it is dropped from pendingRestores so SaveJobs
                // stops re-adding it. Only the first entry matching all five fields is removed, so
                // duplicate entries go one per restart.
                if (!restored) return;
                lock (restoreLock)
                {
                    int index = pendingRestores.FindIndex(job =>
                        job.LocalPath == local && job.RemotePath == peer && job.Upload == !remote &&
                        job.FileNumber == number && job.IncludeHidden == hidden);
                    if (index >= 0)
                        pendingRestores.RemoveAt(index);
                }
            });
        }

        /// <summary>
        /// These commands carry the job id, so their failures are reported as job-error for that
        /// job.
        /// </summary>
        internal bool Resume(int id) => Queue(id, (client, token) => client.ResumeTransferAsync(id, peerWindows, token));
        internal bool Cancel(int id) => Queue(id, (client, token) => client.CancelTransferAsync(id, token));

        internal bool Confirm(int id, int number, bool overwrite, bool remember) =>
            Queue(id, (client, token) => client.ConfirmTransferAsync(id, number, overwrite, remember, token));

        /// <summary>
        /// Passed to ClientFileSession as its stop hook. It cancels the lifetime and waits for the
        /// worker to finish.
        /// </summary>
        private async Task StopCommands()
        {
            lifetime.Cancel();
            try { await commandWorker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// The session's current jobs are merged with the restores still waiting. For example, 2
        /// current jobs and 1 pending restore save 3 jobs.
        /// </summary>
        private async Task SaveJobs(TransferResumeInfo[] current)
        {
            TransferResumeInfo[] jobs;
            lock (restoreLock)
                jobs = current
                    .Concat(pendingRestores.Select(job => job.Clone()))
                    .ToArray();
            await configuration.SaveJobs(jobs).ConfigureAwait(false);
        }

        private bool Queue(int id, Func<ClientFileSession, CancellationToken, Task> command)
        {
            // Holding credentialLock keeps an enqueue from interleaving with ClearCredentials
            // draining the queue.
            lock (credentialLock)
            {
                if (Volatile.Read(ref disposed) != 0 || lifetime.IsCancellationRequested) return false;
                // The cap is 128 outstanding commands. The 129th increment reaches 129, is undone,
                // and returns false.
                if (Interlocked.Increment(ref queued) > 128)
                {
                    Interlocked.Decrement(ref queued);
                    return false;
                }
                commands.Enqueue(new Command { Id = id, Run = command });
                signal.Release();
                return true;
            }
        }

        /// <summary>
        /// Commands run one at a time in the order they were enqueued. When the lifetime is
        /// cancelled, WaitAsync throws OperationCanceledException, which ends the loop, and Run's
        /// finally catches that exception.
        /// </summary>
        private async Task Commands()
        {
            while (true)
            {
                await signal.WaitAsync(lifetime.Token).ConfigureAwait(false);
                // The queue can be empty after a wakeup if ClearCredentials drained it.
                if (!commands.TryDequeue(out var command)) continue;
                Interlocked.Decrement(ref queued);
                try { await command.Run(session!, lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    // A job failure is reported with fileNum -1, since no file number is known at
                    // this point.
                    if (command.Id != 0) Emit("job-error", new { id = command.Id, fileNum = -1, error = e.Message });
                    else Emit("msgbox", new { type = "error", title = "Ошибка операции", text = e.Message, link = false });
                }
            }
        }

        /// <summary>
        /// Events are dropped after Dispose. Payloads are limited to 64 MiB, and larger ones make
        /// Serialize throw.
        /// </summary>
        private void Emit(string name, object value)
        {
            if (Volatile.Read(ref disposed) != 0) return;
            onEvent(name, new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(value));
        }

        /// <summary>
        /// Both Run's finally and Dispose call this. Credentials are zeroed before their references
        /// are dropped, and each drained command decrements queued. The lifetimeReleased flag makes
        /// RuntimeLifetime disposal happen only once.
        /// </summary>
        private void ClearCredentials()
        {
            lock (credentialLock)
            {
                if (pendingPassword is not null) Array.Clear(pendingPassword, 0, pendingPassword.Length);
                if (configuration.SavedPassword is not null) Array.Clear(configuration.SavedPassword, 0, configuration.SavedPassword.Length);
                configuration.Password = null;
                pendingPassword = null;
                challenge = null;
                while (commands.TryDequeue(out _)) Interlocked.Decrement(ref queued);
            }
            if (Interlocked.Exchange(ref lifetimeReleased, 1) == 0)
                configuration.RuntimeLifetime?.Dispose();
        }

        public void Dispose()
        {
            // Repeated calls return at once. Because Emit checks disposed, close-success is not
            // delivered after a Dispose.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lifetime.Cancel();
            session?.Dispose();
            // A session that was never started has no Run to clear credentials, so Dispose clears
            // them here.
            if (Volatile.Read(ref started) == 0) ClearCredentials();
        }

        private sealed class Progress
        {
            /// <summary>
            /// Time is a Stopwatch timestamp, and Bytes is the transferred count at the last
            /// sample.
            /// </summary>
            internal long Time;
            internal ulong Bytes;
            internal double Speed;
        }

        private sealed class Command
        {
            /// <summary>
            /// 0 means a session-level command; any other value is a job id.
            /// </summary>
            internal int Id;
            internal Func<ClientFileSession, CancellationToken, Task> Run;
        }
    }
}
