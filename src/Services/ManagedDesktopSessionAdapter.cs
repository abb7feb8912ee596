/*
 * Runs one remote-desktop connection on a background task and turns the peer's protocol messages
 * into named JSON events for a UI. Start launches Run, which opens the transport from the
 * configuration, wraps it in a ClientSession, starts the Commands loop and then pumps incoming
 * messages into Receive. Receive handles file responses, the password challenge, the login result,
 * video frames, cursors and permissions, and passes everything else to ReceiveOther. Public send,
 * login and file methods check their input, copy messages and queue work; a single loop runs that
 * work in order, under count and byte limits. All mutable state sits behind the gate lock. Stop
 * cancels the lifetime token, and the finally block of Run drains the queue, wipes the stored
 * secrets, emits close-success and completes the Completion task.
 */
using DalraVio.Session;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedDesktopSessionAdapter : IDisposable
    {
        /// <summary>
        /// Private copy built in the constructor; its secret arrays and password are wiped when the
        /// session ends.
        /// </summary>
        private readonly ManagedDesktopSessionConfiguration configuration;
        /// <summary>
        /// Receives each event name together with its payload serialized to JSON.
        /// </summary>
        private readonly Action<string, string> onEvent;
        /// <summary>
        /// Guards every mutable field below and the command queue; callbacks and awaits run outside
        /// it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Each enqueue releases the semaphore once, so its count matches the commands waiting, and
        /// the loop dequeues exactly one command per wait.
        /// </summary>
        private readonly Queue<Command> commands = new Queue<Command>();
        private readonly SemaphoreSlim signal = new SemaphoreSlim(0);
        /// <summary>
        /// Cancelled by Stop. It is disposed at the end of Run, or inside Stop when Start never
        /// ran.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Continuations run asynchronously, so awaiting StopAsync or Completion does not run
        /// caller code inline at the end of the shutdown.
        /// </summary>
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set only after the transport opens while the adapter is not stopped, and reset to null
        /// during shutdown; most public methods refuse work while it is null.
        /// </summary>
        private ClientSession session;
        /// <summary>
        /// Last password challenge from the peer, or null before one arrives; its salt is used when
        /// a remembered password is salted.
        /// </summary>
        private Hbb.Hash challenge;
        /// <summary>
        /// Salted password held until login succeeds, then passed to SavePassword. An empty array
        /// is still passed, while null means nothing is saved.
        /// </summary>
        private byte[] pendingPassword;
        /// <summary>
        /// Trust choice from the last second-factor submission, saved on successful login; null
        /// means nothing to save.
        /// </summary>
        private bool? pendingTrust;
        private bool started;
        private bool stopped;
        /// <summary>
        /// Set by StopAsync or Dispose so that cancellation-style errors caused by that stop finish
        /// Completion cleanly.
        /// </summary>
        private bool externalStopRequested;
        /// <summary>
        /// Taken from the last login response, except one rejecting a second-factor code;
        /// SendTwoFactor requires it when trust is asked for.
        /// </summary>
        private bool trustedDevicesEnabled;
        /// <summary>
        /// Password offered before any challenge arrived; the next Hash message consumes it and
        /// clears it.
        /// </summary>
        private string offeredPassword;
        private bool offeredRemember;
        /// <summary>
        /// Count and declared byte total of queued commands, checked against the limits in Queue.
        /// </summary>
        private int queued;
        private long queuedBytes;
        /// <summary>
        /// Assumed Windows until peer info reports MacOS or Linux; passed to every transfer start
        /// and resume.
        /// </summary>
        private bool peerWindows = true;
        private Hbb.PeerInfo peer;
        /// <summary>
        /// Created lazily by AttachFileUi, at most once per adapter, and disposed by Stop.
        /// </summary>
        private FileTransferSession desktopFiles;
        private Action<string, string> fileSink;
        private int fileJobId;
        private readonly SessionStageTrace stageJournal =
            ConnectionStageJournal.Create("desktop-session");
        /// <summary>
        /// Tells the shutdown whether any video arrived; a run that ends cleanly before the first
        /// frame is journaled as cancelled.
        /// </summary>
        private bool firstVideoJournaled;
        /// <summary>
        /// Rejects an incomplete configuration: the profile must have no union case set and
        /// serialize to at most 65536 bytes, the password may have at most 1024 characters, a saved
        /// password must be empty or exactly 32 bytes, and the device identity at most 1024 bytes.
        /// SavePeerInformation is the only optional owner.
        /// </summary>
        internal ManagedDesktopSessionAdapter(ManagedDesktopSessionConfiguration value, Action<string, string> onEvent)
        {
            if (value == null || value.Connect == null || value.Profile == null ||
                value.Profile.UnionCase != Hbb.LoginRequest.UnionOneofCase.None ||
                value.SavePassword == null || value.SaveTrustedDevice == null || value.Video == null || value.ReceiveOther == null ||
                value.Profile.CalculateSize() > 65536 ||
                (value.Password != null && value.Password.Length > 1024) ||
                (value.SavedPassword != null && value.SavedPassword.Length != 0 &&
                 value.SavedPassword.Length != 32) ||
                (value.DeviceIdentity != null && value.DeviceIdentity.Length > 1024))
                throw new ArgumentException("A complete desktop session configuration and subsystem owners are required.");
            // Arrays are cloned and the profile deep-cloned, so wiping them at shutdown never
            // touches the caller's buffers.
            configuration = new ManagedDesktopSessionConfiguration
            {
                Connect = value.Connect,
                Profile = value.Profile.Clone(),
                Password = value.Password,
                SavedPassword = value.SavedPassword == null ? null : (byte[])value.SavedPassword.Clone(),
                DeviceIdentity = value.DeviceIdentity == null ? null : (byte[])value.DeviceIdentity.Clone(),
                SavePassword = value.SavePassword,
                SaveTrustedDevice = value.SaveTrustedDevice,
                SavePeerInformation = value.SavePeerInformation,
                Video = value.Video,
                ReceiveOther = value.ReceiveOther
            };
            this.onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
        }
        /// <summary>
        /// Returns 0 when stopped or not yet connected; every epoch-checked send rejects 0, so
        /// callers holding it cannot send.
        /// </summary>
        internal ulong InputEpoch { get { lock (gate) return !stopped && session != null ? session.InputEpoch : 0; } }
        internal Task Completion { get { return completion.Task; } }
        /// <summary>
        /// Runs once only; calling Stop first also makes Start throw. Failures of Run surface
        /// through Completion and are not thrown here.
        /// </summary>
        internal void Start()
        {
            lock (gate) { if (started || stopped) throw new InvalidOperationException("Desktop owner already started or stopped."); started = true; }
            _ = Task.Run(Run);
        }
        private async Task Run()
        {
            var sender = Task.CompletedTask;
            Exception failure = null;
            try
            {
                stageJournal.Begin("transport-open");
                using (var transport = await configuration.Connect(lifetime.Token).ConfigureAwait(false))
                using (var current = new ClientSession(transport, configuration.Profile))
                {
                    stageJournal.Complete();
                    stageJournal.Begin("authentication");
                    // A stop that arrived while connecting returns here; the using blocks still
                    // dispose the session and transport, and the finally still runs.
                    lock (gate) { if (stopped) return; session = current; }
                    // The connection counts as direct only for the routes Direct and Local; relay
                    // details are reported as given.
                    Emit(
                        "connection-type",
                        new
                        {
                            secured = true,
                            direct = transport.Route == "Direct" || transport.Route == "Local",
                            streamType = transport.Route,
                            relayServer = transport.RelayAddress,
                            relayName = transport.RelayName
                        });
                    // The loop starts before messages are pumped, so commands queued in response
                    // to early messages, such as a login, can run.
                    sender = Commands(current);
                    await current.RunAsync(Receive, lifetime.Token).ConfigureAwait(false);
                }
            }
            // External stops cancel and dispose the socket; that is not a desktop failure.
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
            catch (IOException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) { failure = error; }
            finally
            {
                // A real failure is journaled as such; an otherwise clean end before any video
                // frame counts as cancellation.
                if (failure != null) stageJournal.Fail(failure, null);
                else if (!firstVideoJournaled) stageJournal.Fail(new OperationCanceledException(), null);
                // Stopping cancels the token the command loop waits on, so awaiting the sender
                // below cannot hang.
                Stop();
                ManagedDesktopSessionAdapter.Command[] pending;
                // Cancellation of the loop is expected here; any other error is kept only if no
                // earlier failure was recorded.
                try { await sender.ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception error) { failure = failure ?? error; }
                lock (gate)
                {
                    session = null;
                    challenge = null;
                    peer = null;
                    // Copied under the lock so that the Retired callbacks of commands that never
                    // ran can be called outside it.
                    pending = commands.ToArray();
                    commands.Clear();
                    queued = 0;
                    queuedBytes = 0;
                    Clear(ref pendingPassword);
                    Clear(ref configuration.SavedPassword);
                    Clear(ref configuration.DeviceIdentity);
                    configuration.Password = null;
                    offeredPassword = null;
                    offeredRemember = false;
                }
                // Every dropped command still gets its Retired callback; for SendGuarded this
                // reports completed(false).
                foreach (var command in pending)
                {
                    try { command.Retired?.Invoke(); }
                    catch (Exception error) { failure = failure ?? error; }
                }
                try
                {
                    // A failure is shown as an error message box before close-success; through
                    // Emit both events also reach the file UI.
                    if (failure != null)
                        Emit("msgbox", new { type = "error", title = "Ошибка подключения", text = failure.Message, link = false });
                    Emit("close-success", new { });
                }
                catch (Exception emitError)
                {
                    failure = failure ?? emitError;
                }
                finally
                {
                    lock (gate)
                    {
                        // Cancellation, disposal or IO errors count as a clean finish only when
                        // the stop came from StopAsync or Dispose.
                        if (externalStopRequested && IsExpectedShutdownFailure(failure))
                            failure = null;
                        signal.Dispose(); lifetime.Dispose();
                    }
                    if (failure == null) completion.TrySetResult(true); else completion.TrySetException(failure);
                }
            }
        }
        /// <summary>
        /// The single consumer, so queued commands run one at a time in enqueue order. A
        /// stale-authority or access error drops only the current command. Any other exception
        /// stops the adapter and is rethrown, and Run collects it by awaiting the sender.
        /// </summary>
        private async Task Commands(ClientSession current)
        {
            try
            {
                while (true)
                {
                    // Throws OperationCanceledException once the lifetime token is cancelled,
                    // which ends the loop.
                    await signal.WaitAsync(lifetime.Token).ConfigureAwait(false);
                    Command command;
                    lock (gate) { if (stopped) return; command = commands.Dequeue(); }
                    try { await command.Run(current, lifetime.Token).ConfigureAwait(false); }
                    catch (StaleSessionAuthorityException) { }
                    catch (UnauthorizedAccessException) { }
                    finally
                    {
                        // Retired runs whether the command succeeded, threw or returned early; the
                        // counters are released even if Retired throws.
                        try { command.Retired?.Invoke(); }
                        finally { lock (gate) { queued--; queuedBytes -= command.Bytes; } }
                    }
                }
            }
            catch
            {
                Stop();
                throw;
            }
        }
        /// <summary>
        /// Refuses instead of blocking: at most 128 commands and 64 MiB (67,108,864 bytes) of
        /// declared sizes. For example, with 60 MiB queued, a 5 MiB command is refused because the
        /// total would reach 65 MiB. Bytes is a caller's estimate and defaults to 4096.
        /// </summary>
        private bool Queue(Func<ClientSession, CancellationToken, Task> command, int bytes = 4096, Action retired = null)
        {
            lock (gate)
            {
                if (stopped || session == null || queued >= 128 ||
                    queuedBytes + bytes > 64L << 20) return false;
                commands.Enqueue(new Command { Run = command, Bytes = bytes, Retired = retired }); queued++; queuedBytes += bytes; signal.Release(); return true;
            }
        }
        internal bool Send(Hbb.Message value, ulong expectedEpoch)
        {
            return SendGuarded(value, expectedEpoch, null, null);
        }
        /// <summary>
        /// Queues up to 16 messages as one command, so no other queued command runs between them.
        /// Each message carries a delay of 0 to 2000 ms, applied after it is sent, the last one
        /// included. The messages are cloned up front, so later changes by the caller have no
        /// effect.
        /// </summary>
        internal bool SendSequence(
            Tuple<Hbb.Message, int>[] values,
            ulong expectedEpoch,
            Func<bool> current = null)
        {
            if (values == null || values.Length == 0 || values.Length > 16 || expectedEpoch == 0)
                return false;
            var copies = new Tuple<Hbb.Message, int>[values.Length];
            var total = 0;
            for (var index = 0; index < values.Length; index++)
            {
                var item = values[index];
                if (item == null || item.Item1 == null || item.Item2 < 0 || item.Item2 > 2000)
                    return false;
                var size = item.Item1.CalculateSize();
                // Each message may be at most 1,049,600 bytes (1025 KiB) and the sum at most 16
                // MiB. The check is written as a subtraction from the limit so that adding to
                // total cannot overflow.
                if (size > 1025 << 10 || size > (16 << 20) - total)
                    return false;
                total += size;
                copies[index] = Tuple.Create(item.Item1.Clone(), item.Item2);
            }
            lock (gate)
            {
                // The epoch is checked now and passed again with every send, so a session whose
                // input epoch moved on rejects the sequence at both points.
                if (stopped || session == null || session.InputEpoch != expectedEpoch)
                    return false;
            }
            return Queue(async (client, token) =>
            {
                foreach (var item in copies)
                {
                    if (current == null)
                        await client.SendAtEpochAsync(item.Item1, expectedEpoch, token).ConfigureAwait(false);
                    else
                        await client.SendAtEpochAsync(item.Item1, expectedEpoch, current, token).ConfigureAwait(false);
                    if (item.Item2 != 0)
                        await Task.Delay(item.Item2, token).ConfigureAwait(false);
                }
            }, total);
        }
        /// <summary>
        /// The optional current predicate is handed to the epoch-checked send. completed always
        /// fires once through Retired: true only after the send finished, false if the command was
        /// dropped, stale, cancelled or never ran.
        /// </summary>
        internal bool SendGuarded(Hbb.Message value, ulong expectedEpoch, Func<bool> current, Action<bool> completed = null)
        {
            // 33554416 is the largest serialized size accepted for a single guarded message.
            if (value == null || expectedEpoch == 0 ||
                value.CalculateSize() > 33554416)
                return false;
            var copy = value.Clone();
            // An epoch mismatch is refused at once, so nothing is queued for a session that has
            // already moved on.
            lock (gate) if (stopped || session == null || expectedEpoch != session.InputEpoch) return false;
            var sent = false;
            return Queue(
                async (client, token) =>
                {
                    if (current == null)
                        await client.SendAtEpochAsync(copy, expectedEpoch, token).ConfigureAwait(false);
                    else
                        await client.SendAtEpochAsync(copy, expectedEpoch, current, token)
                            .ConfigureAwait(false);
                    sent = true;
                },
                copy.CalculateSize(),
                () => completed?.Invoke(sent));
        }
        internal bool IsPermissionEnabled(Hbb.PermissionInfo.Types.Permission permission)
        {
            lock (gate) return !stopped && session != null && session.IsPermissionEnabled(permission);
        }
        /// <summary>
        /// Runs persist inside the command loop, so it stays ordered with sends, and then sends the
        /// option at the given epoch if wire is given. The command is counted as 65536 bytes; a
        /// null wire means persist only.
        /// </summary>
        internal bool EnqueuePreference(
            ulong epoch,
            Func<Task> persist,
            Hbb.OptionMessage wire)
        {
            if (epoch == 0 || persist == null ||
                (wire != null &&
                 wire.CalculateSize() > 65536))
                return false;
            var copy = wire?.Clone();
            return Queue(async (client, token) =>
            {
                await persist().ConfigureAwait(false);
                if (copy != null)
                    await client.SendAtEpochAsync(new Hbb.Message
                    {
                        Misc = new Hbb.Misc { Option = copy }
                    }, epoch, token).ConfigureAwait(false);
            }, 65536);
        }
        /// <summary>
        /// Before any challenge, the password is only stored for Receive to use when the Hash
        /// arrives, and true is returned even without a session. Once a challenge exists, it goes
        /// through Login with empty OS credentials.
        /// </summary>
        internal bool OfferPassword(string password, bool remember)
        {
            if (string.IsNullOrEmpty(password) || password.Length > 1024) return false;
            lock (gate) { if (stopped) return false; if (challenge == null) { offeredPassword = password; offeredRemember = remember; return true; } }
            return Login(string.Empty, string.Empty, password, remember);
        }
        /// <summary>
        /// The session state is checked both when queueing and when the command runs, because a
        /// login response may arrive between the two; at run time a state that no longer allows
        /// login makes the command return silently.
        /// </summary>
        internal bool Login(string osUsername, string osPassword, string password, bool remember)
        {
            if (password == null || password.Length > 1024 ||
                (osUsername != null && osUsername.Length > 4096) ||
                (osPassword != null && osPassword.Length > 1024)) return false;
            lock (gate) if (!CanSubmitPassword()) return false;
            return Queue(async (current, token) =>
            {
                // Only a remembered, non-empty password is salted with the challenge salt;
                // otherwise an empty array is staged, which still reaches SavePassword if login
                // succeeds.
                lock (gate) { if (!CanSubmitPassword()) return; if (challenge == null) throw new InvalidOperationException("No password challenge."); Clear(ref pendingPassword); pendingPassword = remember && password.Length != 0 ? LoginCredentials.SaltPassword(password, challenge.Salt) : Array.Empty<byte>(); }
                await current.LoginAsync(password, null, ManagedPeerProfileBinding.OptionalOsLogin(
                    osUsername, osPassword), token).ConfigureAwait(false);
            }, 16384);
        }
        /// <summary>
        /// Callers must hold gate. Login is allowed while awaiting login and also after one was
        /// sent, so a retry can follow.
        /// </summary>
        private bool CanSubmitPassword()
        {
            return session != null && (session.State == ClientSessionState.AwaitingLogin || session.State == ClientSessionState.LoginSent);
        }
        /// <summary>
        /// Queued only while a second factor is awaited, and checked again when it runs. The code
        /// is trimmed before sending.
        /// </summary>
        internal bool SendTwoFactor(string code, bool trust)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length > 128) return false;
            lock (gate) if (session == null || session.State != ClientSessionState.AwaitingSecondFactor) return false;
            return Queue(async (current, token) =>
            {
                if (current.State != ClientSessionState.AwaitingSecondFactor) return;
                byte[] identity;
                lock (gate)
                {
                    // Throwing here ends the command loop, because Commands handles only
                    // stale-authority and access errors, and the session stops.
                    if (trust && (!trustedDevicesEnabled || configuration.DeviceIdentity == null || configuration.DeviceIdentity.Length == 0))
                        throw new InvalidOperationException("Trusted-device identity is unavailable.");
                    // The identity is sent as a clone, which is wiped once the send finishes or
                    // fails.
                    pendingTrust = trust; identity = trust ? (byte[])configuration.DeviceIdentity.Clone() : null;
                }
                try { await current.SendTwoFactorAsync(code.Trim(), identity, token).ConfigureAwait(false); }
                finally { Clear(ref identity); }
            });
        }
        /// <summary>
        /// The sink is replaced on every call. The transfer session is created only once and only
        /// while connected. It sends directly through the session, not through the command queue,
        /// and checks the File permission live on each use. It runs on the thread pool until the
        /// lifetime token is cancelled.
        /// </summary>
        internal void AttachFileUi(Action<string, string> sink)
        {
            FileTransferSession created = null;
            lock (gate)
            {
                fileSink = sink;
                if (!stopped && desktopFiles == null && session != null)
                {
                    var current = session;
                    desktopFiles = new FileTransferSession(
                        (value, token) => current.SendAsync(value, token),
                        OnDesktopFileEvent,
                        () => { lock (gate) return !stopped && session != null && session.IsPermissionEnabled(Hbb.PermissionInfo.Types.Permission.File); });
                    created = desktopFiles;
                }
            }
            if (created != null) _ = Task.Run(() => created.RunAsync(lifetime.Token));
        }
        internal void DetachFileUi() { lock (gate) fileSink = null; }
        /// <summary>
        /// Increment wraps from int.MaxValue to negative numbers; any value of 0 or less maps to 1,
        /// so ids stay positive but 1 can repeat.
        /// </summary>
        internal int NextFileJobId()
        {
            var value = Interlocked.Increment(ref fileJobId);
            return value <= 0 ? 1 : value;
        }
        /// <summary>
        /// Expects a base64 serialized FileAction; malformed base64 or protobuf input returns false
        /// instead of throwing.
        /// </summary>
        internal bool SendFilePacket(string packet)
        {
            if (string.IsNullOrEmpty(packet)) return false;
            try
            {
                var action = Hbb.FileAction.Parser.ParseFrom(Convert.FromBase64String(packet));
                return SendFileAction(action);
            }
            catch (Exception error) when (error is FormatException || error is Google.Protobuf.InvalidProtocolBufferException || error is ArgumentException)
            {
                return false;
            }
        }
        internal bool SendFileAction(Hbb.FileAction action)
        {
            if (action == null) return false;
            var message = new Hbb.Message { FileAction = action.Clone() };
            return Queue((client, token) => client.SendAsync(message, token), message.CalculateSize());
        }
        /// <summary>
        /// Returns true once the job is handed over; the returned task is not awaited, so results
        /// arrive only through OnDesktopFileEvent.
        /// </summary>
        internal bool StartDesktopTransfer(int id, string localPath, string remotePath, bool upload, bool hidden, int number, bool restored)
        {
            FileTransferSession files;
            lock (gate) files = desktopFiles;
            if (files == null) return false;
            files.StartAsync(id, localPath, remotePath, upload, hidden, peerWindows, number, restored, lifetime.Token);
            return true;
        }
        internal bool ResumeDesktopTransfer(int id)
        {
            FileTransferSession files;
            lock (gate) files = desktopFiles;
            if (files == null) return false;
            files.ResumeAsync(id, peerWindows, lifetime.Token);
            return true;
        }
        internal bool CancelDesktopTransfer(int id)
        {
            FileTransferSession files;
            lock (gate) files = desktopFiles;
            if (files == null) return false;
            files.CancelAsync(id, lifetime.Token);
            return true;
        }
        internal bool ConfirmDesktopTransfer(int id, int number, bool overwrite, bool remember)
        {
            FileTransferSession files;
            lock (gate) files = desktopFiles;
            if (files == null) return false;
            files.ConfirmAsync(id, number, overwrite, remember, lifetime.Token);
            return true;
        }
        /// <summary>
        /// Turns transfer events into file UI events; a cancellation is reported as a job error
        /// with fixed text.
        /// </summary>
        private void OnDesktopFileEvent(TransferEvent value)
        {
            if (value == null) return;
            switch (value.Kind)
            {
                case TransferEventKind.Manifest:
                    // Upload is passed as both is_local and only_count, so upload manifests carry
                    // counts and totals but no entries.
                    FileEmit("folder-files", DirectoryPayload(value.Id, value.Path, value.Files, value.Upload, value.Upload));
                    break;
                case TransferEventKind.Progress:
                    // Speed is always reported as 0.
                    FileEmit("job-progress", new { id = value.Id, fileNum = value.FileNumber, speed = 0d, finishedSize = value.FinishedSize });
                    break;
                case TransferEventKind.Confirmation:
                    FileEmit("override-file-confirm", new { id = value.Id, fileNum = value.FileNumber, to = value.Path, isUpload = value.Upload, isIdentical = value.Identical });
                    break;
                case TransferEventKind.Done:
                    FileEmit("job-done", new { id = value.Id, fileNum = value.FileNumber });
                    break;
                case TransferEventKind.Error:
                    FileEmit("job-error", new { id = value.Id, fileNum = value.FileNumber, error = value.Error });
                    break;
                case TransferEventKind.Cancelled:
                    FileEmit("job-error", new { id = value.Id, fileNum = value.FileNumber, error = "Отменено" });
                    break;
            }
        }
        /// <summary>
        /// The sink is read under the lock and called outside it; this serializer allows 64 MiB of
        /// JSON, while Emit allows 24 MiB.
        /// </summary>
        private void FileEmit(string name, object value)
        {
            Action<string, string> sink;
            lock (gate) sink = fileSink;
            if (sink == null) return;
            sink(name, new JavaScriptSerializer { MaxJsonLength = 64 << 20 }.Serialize(value));
        }
        /// <summary>
        /// A null list counts as empty. For example, two entries of 10 and 20 bytes give
        /// num_entries 2 and totalSize 30; entries is null when countOnly is set.
        /// </summary>
        private static object DirectoryPayload(int id, string path, Hbb.FileEntry[] files, bool local, bool countOnly)
        {
            files = files ?? Array.Empty<Hbb.FileEntry>();
            ulong total = 0;
            foreach (var item in files) total += item.Size;
            return new
            {
                id,
                path,
                is_local = local,
                only_count = countOnly,
                num_entries = files.Length,
                totalSize = total,
                entries = countOnly ? null : files.Select(file => new { name = file.Name, entry_type = (int)file.EntryType, is_hidden = file.IsHidden, size = file.Size, modified_time = file.ModifiedTime }).ToArray()
            };
        }
        /// <summary>
        /// The transfer session gets the first look at each message and consumes it by returning
        /// true. Otherwise the message falls through the branches in order, and unhandled ones
        /// reach ReceiveOther.
        /// </summary>
        private async Task Receive(Hbb.Message message)
        {
            FileTransferSession files;
            lock (gate) files = desktopFiles;
            if (files != null && await files.ReceiveAsync(message, lifetime.Token).ConfigureAwait(false)) return;
            // File responses that the transfer session did not claim go straight to the file UI
            // and never reach ReceiveOther.
            if (message.FileResponse != null)
            {
                var response = message.FileResponse;
                if (response.Dir != null) FileEmit("folder-files", DirectoryPayload(response.Dir.Id, response.Dir.Path, response.Dir.Entries.ToArray(), false, false));
                else if (response.Done != null) FileEmit("job-done", new { id = response.Done.Id, fileNum = response.Done.FileNum });
                else if (response.Error != null) FileEmit("job-error", new { id = response.Error.Id, fileNum = response.Error.FileNum, error = response.Error.Error });
                else if (response.EmptyDirs != null) FileEmit("empty-dirs", new { path = response.EmptyDirs.Path, entries = response.EmptyDirs.EmptyDirs.Select(item => item.Path).ToArray() });
                return;
            }
            if (message.Hash != null)
            {
                // The order of answers is: a password the user typed earlier, then the configured
                // or saved password, and otherwise an empty login followed by a password prompt.
                stageJournal.Mark("password-challenge");
                string typed = null; var remember = false;
                lock (gate) { challenge = message.Hash.Clone(); typed = offeredPassword; remember = offeredRemember; offeredPassword = null; offeredRemember = false; }
                var hasTyped = !string.IsNullOrEmpty(typed);
                var hasConfigured = !string.IsNullOrEmpty(configuration.Password);
                var hasSaved = configuration.SavedPassword != null && configuration.SavedPassword.Length == 32;
                if (hasTyped)
                {
                    // The typed password is salted with this challenge only when remember was
                    // chosen; otherwise an empty array is staged.
                    lock (gate) { Clear(ref pendingPassword); pendingPassword = remember ? LoginCredentials.SaltPassword(typed, challenge.Salt) : Array.Empty<byte>(); }
                    await session.LoginAsync(typed, null, null, lifetime.Token).ConfigureAwait(false);
                }
                else if (hasConfigured || hasSaved)
                    await session.LoginAsync(configuration.Password, configuration.SavedPassword, null, lifetime.Token).ConfigureAwait(false);
                else
                {
                    await session.LoginAsync(null, null, null, lifetime.Token).ConfigureAwait(false);
                    Emit("msgbox", new { type = "input-password", title = "Требуется пароль", text = "Введите пароль или дождитесь разрешения удалённого пользователя.", link = false });
                }
                // The configured password is cleared after any challenge, so it is sent at most
                // once; the saved hash stays for later challenges.
                configuration.Password = null;
                stageJournal.Mark("login-sent");
                return;
            }
            if (message.LoginResponse != null)
            {
                // A response rejecting a second-factor code keeps the trusted-device flag from the
                // earlier response.
                lock (gate) { if (message.LoginResponse.Error != "Wrong 2FA Code") trustedDevicesEnabled = message.LoginResponse.EnableTrustedDevices; }
                if (message.LoginResponse.PeerInfo == null)
                {
                    stageJournal.Mark("awaiting-credentials-or-approval");
                    var loginError = message.LoginResponse.Error;
                    // The staged password survives second-factor steps so it can still be saved
                    // after the code is accepted; the trust choice is dropped on every rejection.
                    lock (gate) { if (loginError != "2FA Required" && loginError != "Wrong 2FA Code") Clear(ref pendingPassword); pendingTrust = null; }
                    // Maps the error to a prompt type; for example Wrong Password gives
                    // re-input-password, and any text not listed gives error, shown without a
                    // link.
                    var type = loginError == "2FA Required" || loginError == "Wrong 2FA Code" ? "input-2fa" : loginError == "Wrong Password" ? "re-input-password" : loginError == "Password Required" || loginError == "No Password Access" ? "input-password" : "error";
                    Emit("msgbox", new { type, title = "Вход", text = loginError, link = type != "error" });
                }
                else
                {
                    stageJournal.Complete();
                    stageJournal.Begin("credential-persistence");
                    byte[] password; bool? trust;
                    // Both pending values are taken and cleared under the lock, so each is saved
                    // at most once.
                    lock (gate) { password = pendingPassword; pendingPassword = null; trust = pendingTrust; pendingTrust = null; peer = message.LoginResponse.PeerInfo.Clone(); peerWindows = peer.Platform != "MacOS" && peer.Platform != "Linux"; }
                    try
                    {
                        // The password is saved before the trust choice and wiped even if a save
                        // throws; such a throw leaves Receive.
                        if (password != null) await configuration.SavePassword(password).ConfigureAwait(false);
                        if (trust.HasValue) await configuration.SaveTrustedDevice(trust.Value).ConfigureAwait(false);
                    }
                    finally { Clear(ref password); }
                    // A failure to save peer information is only logged and does not end the
                    // session.
                    try { configuration.SavePeerInformation?.Invoke(peer.Clone()); }
                    catch (Exception error) { WpfClientLog.Error("Authenticated peer information could not be saved.", error); }
                    stageJournal.Complete();
                    stageJournal.Begin("first-video-packet");
                    Emit("cancel-msgbox", new { });
                    Emit("connected", new { id = 0 });
                    Emit("peer-info", new { username = peer.Username, hostname = peer.Hostname, platform = peer.Platform, version = peer.Version, sasEnabled = peer.SasEnabled, currentDisplay = peer.CurrentDisplay, resolutions = Resolutions(peer.Resolutions) });
                    Emit("displays", new { num = peer.Displays.Count, displays = peer.Displays.Select((d, index) => new { index, x = d.X, y = d.Y, width = d.Width, height = d.Height, name = d.Name, online = d.Online, cursorEmbedded = d.CursorEmbedded, scale = d.Scale, originalWidth = d.OriginalResolution?.Width ?? 0, originalHeight = d.OriginalResolution?.Height ?? 0 }).ToArray() });
                    // CurrentDisplay is checked against the display list before indexing, so an
                    // out-of-range index just skips the display event.
                    if (peer.CurrentDisplay >= 0 && peer.CurrentDisplay < peer.Displays.Count)
                    {
                        var display = peer.Displays[peer.CurrentDisplay];
                        Emit("display", new { x = display.X, y = display.Y, width = display.Width, height = display.Height, cursorEmbedded = display.CursorEmbedded, scale = display.Scale });
                    }
                    Emit("platform-additions", new { data = peer.PlatformAdditions });
                    Emit("recording-ready", new { auto_start = false, permission = session.IsPermissionEnabled(Hbb.PermissionInfo.Types.Permission.Recording) });
                    // The successful login response is also forwarded to ReceiveOther after the UI
                    // events.
                    await configuration.ReceiveOther(message, lifetime.Token).ConfigureAwait(false);
                }
                return;
            }
            if (message.VideoFrame != null)
            {
                if (!firstVideoJournaled)
                {
                    firstVideoJournaled = true;
                    stageJournal.Complete();
                    stageJournal.Mark("first-video-packet-received");
                }
                // When the Video handler returns true, a refresh of that frame's display is
                // requested; separately, every frame is acknowledged if the profile requires it.
                if (await configuration.Video(message.VideoFrame, session.IsPermissionEnabled(Hbb.PermissionInfo.Types.Permission.Recording), lifetime.Token).ConfigureAwait(false))
                    await session.SendAsync(new Hbb.Message { Misc = new Hbb.Misc { RefreshVideoDisplay = message.VideoFrame.Display } }, lifetime.Token).ConfigureAwait(false);
                if (configuration.Profile.VideoAckRequired)
                    await session.SendAsync(new Hbb.Message { Misc = new Hbb.Misc { VideoReceived = true } }, lifetime.Token).ConfigureAwait(false);
                return;
            }
            if (message.CursorData != null)
            {
                var data = message.CursorData;
                // Width and height must be 1 to 2048 and the color bytes non-empty and at most
                // 16908288; otherwise InvalidDataException leaves Receive.
                if (data.Width <= 0 || data.Width > 2048 ||
                    data.Height <= 0 || data.Height > 2048 ||
                    data.Colors.Length == 0 ||
                    data.Colors.Length > 16908288)
                    throw new InvalidDataException("Invalid cursor bounds.");
                // The id is sent as an invariant string and the colors as base64 of the raw bytes.
                Emit("cursor-data", new { id = data.Id.ToString(CultureInfo.InvariantCulture), hotx = data.Hotx, hoty = data.Hoty, width = data.Width, height = data.Height, rgbaZstd = Convert.ToBase64String(data.Colors.ToByteArray()) });
                return;
            }
            if (message.UnionCase == Hbb.Message.UnionOneofCase.CursorId)
            {
                Emit("cursor-id", new { id = message.CursorId.ToString(CultureInfo.InvariantCulture) });
                return;
            }
            if (message.CursorPosition != null) { Emit("cursor-position", new { x = message.CursorPosition.X, y = message.CursorPosition.Y }); return; }
            // Permission changes are emitted and then still forwarded to ReceiveOther, while chat
            // and display switches return early. BlockInput becomes block_input; other permissions
            // use their lowercased enum name.
            if (message.Misc?.PermissionInfo != null)
            {
                var permission = message.Misc.PermissionInfo;
                var name = permission.Permission == Hbb.PermissionInfo.Types.Permission.BlockInput ? "block_input" : permission.Permission.ToString().ToLowerInvariant();
                Emit("permission", new { name, value = permission.Enabled });
            }
            else
            {
                if (message.Misc?.ChatMessage != null) { Emit("message", new { text = message.Misc.ChatMessage.Text }); return; }
                if (message.Misc?.SwitchDisplay != null)
                {
                    var display = message.Misc.SwitchDisplay;
                    Emit("switch-display", new { display = display.Display, x = display.X, y = display.Y, width = display.Width, height = display.Height, cursorEmbedded = display.CursorEmbedded, resolutions = Resolutions(display.Resolutions), originalWidth = display.OriginalResolution?.Width ?? 0, originalHeight = display.OriginalResolution?.Height ?? 0 });
                    return;
                }
            }
            await configuration.ReceiveOther(message, lifetime.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// A missing resolution list becomes an empty array.
        /// </summary>
        private static object[] Resolutions(Hbb.SupportedResolutions value)
        {
            if (value == null)
                return Array.Empty<object>();
            return value.Resolutions
                .Select(resolution => (object)new
                {
                    width = resolution.Width,
                    height = resolution.Height
                })
                .ToArray();
        }
        /// <summary>
        /// close-success, msgbox and permission events are mirrored to the file UI when a sink is
        /// attached.
        /// </summary>
        private void Emit(string name, object value)
        {
            onEvent(name, new JavaScriptSerializer { MaxJsonLength = 24 << 20 }.Serialize(value));
            if (name == "close-success" || name == "msgbox" || name == "permission")
                FileEmit(name, value);
        }
        /// <summary>
        /// Zeroes the array before dropping it; passing the field by reference resets the field
        /// itself to null.
        /// </summary>
        private static void Clear(ref byte[] bytes) { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); bytes = null; }
        private static bool IsExpectedShutdownFailure(Exception error)
        {
            return error is OperationCanceledException || error is ObjectDisposedException || error is IOException;
        }
        /// <summary>
        /// Idempotent, but an external request is recorded even on a repeat call. Disposing the
        /// session ends the message pump in Run. If Start never ran, this call does the cleanup
        /// itself and completes Completion, because no shutdown block will run.
        /// </summary>
        private void Stop(bool external = false)
        {
            lock (gate)
            {
                if (external) externalStopRequested = true;
                if (stopped) return; stopped = true;
                lifetime.Cancel(); desktopFiles?.Dispose(); desktopFiles = null; session?.Dispose();
                if (!started) { Clear(ref configuration.SavedPassword); Clear(ref configuration.DeviceIdentity); configuration.Password = null; signal.Dispose(); lifetime.Dispose(); completion.TrySetResult(true); }
            }
        }
        /// <summary>
        /// The returned task completes only after the shutdown in Run has finished; Dispose
        /// requests the same stop without waiting.
        /// </summary>
        internal Task StopAsync() { Stop(true); return completion.Task; }
        public void Dispose() { Stop(true); }
        /// <summary>
        /// Run does the work, Bytes is its declared size for the queue limits, and Retired is
        /// called once when the command leaves the queue, whether it ran or not.
        /// </summary>
        private sealed class Command
        {
            internal Func<ClientSession, CancellationToken, Task> Run;
            internal int Bytes;
            internal Action Retired;
        }
    }
}
