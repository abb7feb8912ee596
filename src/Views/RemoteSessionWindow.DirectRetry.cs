/*
 * Moves a relay-based remote session onto a direct peer-to-peer transport once the remote portable
 * service reports that it is running, and keeps the session window's toolbar and menus in step
 * with session state. UpdatePortableServiceRunning reacts to the service starting: it completes a
 * pending elevation, prepares the local firewall, restores viewer control and decides whether
 * video needs recovery. A direct retry passes through shared fields in order:
 * EnsureLocalFirewallForP2P, then CompleteLocalFirewallRepairForP2P, then
 * RequestDirectRetryWhenSessionReady (which may park it until TryDrainPendingDirectRetry), then
 * SchedulePortableServiceDirectRetry, then RunScheduledPortableServiceDirectRetryAsync and finally
 * TryRequestPortableServiceDirectRetry. Every stage re-checks the same gates: session identity,
 * readiness, forced relay, policy, attempt limit and firewall state. The remaining helpers set
 * button visuals from per-session toggle options read through _bridge.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using System.Web.Script.Serialization;
using Google.Protobuf;
using Forms = System.Windows.Forms;
using WinDrawing = System.Drawing;
using WpfCursors = System.Windows.Input.Cursors;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Recomputes the enabled, visible and checked state of the session toolbar buttons and
        /// menu items from the current session, its permission flags and per-session toggle options
        /// held by _bridge, then calls the individual Update helpers for visuals that have their
        /// own logic; UpdatePortableServiceRunning calls it again after the service state changes.
        /// </summary>
        private void RefreshSessionOptionControls()
        {
            // interactive only means a session exists; canControlRemoteDesktop also needs
            // IsInteractiveSession, and most input-related controls need that plus the matching
            // permission flag such as _keyboardPermission.
            bool interactive = _session != null;
            bool canControlRemoteDesktop = interactive && IsInteractiveSession;
            bool canEstablishSystemElevation = CanRequestElevation;
            ElevationButton.Visibility = canControlRemoteDesktop ? Visibility.Visible : Visibility.Collapsed;
            ElevationButton.IsEnabled = canEstablishSystemElevation || _peerSasEnabled;
            RequestElevationMenuItem.Visibility = canEstablishSystemElevation ? Visibility.Visible : Visibility.Collapsed;
            RequestElevationMenuItem.IsEnabled = canEstablishSystemElevation;
            SendClipboardTextMenuItem.IsEnabled = canControlRemoteDesktop && _keyboardPermission;
            // Each toggle item is disabled and unchecked when its condition is false; otherwise
            // its check mark mirrors the session's stored option with the given name.
            SetToggleMenuItem(ViewOnlyMenuItem, "view-only", interactive);
            SetToggleMenuItem(ShowRemoteCursorMenuItem, "show-remote-cursor", interactive);
            SetToggleMenuItem(FollowRemoteCursorMenuItem, "follow-remote-cursor", interactive);
            SetToggleMenuItem(FollowRemoteWindowMenuItem, "follow-remote-window", interactive);
            SetToggleMenuItem(MuteMenuItem, "disable-audio", interactive && _audioPermission);
            SetToggleMenuItem(DisableClipboardMenuItem, "disable-clipboard", interactive && _clipboardPermission);
            SetToggleMenuItem(FileCopyPasteMenuItem, "enable-file-copy-paste", interactive && _filePermission);
            SetToggleMenuItem(LockAfterSessionMenuItem, "lock-after-session-end", interactive && _keyboardPermission);
            SetToggleMenuItem(QualityMonitorMenuItem, "show-quality-monitor", interactive);
            UpdateCodecPreferenceControls();
            LockScreenButton.IsEnabled = canControlRemoteDesktop && _keyboardPermission;
            // The transfer button is always hidden and disabled here; file access is offered
            // through FileManagerButton for controllable sessions.
            TransferFileButton.IsEnabled = false;
            TransferFileButton.Visibility = Visibility.Collapsed;
            FileManagerButton.Visibility = canControlRemoteDesktop ? Visibility.Visible : Visibility.Collapsed;
            SwitchSidesButton.IsEnabled = canControlRemoteDesktop && _keyboardPermission;
            DisplaySettingsButton.IsEnabled = interactive;
            ImageQualityCustomMenuItem.IsEnabled = interactive;
            SetComboItemEnabled(ImageQualityCombo, "custom", interactive);
            KeyboardSettingsButton.IsEnabled = canControlRemoteDesktop && _keyboardPermission;
            // The null-forgiving _session access is reached only when interactive is true, because
            // && short-circuits first; when the cursor is already embedded in the video stream the
            // overlay stays off whatever the option says.
            _showRemoteCursor = interactive && !_remoteCursorEmbedded && _bridge.GetToggleOption(_session!.Id, "show-remote-cursor");
            ShowRemoteCursorMenuItem.Visibility = _remoteCursorEmbedded
                ? Visibility.Collapsed
                : Visibility.Visible;
            AudioToggleButton.IsEnabled = interactive && _audioPermission;
            RemoteCursorToggleButton.IsEnabled = interactive && !_remoteCursorEmbedded;
            RequestVoiceCallMenuItem.IsEnabled = interactive;
            VoiceCallButton.IsEnabled = interactive;
            // Recording counts as on only while the controller reports Active, and the button
            // stays enabled during a recording so it can be stopped even when CanStart is false.
            _isRecording = interactive && _recordingController != null && _recordingController.Active;
            RecordingButton.IsEnabled = interactive && _recordingController != null && (_recordingController.CanStart || _isRecording);
            // Guarded because the field can be null; when present, the button also needs the peer
            // to report screenshot support.
            if (ScreenshotButton != null)
            {
                ScreenshotButton.IsEnabled = interactive && _peerCapabilities.SupportsScreenshot;
            }
            // The RDP item appears only when the mode string is exactly "rdp" (ordinal,
            // case-sensitive comparison).
            NewRdpMenuItem.Visibility = _sessionMode == "rdp" ? Visibility.Visible : Visibility.Collapsed;
            NewRdpMenuItem.IsEnabled = interactive && _sessionMode == "rdp";
            BlockInputMenuItem.IsEnabled = interactive && _blockInputPermission;
            ElevationButton.IsEnabled = canEstablishSystemElevation;
            UpdateBlockInputMenu();
            UpdateRecordingButton();
            UpdateVoiceCallButton();
            UpdateElevationButton();
            UpdateAudioToggleButton();
            UpdateRemoteCursorToggleButton();
            UpdateMarkerButton();
            UpdateQualityStatusVisibility();
            UpdateResolutionChangeButton();
            UpdateRemoteCursorOverlay();
            UpdateMarkerOverlayClip();
            UpdateCommandLineButton();
        }

        /// <summary>
        /// Parses the "running" flag from a portable-service status JSON and reacts to it. While
        /// the flag is true, every report clears the auto-block denial and marks elevation active.
        /// Most other work happens only on the false-to-true edge, so repeated running reports do
        /// not redo it. On that edge the method decides whether a pending elevation completes,
        /// whether a firewall-gated direct retry is armed, whether viewer control is restored and
        /// whether the video pipeline needs UAC recovery.
        /// </summary>
        private void UpdatePortableServiceRunning(string json)
        {
            // Captured before the field is overwritten so the edge checks below can tell a fresh
            // start from a repeated report.
            bool wasRunning = _portableServiceRunning;
            _portableServiceRunning = ExtractJsonBool(json, "running");
            if (_portableServiceRunning)
            {
                _autoRemoteInputBlockDenied = false;
                MarkRemoteElevationActive("portable-service-running");
            }
            // Becomes true when the elevation request is completed here, which skips the
            // dialog-hide and control-restore block further down.
            bool directRetryScheduled = false;
            if (_portableServiceRunning && !wasRunning)
            {
                ClearHostElevationTakeover("portable-service-running");
            }
            // Example: a UAC request is pending and the report flips from false to true, so the
            // request completes as successful and directRetryScheduled becomes true.
            if (_portableServiceRunning && !wasRunning && _elevationRequestPending)
            {
                CompleteElevationRequest("portable-service-running", true);
                directRetryScheduled = true;
            }
            UpdateElevationButton();
            // Runs only when the transport is not already known to be direct. It suppresses
            // automatic input blocking, starts firewall preparation with a direct retry queued
            // behind it, and resumes any retry that was parked until the session became ready.
            if (_portableServiceRunning && !wasRunning && _session != null && !IsKnownDirectTransport())
            {
                SuppressAutomaticBlockInput("portable-service-started", PortableServiceAutoBlockSuppressSeconds);
                LogAutoRemoteInputBlockKeptForRecoveredSession("portable-service-started");
                EnsureLocalFirewallForP2P("portable-service-started", true);
                TryDrainPendingDirectRetry("portable-service-started");
            }
            // Without a completed elevation request, it closes the current dialog and restores
            // viewer control now, then queues a delayed restore as a second pass.
            if (_portableServiceRunning && !wasRunning && _session != null && !directRetryScheduled)
            {
                HideDialog();
                LogAutoRemoteInputBlockKeptForRecoveredSession("portable-service-running");
                SuppressAutomaticBlockInput("portable-service-running", 3);
                RestoreViewerControlState("portable-service-running", suppressAutoBlockInput: true, releaseRemoteInput: true);
                QueueDelayedViewerControlRestore("portable-service-running", 900, true, true);
            }
            // Chooses between leaving the video pipeline alone and starting UAC video recovery. A
            // timestamp that was never set yields double.MaxValue, which makes the route count as
            // not fresh.
            if (_portableServiceRunning && !wasRunning && _session != null && HasVideoSurface)
            {
                var now = DateTime.UtcNow;
                double startupSeconds = _sessionStartedUtc == DateTime.MinValue
                    ? double.MaxValue
                    : (now - _sessionStartedUtc).TotalSeconds;
                double secondsSinceFrame = _lastFrameReceivedUtc == DateTime.MinValue
                    ? double.MaxValue
                    : (now - _lastFrameReceivedUtc).TotalSeconds;
                // Fresh means the session began at most 8 s ago and either nothing has rendered
                // yet or the last frame arrived within 2 s. Example: session 5 s old with a frame
                // 1 s ago is fresh and returns early; a session 20 s old goes on to
                // BeginUacElevationVideoRecovery.
                bool freshInitialRoute = startupSeconds <= 8.0 &&
                    (!_hasRenderedFrame || secondsSinceFrame <= 2.0);
                // The refresh and reconnect counters are reset on both branches below.
                _videoRefreshRequestsSinceFrame = 0;
                _videoReconnectAttemptsSinceFrame = 0;
                _lastVideoRefreshRequestUtc = DateTime.MinValue;
                WpfClientLog.Info("WPF portable-service state changed to running; active video pipeline preserved.");
                if (freshInitialRoute)
                {
                    ResetAutoRemoteInputBlockTracking("initial-portable-service", true);
                    SuppressAutomaticBlockInput("initial-portable-service", 3.0);
                    WpfClientLog.Info("WPF started initial portable-service route without video warmup or refresh reconnect. " +
                        "startupSeconds=" + ((int)startupSeconds).ToString() +
                        ", secondsSinceFrame=" + ((int)secondsSinceFrame).ToString() +
                        ", hasFrame=" + _hasRenderedFrame.ToString());
                    // The early return skips the refresh at the end of the method, so the controls
                    // are refreshed here first.
                    RefreshSessionOptionControls();
                    return;
                }
                BeginUacElevationVideoRecovery(_session.Id);
            }
            RefreshSessionOptionControls();
        }

        /// <summary>
        /// Arms one delayed direct retry. It checks in order: a session exists and the transport is
        /// not already direct, the policy gate allows it, relay is not manually forced, no retry is
        /// already scheduled, the session is ready, and the attempt limit is not reached. If the
        /// session is not ready, the request is handed to RequestDirectRetryWhenSessionReady, which
        /// parks it. On success it sets the scheduled flag and starts the delay task for the
        /// current session id.
        /// </summary>
        private void SchedulePortableServiceDirectRetry(string reason)
        {
            if (_session == null || IsKnownDirectTransport())
            {
                return;
            }
            if (!CanAllowAutomaticPortableServiceDirectRetry(reason, out string skipReason))
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: " + skipReason +
                    ". reason=" + (reason ?? string.Empty));
                return;
            }
            if (IsManualForceRelayRoute())
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: relay route is forced. reason=" +
                    (reason ?? string.Empty) + ", forceRelayReason=" + _forceRelayReason);
                return;
            }
            // Only one delayed retry may be in flight; RunScheduledPortableServiceDirectRetryAsync
            // clears this flag when its delay elapses.
            if (_portableServiceDirectRetryScheduled)
            {
                return;
            }
            if (!CanSchedulePortableServiceDirectRetryNow())
            {
                RequestDirectRetryWhenSessionReady(reason);
                return;
            }
            if (_portableServiceDirectRetryAttempts >= PortableServiceDirectRetryLimit)
            {
                WpfClientLog.Info("WPF portable-service direct retry not scheduled: retry limit reached. reason=" +
                    (reason ?? string.Empty) + ", attempts=" +
                    _portableServiceDirectRetryAttempts.ToString());
                return;
            }
            _portableServiceDirectRetryScheduled = true;
            // Kept across reschedules so the input-defer window in
            // RunScheduledPortableServiceDirectRetryAsync measures the total wait;
            // TryRequestPortableServiceDirectRetry resets it to MinValue once an attempt is made.
            if (_portableServiceDirectRetryFirstScheduledUtc == DateTime.MinValue)
            {
                _portableServiceDirectRetryFirstScheduledUtc = DateTime.UtcNow;
            }
            // Captured so the delayed task can notice that the session was closed or replaced
            // while it waited.
            ulong sessionId = _session.Id;
            WpfClientLog.Info("WPF portable-service direct retry scheduled. reason=" + (reason ?? string.Empty) +
                ", delayMs=" + PortableServiceDirectRetryDelayMilliseconds.ToString() +
                ", hasConnectionType=" + _hasConnectionType.ToString() +
                ", lastTransportDirect=" + _lastTransportDirect.ToString() +
                ", forceRelayReason=" + _forceRelayReason);
            // Not awaited; this method returns while the delay runs.
            _ = RunScheduledPortableServiceDirectRetryAsync(sessionId, reason);
        }

        /// <summary>
        /// True only after a connection type has been reported and it was direct; before any report
        /// this is false, so retries remain possible.
        /// </summary>
        private bool IsKnownDirectTransport()
        {
            return _hasConnectionType && _lastTransportDirect;
        }

        /// <summary>
        /// Starts a background attempt to open this process's ports in the local firewall for P2P.
        /// Only one attempt runs at a time, and attempts are spaced by
        /// LocalFirewallRepairThrottleSeconds. When scheduleDirectRetry is true, the intent is
        /// stored in fields first. CompleteLocalFirewallRepairForP2P can then request the retry
        /// even if this call is absorbed by the in-progress or throttle checks.
        /// </summary>
        private void EnsureLocalFirewallForP2P(string reason, bool scheduleDirectRetry)
        {
            if (_session == null)
            {
                return;
            }
            string sessionReason = reason ?? string.Empty;
            if (scheduleDirectRetry)
            {
                // Stored before the early returns below; a later call overwrites the reason, so
                // only the newest one survives.
                _localFirewallRepairDirectRetryPending = true;
                _localFirewallRepairDirectRetryReason = sessionReason;
            }
            // After a successful preparation no new attempt is started; a requested retry goes
            // straight to readiness handling instead.
            if (_localFirewallRepairSucceeded)
            {
                WpfClientLog.Info("WPF local firewall repair already prepared. reason=" + sessionReason +
                    ", scheduleDirectRetry=" + scheduleDirectRetry.ToString());
                if (scheduleDirectRetry && !IsKnownDirectTransport())
                {
                    RequestDirectRetryWhenSessionReady(sessionReason + ":local-firewall-ready");
                }
                return;
            }
            if (_localFirewallRepairInProgress)
            {
                WpfClientLog.Info("WPF local firewall repair already in progress. reason=" + sessionReason +
                    ", scheduleDirectRetry=" + scheduleDirectRetry.ToString());
                return;
            }
            // Example: if the last request was 10 s ago and the throttle is more than 10 s, this
            // call only logs and returns.
            DateTime now = DateTime.UtcNow;
            if (_lastLocalFirewallRepairRequestUtc != DateTime.MinValue &&
                (now - _lastLocalFirewallRepairRequestUtc).TotalSeconds < LocalFirewallRepairThrottleSeconds)
            {
                WpfClientLog.Info("WPF local firewall repair throttled. reason=" + sessionReason +
                    ", scheduleDirectRetry=" + scheduleDirectRetry.ToString());
                return;
            }
            // The timestamp and in-progress flag are set before the task starts, so overlapping
            // calls stop at the checks above.
            _lastLocalFirewallRepairRequestUtc = now;
            _localFirewallRepairInProgress = true;
            ulong sessionId = _session.Id;
            WpfClientLog.Info("WPF local firewall repair requested for P2P. reason=" + sessionReason +
                ", scheduleDirectRetry=" + scheduleDirectRetry.ToString());
            _ = RunLocalFirewallRepairForP2PAsync(sessionId, sessionReason);
        }

        /// <summary>
        /// Runs the firewall call on a thread-pool thread and turns any exception into an error
        /// message with prepared left false. It then hands the result to the UI thread. Nothing is
        /// delivered once dispatcher shutdown has begun; if shutdown starts between that check and
        /// Invoke, the resulting InvalidOperationException is logged.
        /// </summary>
        private async Task RunLocalFirewallRepairForP2PAsync(ulong sessionId, string reason)
        {
            bool prepared = false;
            string error = string.Empty;
            try
            {
                prepared = await Task.Run(() => WindowsFirewallStatusService.TryEnsureCurrentProcessPortsOpen());
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }
            try
            {
                Dispatcher.Invoke(() => CompleteLocalFirewallRepairForP2P(sessionId, reason, prepared, error));
            }
            catch (InvalidOperationException ex)
            {
                WpfClientLog.Info("WPF local firewall repair completion skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It always clears the in-progress flag and consumes the
        /// pending-retry intent, even when the session has changed. A stored non-blank reason takes
        /// precedence over the passed one. Only for the same session does it prepare a direct
        /// attempt through the bridge. If a retry was pending, preparation succeeded and the
        /// transport is not yet direct, it forwards with a ":local-firewall-ready" suffix.
        /// </summary>
        private void CompleteLocalFirewallRepairForP2P(ulong sessionId, string reason, bool prepared, string error)
        {
            _localFirewallRepairInProgress = false;
            // A failed attempt stores false, so a later EnsureLocalFirewallForP2P call can try
            // again once the throttle window has passed.
            _localFirewallRepairSucceeded = prepared;
            bool directRetryPending = _localFirewallRepairDirectRetryPending;
            string directRetryReason = string.IsNullOrWhiteSpace(_localFirewallRepairDirectRetryReason)
                ? reason
                : _localFirewallRepairDirectRetryReason;
            _localFirewallRepairDirectRetryPending = false;
            _localFirewallRepairDirectRetryReason = string.Empty;
            WpfClientLog.Info("WPF local firewall repair completed for P2P. reason=" + (reason ?? string.Empty) +
                ", prepared=" + prepared.ToString() +
                ", pendingDirectRetry=" + directRetryPending.ToString() +
                ", error=" + (error ?? string.Empty));
            // A result for a closed or replaced session is logged but not applied.
            if (_session == null || _session.Id != sessionId)
            {
                return;
            }
            if (prepared)
            {
                bool directPrepared = _bridge.PrepareDirectRetry(_session.Id);
                WpfClientLog.Info("WPF local firewall repair prepared next P2P attempt. reason=" +
                    (directRetryReason ?? string.Empty) + ", directPrepared=" + directPrepared.ToString());
            }
            if (directRetryPending && prepared && !IsKnownDirectTransport())
            {
                RequestDirectRetryWhenSessionReady(directRetryReason + ":local-firewall-ready");
            }
            else if (directRetryPending && !prepared)
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped after firewall repair. reason=" +
                    (directRetryReason ?? string.Empty) + ":local-firewall-unprepared, keeping active relay session");
            }
        }

        /// <summary>
        /// Ready means connected, a frame rendered, a video surface present, no signal-loss overlay
        /// and no local dialog open, so no reconnect starts while the user faces a dialog or a lost
        /// signal.
        /// </summary>
        private bool CanSchedulePortableServiceDirectRetryNow()
        {
            return _session != null &&
                HasVideoSurface &&
                _hasConnected &&
                _hasRenderedFrame &&
                !_signalLossOverlayVisible &&
                !IsLocalDialogOpen();
        }

        /// <summary>
        /// Either schedules the retry now or parks it in _directRetryPendingUntilSessionReady with
        /// its reason for TryDrainPendingDirectRetry. An elevation reconnect, an active host
        /// takeover, a missing session or a transport that is already direct clears any parked
        /// request instead. This method and SchedulePortableServiceDirectRetry use the same
        /// readiness predicate, so their mutual calls end after one hop.
        /// </summary>
        private void RequestDirectRetryWhenSessionReady(string reason)
        {
            if (_hostElevationSkipDirectRetry || IsHostElevationTakeoverActive())
            {
                _directRetryPendingUntilSessionReady = false;
                _directRetryPendingUntilSessionReadyReason = string.Empty;
                WpfClientLog.Info("WPF portable-service direct retry skipped after elevation reconnect. reason=" +
                    (reason ?? string.Empty));
                return;
            }
            if (_session == null || IsKnownDirectTransport())
            {
                _directRetryPendingUntilSessionReady = false;
                _directRetryPendingUntilSessionReadyReason = string.Empty;
                return;
            }

            if (!CanSchedulePortableServiceDirectRetryNow())
            {
                _directRetryPendingUntilSessionReady = true;
                // Only one parked reason is kept; a newer deferral replaces an older one.
                _directRetryPendingUntilSessionReadyReason = reason ?? string.Empty;
                WpfClientLog.Info("WPF portable-service direct retry deferred until session is ready. reason=" +
                    (reason ?? string.Empty) + ", hasConnected=" + _hasConnected.ToString() +
                    ", hasRenderedFrame=" + _hasRenderedFrame.ToString() +
                    ", dialog=" + (_currentDialogType ?? string.Empty));
                return;
            }
            _directRetryPendingUntilSessionReady = false;
            _directRetryPendingUntilSessionReadyReason = string.Empty;
            SchedulePortableServiceDirectRetry(reason);
        }

        /// <summary>
        /// Resumes a parked retry once the session is ready; in this file it is called when the
        /// portable service starts. The stored reason is preferred and gets ":session-ready"
        /// appended. Example: "x:local-firewall-ready" becomes
        /// "x:local-firewall-ready:session-ready". The flag is cleared before scheduling, so the
        /// parked request is consumed exactly once.
        /// </summary>
        private void TryDrainPendingDirectRetry(string reason)
        {
            if (_hostElevationSkipDirectRetry || IsHostElevationTakeoverActive())
            {
                return;
            }
            if (!_directRetryPendingUntilSessionReady || !CanSchedulePortableServiceDirectRetryNow())
            {
                return;
            }
            string pendingReason = string.IsNullOrWhiteSpace(_directRetryPendingUntilSessionReadyReason)
                ? reason
                : _directRetryPendingUntilSessionReadyReason;
            _directRetryPendingUntilSessionReady = false;
            _directRetryPendingUntilSessionReadyReason = string.Empty;
            WpfClientLog.Info("WPF portable-service direct retry resumed after session became ready. reason=" +
                (reason ?? string.Empty) + ", pendingReason=" + (pendingReason ?? string.Empty));
            SchedulePortableServiceDirectRetry(pendingReason + ":session-ready");
        }

        /// <summary>
        /// Waits the fixed delay, then on the UI thread clears the scheduled flag and checks that
        /// the session is unchanged. Local input within
        /// PortableServiceDirectRetryRequiredIdleSeconds reschedules the retry through the full
        /// gate chain. Rescheduling continues only until the wait since the first scheduling
        /// reaches PortableServiceDirectRetryMaxInputDeferSeconds; past that the retry proceeds
        /// despite input.
        /// </summary>
        private async Task RunScheduledPortableServiceDirectRetryAsync(ulong sessionId, string reason)
        {
            await Task.Delay(PortableServiceDirectRetryDelayMilliseconds);
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                Dispatcher.Invoke(() =>
                {
                    _portableServiceDirectRetryScheduled = false;
                    // The flag is cleared before the session check, so a stale task for a closed
                    // session still frees the scheduling slot.
                    if (_session == null || _session.Id != sessionId)
                    {
                        return;
                    }
                    bool localInputRecent = WasLocalViewerInputRecent(PortableServiceDirectRetryRequiredIdleSeconds);
                    DateTime now = DateTime.UtcNow;
                    // If the first-scheduled time was reset, deferredSeconds is 0, so recent input
                    // always defers in that case.
                    DateTime firstScheduled = _portableServiceDirectRetryFirstScheduledUtc == DateTime.MinValue
                        ? now
                        : _portableServiceDirectRetryFirstScheduledUtc;
                    double deferredSeconds = (now - firstScheduled).TotalSeconds;
                    if (localInputRecent && deferredSeconds < PortableServiceDirectRetryMaxInputDeferSeconds)
                    {
                        _portableServiceDirectRetryScheduled = false;
                        WpfClientLog.Info("WPF portable-service direct retry deferred: viewer input is active. reason=" +
                            (reason ?? string.Empty) +
                            ", idleSecondsRequired=" +
                            PortableServiceDirectRetryRequiredIdleSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                            ", deferredSeconds=" +
                            deferredSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                            ", keeping active relay session stable");
                        SchedulePortableServiceDirectRetry("viewer-input-active");
                        return;
                    }
                    if (localInputRecent)
                    {
                        WpfClientLog.Info("WPF portable-service direct retry proceeds despite active viewer input after max defer window. reason=" +
                            (reason ?? string.Empty) +
                            ", idleSecondsRequired=" +
                            PortableServiceDirectRetryRequiredIdleSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                            ", deferredSeconds=" +
                            deferredSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                            ", maxDeferredSeconds=" +
                            PortableServiceDirectRetryMaxInputDeferSeconds.ToString("0.###", CultureInfo.InvariantCulture));
                    }
                    TryRequestPortableServiceDirectRetry(reason);
                });
            }
            catch (InvalidOperationException ex)
            {
                WpfClientLog.Info("WPF portable-service delayed direct retry skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// True only for a forced relay whose reason is one of the listed values, compared
        /// case-insensitively; a forced relay with any other reason still allows automatic direct
        /// retries.
        /// </summary>
        private bool IsManualForceRelayRoute()
        {
            return _forceRelay &&
                   (string.Equals(_forceRelayReason, "requested", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_forceRelayReason, "remote-id-relay-suffix", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_forceRelayReason, "recent-relay-fallback", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_forceRelayReason, "recent-relay-fallback-hint", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_forceRelayReason, "firewall-inbound-block", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(_forceRelayReason, "licensed-relay-route", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Performs the retry after these gates: session, readiness, forced relay, policy, attempt
        /// limit, throttle since the last attempt and firewall preparation. It then asks the bridge
        /// to prepare a direct attempt and reconnects the viewer. Bookkeeping is updated before the
        /// reconnect, so a rejected reconnect still counts toward PortableServiceDirectRetryLimit
        /// and restarts the throttle. Returns true only when preparation and reconnect were both
        /// accepted.
        /// </summary>
        private bool TryRequestPortableServiceDirectRetry(string reason)
        {
            if (_session == null || IsKnownDirectTransport())
            {
                return false;
            }
            if (!CanSchedulePortableServiceDirectRetryNow())
            {
                RequestDirectRetryWhenSessionReady(reason);
                return false;
            }
            if (IsManualForceRelayRoute())
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: relay route is forced. reason=" +
                    (reason ?? string.Empty) + ", forceRelayReason=" + _forceRelayReason);
                return false;
            }
            if (!CanAllowAutomaticPortableServiceDirectRetry(reason, out string skipReason))
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: " + skipReason +
                    ". reason=" + (reason ?? string.Empty));
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (_portableServiceDirectRetryAttempts >= PortableServiceDirectRetryLimit)
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: retry limit reached. reason=" +
                    (reason ?? string.Empty) + ", attempts=" + _portableServiceDirectRetryAttempts.ToString());
                return false;
            }
            // A recorded previous attempt inside PortableServiceDirectRetryThrottleSeconds rejects
            // silently, without a log line.
            if (_lastPortableServiceDirectRetryUtc != DateTime.MinValue)
            {
                if ((now - _lastPortableServiceDirectRetryUtc).TotalSeconds < PortableServiceDirectRetryThrottleSeconds)
                {
                    return false;
                }
            }

            // Without a successful firewall preparation the relay session stays and nothing is
            // parked; a later successful firewall completion can request the retry again through
            // its pending intent.
            bool firewallPrepared = _localFirewallRepairSucceeded;
            if (!firewallPrepared)
            {
                WpfClientLog.Info("WPF portable-service direct retry skipped: local firewall is not prepared. reason=" +
                    (reason ?? string.Empty) + ", keeping active relay session");
                return false;
            }
            bool prepared = _bridge.PrepareDirectRetry(_session.Id);
            _lastPortableServiceDirectRetryUtc = now;
            _portableServiceDirectRetryFirstScheduledUtc = DateTime.MinValue;
            _portableServiceDirectRetryAttempts++;
            _portableServiceDirectRetryRelayFallbackHandled = false;
            _restoreInputAfterReconnectProgress = true;
            ResetAutoRemoteInputBlockTracking("portable-service-direct-retry", true);
            SuppressAutomaticBlockInput("portable-service-direct-retry", 3);
            RestoreViewerControlState("portable-service-direct-retry-before-reconnect",
                suppressAutoBlockInput: true,
                releaseRemoteInput: true);
            // ReconnectViewer is called only when preparation succeeded, because &&
            // short-circuits.
            bool accepted = prepared && ReconnectViewer(false);
            // A rejected retry restores control immediately and once more later; an accepted one
            // queues two delayed restores, at 1200 and 6000, around the reconnect.
            if (!accepted)
            {
                RestoreViewerControlState("portable-service-direct-retry-not-accepted",
                    suppressAutoBlockInput: true,
                    releaseRemoteInput: true);
                QueueDelayedViewerControlRestore("portable-service-direct-retry-not-accepted", 900, true, true);
            }
            else
            {
                QueueDelayedViewerControlRestore("portable-service-direct-retry-accepted-reconnect", 1200, false, true);
                QueueDelayedViewerControlRestore("portable-service-direct-retry-accepted-reconnect", 6000, false, true);
            }
            WpfClientLog.Info("WPF portable-service requested direct retry. reason=" + (reason ?? string.Empty) +
                ", prepared=" + prepared.ToString() +
                ", firewallPrepared=" + firewallPrepared.ToString() +
                ", accepted=" + accepted.ToString() +
                ", hasConnectionType=" + _hasConnectionType.ToString() +
                ", lastTransportDirect=" + _lastTransportDirect.ToString() +
                ", attempt=" + _portableServiceDirectRetryAttempts.ToString());
            return accepted;
        }

        /// <summary>
        /// Policy gate shared by scheduling and execution. It refuses during elevation reconnect or
        /// takeover, or when the feature constant is off. It refuses once the session is older than
        /// the early window; an unknown start time counts as age 0. It refuses after local viewer
        /// input since session start unless peer SAS is enabled or the portable service is running.
        /// It also refuses while a remote mouse button is held or any auto input-block state is
        /// set. skipReason describes the first failed check and stays empty on success.
        /// </summary>
        private bool CanAllowAutomaticPortableServiceDirectRetry(string reason, out string skipReason)
        {
            skipReason = string.Empty;
            if (_hostElevationSkipDirectRetry || IsHostElevationTakeoverActive())
            {
                skipReason = "elevation reconnect stays on the first Direct result";
                return false;
            }
            if (!PortableServiceAutomaticDirectRetryEnabled)
            {
                skipReason = "automatic reconnect is disabled";
                return false;
            }
            DateTime now = DateTime.UtcNow;
            double sessionAgeSeconds = _sessionStartedUtc == DateTime.MinValue
                ? 0.0
                : (now - _sessionStartedUtc).TotalSeconds;
            if (sessionAgeSeconds > PortableServiceDirectRetryEarlySessionWindowSeconds)
            {
                skipReason = "active relay session is past the early P2P retry window, sessionAgeSeconds=" +
                    sessionAgeSeconds.ToString("0.###", CultureInfo.InvariantCulture) +
                    ", maxSeconds=" +
                    PortableServiceDirectRetryEarlySessionWindowSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                return false;
            }
            // Example: session started at T and the viewer typed at T+2 s, with neither SAS nor
            // the portable service running, so the retry is skipped and the input age is reported.
            if (!_peerSasEnabled &&
                !_portableServiceRunning &&
                _lastLocalViewerInputUtc != DateTime.MinValue &&
                _sessionStartedUtc != DateTime.MinValue &&
                _lastLocalViewerInputUtc >= _sessionStartedUtc)
            {
                double inputAgeSeconds = (now - _lastLocalViewerInputUtc).TotalSeconds;
                skipReason = "viewer input already started; keeping active relay control stable, inputAgeSeconds=" +
                    inputAgeSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                return false;
            }
            if (_remoteMouseButtonsDownMask != 0)
            {
                skipReason = "remote mouse button is down; keeping active relay control stable";
                return false;
            }
            if (_autoRemoteInputBlockActive ||
                _autoRemoteInputBlockRequested ||
                _autoRemoteInputBlockPending)
            {
                skipReason = "remote input block workflow is active; keeping relay control stable";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses a strict less-than; input that was never recorded (MinValue) counts as not recent.
        /// </summary>
        private bool WasLocalViewerInputRecent(double seconds)
        {
            return _lastLocalViewerInputUtc != DateTime.MinValue &&
                   (DateTime.UtcNow - _lastLocalViewerInputUtc).TotalSeconds < seconds;
        }

        /// <summary>
        /// Handles a peer's switch-back request. The "id" field is used only for logging. When the
        /// bridge reports a successful swap the host window is asked to close; otherwise the
        /// session stays open.
        /// </summary>
        private void HandleSwitchBack(string json)
        {
            if (_session == null)
            {
                return;
            }

            var id = ExtractJsonString(json, "id");
            WpfClientLog.Info("WPF session received switch-back request from " + id);
            bool switched = _bridge.SwitchSides(_session.Id);
            if (switched)
            {
                RequestHostClose();
            }
        }

        /// <summary>
        /// Interlocked.Exchange lets only one caller take and dispose the terminal inbox. The
        /// Closed handler is detached before CloseFromSession, so closing the window this way does
        /// not run TerminalWindow_Closed.
        /// </summary>
        private void RetireTerminalWindow()
        {
            Interlocked.Exchange(ref _terminalInbox, null)?.Dispose();
            TerminalWindow? window = _terminalWindow;
            _terminalWindow = null;
            _terminalAutoOpened = false;
            if (window == null)
            {
                return;
            }
            window.Closed -= TerminalWindow_Closed;
            window.CloseFromSession();
        }

        /// <summary>
        /// Null or blank states become "idle", which UpdateVoiceCallButton shows as a hidden
        /// button.
        /// </summary>
        private void UpdateVoiceCallState(string state, string reason)
        {
            _voiceCallState = string.IsNullOrWhiteSpace(state) ? "idle" : state;
            WpfClientLog.Info("WPF session voice-call state: " + _voiceCallState + " " + reason);
            UpdateVoiceCallButton();
        }

        /// <summary>
        /// Maps the state string to glyph, tooltip and colour with exact comparisons: "waiting",
        /// "connected" and "incoming" show the button, and any other value hides it with the
        /// default look.
        /// </summary>
        private void UpdateVoiceCallButton()
        {
            if (VoiceCallButton == null)
            {
                return;
            }
            if (_voiceCallState == "waiting")
            {
                VoiceCallButton.Visibility = Visibility.Visible;
                VoiceCallButton.Content = "◌";
                VoiceCallButton.ToolTip = "Ожидание ответа. Нажмите, чтобы завершить вызов.";
                VoiceCallButton.Foreground = Brushes.DarkOrange;
                return;
            }
            if (_voiceCallState == "connected")
            {
                VoiceCallButton.Visibility = Visibility.Visible;
                VoiceCallButton.Content = "☎";
                VoiceCallButton.ToolTip = "Голосовой вызов активен. Нажмите, чтобы завершить вызов.";
                VoiceCallButton.Foreground = Brushes.ForestGreen;
                return;
            }
            if (_voiceCallState == "incoming")
            {
                VoiceCallButton.Visibility = Visibility.Visible;
                VoiceCallButton.Content = "☎";
                VoiceCallButton.ToolTip = "Входящий голосовой вызов. Нажмите, чтобы завершить.";
                VoiceCallButton.Foreground = Brushes.DarkOrange;
                return;
            }
            VoiceCallButton.Visibility = Visibility.Collapsed;
            VoiceCallButton.Content = "☎";
            VoiceCallButton.ToolTip = "Голосовой вызов";
            VoiceCallButton.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#6B57E0")!;
        }

        /// <summary>
        /// Treats audio as muted when there is no session or the "disable-audio" option is set.
        /// Playback is read through Volatile.Read and enabled only when not muted and audio
        /// permission is granted; a null player is skipped.
        /// </summary>
        private void UpdateAudioToggleButton()
        {
            if (AudioToggleButton == null || AudioMutedSlashPath == null)
            {
                return;
            }
            bool muted = _session == null || _bridge.GetToggleOption(_session.Id, "disable-audio");
            Volatile.Read(ref _audioPlayback)?.SetEnabled(!muted && _audioPermission);
            AudioMutedSlashPath.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
            AudioToggleButton.ToolTip = muted
                ? "Включить звук удалённого компьютера"
                : "Выключить звук удалённого компьютера";
        }

        /// <summary>
        /// The slash overlay shows while the remote-cursor option is off; the background and border
        /// local values are cleared in both branches, so the style decides the button's look.
        /// </summary>
        private void UpdateRemoteCursorToggleButton()
        {
            if (RemoteCursorToggleButton == null)
            {
                return;
            }

            bool visible = _session != null && _bridge.GetToggleOption(_session.Id, "show-remote-cursor");
            if (RemoteCursorMutedSlashPath != null)
            {
                RemoteCursorMutedSlashPath.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            }
            RemoteCursorToggleButton.Background = Brushes.Transparent;
            RemoteCursorToggleButton.BorderBrush = Brushes.Transparent;
            if (visible)
            {
                RemoteCursorToggleButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                RemoteCursorToggleButton.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            }
            else
            {
                RemoteCursorToggleButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                RemoteCursorToggleButton.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            }
            RemoteCursorToggleButton.ToolTip = visible
                ? "Скрыть курсор удалённого компьютера"
                : "Показать курсор удалённого компьютера";
        }

        /// <summary>
        /// Enabled only for interactive sessions; the active mode sets a fixed background brush and
        /// the active icon, while idle clears the local background back to the style.
        /// </summary>
        private void UpdateMarkerButton()
        {
            if (MarkerButton == null)
            {
                return;
            }

            MarkerButton.IsEnabled = _session != null && IsInteractiveSession;
            if (_markerModeEnabled)
            {
                MarkerButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 231, 231));
            }
            else
            {
                MarkerButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            }
            MarkerIdleIcon.Visibility = _markerModeEnabled ? Visibility.Collapsed : Visibility.Visible;
            MarkerActiveIcon.Visibility = _markerModeEnabled ? Visibility.Visible : Visibility.Collapsed;
            MarkerButton.ToolTip = _markerModeEnabled
                ? "Выключить красный маркер"
                : "Красный маркер";
        }

        /// <summary>
        /// An item is checked only when it is also enabled, so a disabled item never shows a check
        /// mark.
        /// </summary>
        private void SetToggleMenuItem(MenuItem item, string optionName, bool enabled)
        {
            item.IsEnabled = enabled;
            item.IsChecked = enabled && _session != null && _bridge.GetToggleOption(_session.Id, optionName);
        }

        /// <summary>
        /// Sets IsEnabled on the first ComboBoxItem whose string Tag matches case-insensitively.
        /// Entries that are not ComboBoxItem or have non-string tags are ignored, and a missing tag
        /// changes nothing.
        /// </summary>
        private static void SetComboItemEnabled(ComboBox comboBox, string tag, bool enabled)
        {
            foreach (object item in comboBox.Items)
            {
                if (item is ComboBoxItem comboItem &&
                    string.Equals(comboItem.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboItem.IsEnabled = enabled;
                    return;
                }
            }
        }
    }
}
