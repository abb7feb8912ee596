/*
 * Keeps this client registered with a hub in a background loop: it connects, waits for
 * confirmation, and advertises the peer as online. It then runs a 10-second heartbeat beside a
 * receive loop that passes each incoming request to the supplied callback. When the connection
 * ends, it disposes it and retries with exponential backoff. Start must be called exactly once;
 * StopAsync or Dispose cancels the shared lifetime token and disposes the live registration so a
 * pending receive wakes up. The gate lock guards the completion task and the current registration,
 * while connected is a 0/1 flag read without the lock.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Concurrent;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedHubOwner : IDisposable
    {
        private readonly ManagedRuntimeProfile profile;
        private readonly Func<HubIncomingRequest, CancellationToken, Task> receive;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// Stays null until Start, so Completion reports an already finished task before the owner
        /// has been started.
        /// </summary>
        private Task completion;
        /// <summary>
        /// Holds only a confirmed registration, so StopAsync can dispose it to break the receive
        /// loop.
        /// </summary>
        private HubRegistration registration;
        private int connected;

        internal ManagedHubOwner(ManagedRuntimeProfile profile, Func<HubIncomingRequest, CancellationToken, Task> receive)
        {
            this.profile = profile ?? throw new ArgumentNullException(nameof(profile));
            this.receive = receive ?? throw new ArgumentNullException(nameof(receive));
        }

        internal Task Completion { get { lock (gate) return completion ?? Task.CompletedTask; } }
        internal bool IsConnected => Volatile.Read(ref connected) != 0;

        internal void Start()
        {
            lock (gate)
            {
                // Because completion is never cleared, a stopped owner cannot be started again.
                if (completion != null) throw new InvalidOperationException("Managed hub owner already started.");
                completion = RunAsync(lifetime.Token);
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            // attempt drives the backoff and is reset by each confirmed registration;
            // identityAttempts is never reset, so at most three first-run ID replacements happen
            // over the owner's life.
            int attempt = 0, identityAttempts = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                HubRegistration candidate = null;
                bool replaceIdentity = false;
                Stopwatch connectAge = Stopwatch.StartNew();
                try
                {
                    PeerConnectOptions route =
                        ManagedOutgoingRoute.Create(profile, profile.LocalId, false);
                    route.StageTrace = line => WpfClientLog.Info("WPF connection-stage " + line);
                    RegisterPk request = profile.CreateRegistration();
                    WpfClientLog.Info("Managed hub registration sending. id=" + request.Id
                        + " softwareVersion=" + request.SoftwareVersion);
                    candidate = await HubRegistration.ConnectAsync(route, request, token)
                        .ConfigureAwait(false);
                    // An unconfirmed registration becomes an IOException, which the retryable
                    // filter below treats as an ordinary failed attempt.
                    if (!candidate.Confirmed)
                        throw new IOException("Hub registration was not confirmed.");
                    candidate.ConfigUpdate = ApplyHubDisplayName;
                    candidate.ReconfirmationTrace = state =>
                        WpfClientLog.Info("Managed hub re-confirmation incoming request " + state + ".");
                    candidate.RegistrationReplyTrace = line =>
                        WpfClientLog.Info("WPF " + line);
                    // Published only after confirmation and cleared in the finally block, so
                    // StopAsync never disposes a half-built connection that it could otherwise
                    // miss.
                    lock (gate) registration = candidate;
                    Volatile.Write(ref connected, 1);
                    attempt = 0;
                    if (WpfClientLog.CaptureStartupTiming)
                        WpfClientLog.Info("Managed hub registration confirmed. result="
                            + candidate.RegistrationResult + " connect_ms=" + connectAge.ElapsedMilliseconds
                            + " process_age_ms=" + WpfClientLog.ProcessAgeMilliseconds()
                            + " softwareVersion=" + request.SoftwareVersion);
                    if (profile.IsFirstRunIdentity)
                    {
                        try
                        {
                            // A failure to clear the marker is only logged, so the confirmed
                            // connection stays up.
                            await profile.ConfirmFirstRunIdentityAsync().ConfigureAwait(false);
                        }
                        catch (Exception markerError)
                        {
                            WpfClientLog.Error("First-run identity marker was not cleared.", markerError);
                        }
                    }
                    // The first heartbeat goes out at once; HeartbeatAsync then waits 10 seconds
                    // before each following one.
                    await candidate.SendPeerHeartbeatAsync(token).ConfigureAwait(false);
                    WpfClientLog.Info("WPF hub peer online advertised.");
                    // The linked source lets the heartbeat stop either on owner stop or when this
                    // receive loop ends for any other reason.
                    using (CancellationTokenSource heartbeatScope =
                        CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        Task heartbeat = HeartbeatAsync(candidate, heartbeatScope.Token);
                        Exception receiveError = null;
                        try
                        {
                            while (true)
                            {
                                // A null request means the hub closed the registration; turning it
                                // into an IOException sends it down the retry path.
                                HubIncomingRequest incoming = await candidate.ReceiveIncomingAsync(token)
                                    .ConfigureAwait(false)
                                    ?? throw new IOException("Hub registration closed.");
                                // Not awaited, so a slow handler cannot hold up receiving;
                                // DispatchIncomingAsync logs its own failures.
                                _ = DispatchIncomingAsync(incoming, token);
                            }
                        }
                        catch (Exception detail) { receiveError = detail; }
                        // The heartbeat is stopped and awaited before the error is rethrown and
                        // the finally block disposes the candidate. ExceptionDispatchInfo keeps
                        // the receive error's original stack.
                        heartbeatScope.Cancel();
                        try { await heartbeat.ConfigureAwait(false); } catch { }
                        if (receiveError != null) ExceptionDispatchInfo.Capture(receiveError).Throw();
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception detail) when (token.IsCancellationRequested && IsRetryableRegistrationFailure(detail))
                {
                    // While stopping, disposal makes the pending receive fail with IOException or
                    // ObjectDisposedException; that is treated as a normal exit, not a failure.
                    WpfClientLog.Info("Managed hub registration closed by stop. " + detail.GetType().Name);
                    break;
                }
                catch (InvalidDataException detail)
                {
                    // InvalidDataException is not in the retryable set but is still retried here
                    // after logging.
                    WpfClientLog.Error("Managed hub registration protocol error; reconnecting with the pinned hub key.", detail);
                }
                catch (UnauthorizedAccessException)
                {
                    // Ends the loop, so Completion faults with this exception. Any other exception
                    // not matched below does the same.
                    throw;
                }
                catch (HubRegistrationRejectedException rejection)
                    when (rejection.Result == RegisterPkResponse.Types.Result.IdExists
                        && identityAttempts < 3
                        && profile.IsFirstRunIdentity)
                {
                    // Applies only to first-run identities and only while fewer than three
                    // replacements have been made.
                    WpfClientLog.Info("First-run ID is already registered on the hub; generating another.");
                    replaceIdentity = true;
                }
                catch (Exception detail) when (IsRetryableRegistrationFailure(detail))
                {
                    WpfClientLog.Error("Managed hub registration attempt failed.", detail);
                }
                finally
                {
                    // The reference check clears registration only if it still holds this
                    // attempt's candidate.
                    lock (gate) { if (ReferenceEquals(registration, candidate)) registration = null; }
                    Volatile.Write(ref connected, 0);
                    candidate?.Dispose();
                }

                if (replaceIdentity)
                {
                    identityAttempts++;
                    try
                    {
                        string id = await profile.ReplaceFirstRunIdAsync().ConfigureAwait(false);
                        WpfClientLog.Info("First-run ID replaced. attempt=" + identityAttempts
                            + " id=" + id);
                        // A successful replacement retries at once without backoff; a failed one
                        // falls through to the delay.
                        continue;
                    }
                    catch (Exception detail)
                    {
                        WpfClientLog.Error("First-run ID replacement failed.", detail);
                    }
                }
                attempt++;
                // Delay is 250 ms times 2^min(attempt, 6): attempt 1 waits 500 ms, attempt 5 waits
                // 8000 ms, and from attempt 6 on it stays at 16000 ms. Cancellation here ends
                // RunAsync with a canceled task.
                await Task.Delay(Math.Min(30_000, 250 * (1 << Math.Min(attempt, 6))), token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Catches every failure of the callback so the unobserved fire-and-forget task never
        /// faults; cancellation on stop is swallowed without logging.
        /// </summary>
        private async Task DispatchIncomingAsync(HubIncomingRequest request, CancellationToken token)
        {
            try { await receive(request, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception detail) { WpfClientLog.Error("Managed incoming accept failed.", detail); }
        }

        private void ApplyHubDisplayName(ConfigUpdate update)
        {
            // Installed as the registration's ConfigUpdate handler; both sides are normalized so
            // an equal name causes no settings write.
            if (update == null) return;
            string displayName = RelayDisplayName.Normalize(update.HubDisplayName);
            try
            {
                if (string.Equals(RelayDisplayName.Normalize(profile.GetOption(DalraVio.Settings.SettingsSchema.Connection, "hub-display-name")), displayName, StringComparison.Ordinal)) return;
                // Blocks on the asynchronous save, so the calling registration code waits until
                // the option is stored.
                profile.SetOptionAsync(DalraVio.Settings.SettingsSchema.Connection, "hub-display-name", displayName).GetAwaiter().GetResult();
                WpfClientLog.Info("Hub display name updated. name=" + displayName);
            }
            catch (Exception detail)
            {
                // If saving fails, the name is still kept through RememberConnectionOption; a
                // failure there is only logged.
                try { profile.RememberConnectionOption("hub-display-name", displayName); }
                catch (Exception fallback) { WpfClientLog.Info("Hub display name memory update failed: " + fallback.GetType().Name + ": " + fallback.Message); }
                WpfClientLog.Info("Failed to apply hub display name: " + detail.GetType().Name + ": " + detail.Message);
            }
        }

        private static async Task HeartbeatAsync(
            HubRegistration registration, CancellationToken token)
        {
            try
            {
                // Exits when the linked token is cancelled by stop or by the end of the receive
                // loop.
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                    await registration.SendPeerHeartbeatAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException)
            {
                // Abort the connection so the pending receive wakes up and reconnect begins.
                try { registration.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Also decides whether a failure seen after stop was requested counts as a normal
        /// shutdown.
        /// </summary>
        internal static bool IsRetryableRegistrationFailure(Exception error)
            => error is IOException || error is SocketException || error is TimeoutException
                || error is ObjectDisposedException || error is OperationCanceledException;

        internal async Task StopAsync()
        {
            // Cancel first, then dispose the registration under the lock so the blocked receive
            // wakes up, then wait for RunAsync to finish.
            lifetime.Cancel();
            lock (gate) { registration?.Dispose(); }
            try { await Completion.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            // The loop is awaited before lifetime is disposed, so RunAsync never uses a disposed
            // token source.
            StopAsync().GetAwaiter().GetResult();
            lifetime.Dispose();
        }
    }
}
