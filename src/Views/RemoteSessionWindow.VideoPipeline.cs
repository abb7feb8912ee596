/*
 * Presents remote video in a WriteableBitmap from two possible sources and recovers when frames
 * stop arriving. The first source is an external decoder engine that sends a notification for each
 * frame. The second is a fallback stream that the bridge copies on each poll. Decoder
 * notifications come in through OnExternalFrameReady, and an interlocked flag lets only one render
 * wait on the dispatcher at a time. That render and every failure handler compare the engine and
 * window session generations, so callbacks from a retired session are dropped. Engine failures go
 * through a single pending dispatch to StopExternalVideoEngine, which switches to the fallback and
 * asks for fresh video. The frame poll timer renders fallback frames or deferred external frames,
 * then runs the stall ladder: refresh, decoder reset, reconnect or the signal-loss overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Shuts down the external engine. It closes any recording, clears the bridge fields, stops
        /// or releases a managed desktop session, tells the bridge about a non-managed one and
        /// disposes the video bridge. It also resets the frame watermarks, so the next engine
        /// starts from generation and sequence zero. When activateRustFallback is true the engine
        /// mode becomes "rust-fallback", or "csharp-unavailable" with an error dialog for a managed
        /// session. retainFileManager makes a managed session release only its viewer instead of
        /// stopping the desktop.
        /// </summary>
        private void StopExternalVideoEngine(
            string reason,
            bool activateRustFallback,
            bool retainFileManager = false)
        {
            // Captured before the controller is closed, so the toast appears only when a recording
            // was actually running and a fallback is being activated.
            var wasRecording = _isRecording;
            if (_recordingController != null)
            {
                _recordingController.Close();
                _recordingController = null;
            }

            _isRecording = false;
            UpdateRecordingButton();
            if (wasRecording && activateRustFallback)
                ShowToolbarActionFailure("Запись сессии", "Запись остановлена при переключении видеодвижка. Просмотр продолжается.");

            // Without a session the id is 0, and the non-managed bridge notification below is then
            // skipped.
            var sessionId = _session?.Id ?? 0;
            // The bridge is held in a local before the fields are cleared. Once
            // _externalVideoEngineEnabled is false, OnExternalFrameReady and the failure handlers
            // return early, while this method can still unregister and dispose the old bridge.
            var bridge = _videoBridge;
            _externalVideoEngineEnabled = false;
            _videoBridge = null;
            _externalFrameRetryNeeded = false;

            // Releases the one-slot dispatch permit. A render queued before teardown returns on
            // its own because the engine is disabled, and the flag must not stay at 1, or every
            // later notification would be dropped.
            Interlocked.Exchange(ref _externalFrameRenderPending, 0);
            var managedSession = DalraVioSessionBridge.IsManagedDesktop(sessionId);
            // The retirement task is stored in _managedRetirement and is not awaited here. Managed
            // sessions skip the non-managed decoder notification below.
            if (managedSession)
                _managedRetirement = retainFileManager
                    ? DalraVioSessionBridge.ReleaseManagedDesktopViewerAsync(sessionId)
                    : _bridge.StopManagedDesktopAsync(sessionId);
            if (!managedSession && sessionId != 0 && bridge != null)
            {
                // healthy is the inverse of activateRustFallback, so a stop that switches to the
                // fallback is reported to the bridge as unhealthy.
                _bridge.SetExternalVideoEngineState(
                    sessionId,
                    enabled: false,
                    healthy: !activateRustFallback);
                _bridge.UnregisterExternalVideoDecoder(sessionId);
            }

            // Disposed only after the decoder has been unregistered from the bridge.
            bridge?.Dispose();
            _lastExternalFrameGeneration = 0;
            _lastExternalFrameSequence = 0;
            // A display of -1 makes the next external present count as a display change in
            // TryRenderFrame, which passes zero minimums and clears the codec badge.
            _lastExternalFrameDisplay = -1;

            if (activateRustFallback)
            {
                // Clears the codec so the protocol badge stops showing the codec of the stopped
                // engine.
                _activeCodec = string.Empty;
                SetVideoEngineMode(
                    managedSession ? "csharp-unavailable" : "rust-fallback",
                    reason);
                if (managedSession)
                {
                    ShowDialog(
                        "error",
                        "Видеосеанс остановлен",
                        reason,
                        retry: false);
                }
            }
        }

        /// <summary>
        /// Runs for each decoder notification and schedules at most one UI render for any burst of
        /// them. A notification that belongs to another generation, or that arrives after the
        /// engine was disabled, is ignored. Only the generation is read here; the render itself
        /// picks the newest frame for the current display.
        /// </summary>
        private void OnExternalFrameReady(
            int sessionGeneration,
            int display,
            uint codec,
            ulong sequenceHint)
        {
            // Both checks are needed: the engine generation must match the window's current
            // session event generation, not just be non-stale on its own.
            if (!_externalVideoEngineEnabled
                || sessionGeneration != _externalVideoSessionGeneration
                || sessionGeneration != _sessionEventGeneration)
            {
                return;
            }

            // Intentional one-slot replacement: while the UI is loading a stream or
            // drawing, intermediate bridge notifications are only wake-up hints. The
            // render resolves the newest decoder slot after retaining the dispatch
            // permit, so late Native callbacks cannot become stale UI jobs.
            if (Interlocked.Exchange(ref _externalFrameRenderPending, 1) != 0)
                return;
            // When the stall guard asks to skip, the permit is released and
            // _externalFrameRetryNeeded is set. FramePollTimer_Tick then presents with force once
            // ShouldSkipPresent turns false.
            if (PresentStallGuard.ShouldSkipPresent())
            {
                _externalFrameRetryNeeded = true;
                Interlocked.Exchange(ref _externalFrameRenderPending, 0);
                PresentStallGuard.NoteSkipped();
                return;
            }

            try
            {
                // The queue timestamp is stored before dispatching, so the UI render can measure
                // how long the job waited in the dispatcher queue.
                Interlocked.Exchange(
                    ref _externalFrameQueuedAt,
                    Stopwatch.GetTimestamp());
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Render,
                    _externalFrameRenderAction);
            }
            catch (InvalidOperationException)
            {
                // If scheduling throws, the permit is released so that a later notification can
                // try again instead of finding the flag stuck at 1.
                Interlocked.Exchange(ref _externalFrameRenderPending, 0);
            }
        }

        /// <summary>
        /// The UI-thread half of the external present. It records the dispatcher queue wait, asks
        /// the stall guard again whether to present, presents the newest frame without force and
        /// records how long the present took. Any exception is logged and turned into an engine
        /// failure, which leads to the fallback.
        /// </summary>
        private void RenderExternalFrameOnUiThread()
        {
            var queuedAt = Interlocked.Read(ref _externalFrameQueuedAt);
            // The permit is cleared before rendering, so a notification that arrives during this
            // render queues a new dispatch. Frames decoded meanwhile are then not left waiting for
            // the poll timer.
            Interlocked.Exchange(ref _externalFrameRenderPending, 0);
            if (!_externalVideoEngineEnabled
                || _externalVideoSessionGeneration != _sessionEventGeneration
                || _session == null)
            {
                return;
            }

            try
            {
                // A value of 0 means no queue timestamp has been recorded yet, so no wait is
                // measured.
                if (queuedAt != 0)
                {
                    // The wait is in Stopwatch ticks. It goes to diagnostics, to the timing
                    // recorder and to the stall guard, whose ShouldSkipPresent is checked right
                    // after it.
                    var queueTicks = Stopwatch.GetTimestamp() - queuedAt;
                    UiDispatcherDiagnostics.Current?.VideoQueueWait(queuedAt);
                    _externalQueueTiming.Record("ui-dispatch-wait", queueTicks);
                    PresentStallGuard.NoteQueueWait(queueTicks);
                }

                // This second guard check uses the wait just recorded. A skip sets the retry flag
                // for the poll timer instead of presenting.
                if (PresentStallGuard.ShouldSkipPresent())
                {
                    _externalFrameRetryNeeded = true;
                    PresentStallGuard.NoteSkipped();
                    return;
                }

                var presentStarted = Stopwatch.GetTimestamp();
                // force is false, so only a frame beyond the last presented generation and
                // sequence, or a display change, is copied.
                TryRenderFrame(force: false);
                PresentStallGuard.NotePresentDuration(
                    Stopwatch.GetTimestamp() - presentStarted);
            }
            catch (Exception exception)
            {
                WpfClientLog.Error("WPF C#/FFmpeg frame render failed.", exception);
                // The current engine generation is passed, so the failure handler accepts this
                // report only while that engine is still active.
                OnExternalVideoEngineUnhealthy(
                    _externalVideoSessionGeneration,
                    "отрисовка C#/FFmpeg завершилась ошибкой: "
                    + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Turns an engine failure report, from any thread, into one UI-thread shutdown. Generation
        /// checks drop reports from an old session. A blank reason gets a default text, and the
        /// interlocked flag keeps a single disable job queued while reports keep arriving.
        /// </summary>
        private void OnExternalVideoEngineUnhealthy(
            int sessionGeneration,
            string reason)
        {
            if (!_externalVideoEngineEnabled
                || sessionGeneration != _externalVideoSessionGeneration
                || sessionGeneration != _sessionEventGeneration)
            {
                return;
            }

            var failureReason = string.IsNullOrWhiteSpace(reason)
                ? "external video engine reported an unknown failure"
                : reason;
            if (Interlocked.Exchange(ref _externalVideoFailurePending, 1) != 0)
                return;

            try
            {
                // Send is the highest dispatcher priority, so the disable runs ahead of render
                // jobs that are already queued.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Send,
                    new Action(() => DisableExternalVideoEngineAfterFailure(
                        sessionGeneration,
                        failureReason)));
            }
            catch (InvalidOperationException)
            {
                // If scheduling throws, the flag is reset so that a later failure report can still
                // schedule the disable.
                Interlocked.Exchange(ref _externalVideoFailurePending, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread after a failure. The pending flag is cleared first, so a failure
        /// in a newer generation can queue its own disable. The state is then checked again,
        /// because the engine may have been stopped or replaced after the job was posted.
        /// </summary>
        private void DisableExternalVideoEngineAfterFailure(
            int sessionGeneration,
            string reason)
        {
            Interlocked.Exchange(ref _externalVideoFailurePending, 0);
            if (!_externalVideoEngineEnabled
                || sessionGeneration != _externalVideoSessionGeneration
                || sessionGeneration != _sessionEventGeneration)
            {
                return;
            }

            // Stops the engine with the fallback enabled, which sets the "rust-fallback" mode, or
            // "csharp-unavailable" for a managed session.
            StopExternalVideoEngine(reason, activateRustFallback: true);
            _lastRenderedFrameSequence = 0;
            // Zeroing the fallback sequence makes the next TryRenderFrame accept any fallback
            // frame, since rustMinSequence is built from this field.
            _lastRustFrameSequence = 0;
            // Dropping the copy buffer lets the bridge allocate a fresh one for the fallback
            // frames.
            _frameCopyBuffer = null;
            UpdateCodecPreferenceControls();
            // Asks the bridge to refresh the current display, so a fallback frame is produced
            // without waiting for the remote screen to change.
            if (_session != null)
                _bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex);
        }

        /// <summary>
        /// Records the active engine name and reason, logs them and refreshes the protocol badge. A
        /// null or blank engine becomes "rust-fallback", and a null reason becomes empty, which
        /// leaves the reason out of the log line. TryRenderFrame and FramePollTimer_Tick compare
        /// this name with "rust-fallback" and "csharp-ffmpeg" to choose the render path.
        /// </summary>
        private void SetVideoEngineMode(string? engine, string? fallbackReason)
        {
            engine = string.IsNullOrWhiteSpace(engine) ? "rust-fallback" : engine;
            fallbackReason ??= string.Empty;
            _videoEngineName = engine;
            _videoEngineFallbackReason = fallbackReason;

            WpfClientLog.Info(
                "WPF video engine=" + _videoEngineName
                + (string.IsNullOrEmpty(_videoEngineFallbackReason)
                    ? string.Empty
                    : ", reason=" + _videoEngineFallbackReason));

            UpdateProtocolBadge();
        }

        /// <summary>
        /// Starts the timer only when it is not already running, so the call can be repeated
        /// safely.
        /// </summary>
        private void StartFramePolling()
        {
            if (!_framePollTimer.IsEnabled)
                _framePollTimer.Start();
        }

        /// <summary>
        /// Arms a one-shot timer that reconnects over relay if the first connection does not arrive
        /// in time.
        /// </summary>
        private void StartInitialRelayFallbackTimerIfNeeded(bool sessionForceRelay)
        {
            // The timer is stopped first, so a call that returns early disarms any earlier
            // countdown, and a call that arms it restarts the countdown from zero.
            _initialRelayFallbackTimer.Stop();

            // The timer is not armed without a session or video surface, when relay is already
            // forced by the field, the session or a manual route, when a connection or connection
            // type is already known, when the fallback was already requested, or during a host
            // elevation takeover.
            if (_session == null
                || !HasVideoSurface
                || _forceRelay
                || sessionForceRelay
                || IsManualForceRelayRoute()
                || _hasConnected
                || _hasConnectionType
                || _initialRelayFallbackRequested
                || IsHostElevationTakeoverActive())
            {
                return;
            }

            var delayMilliseconds = GetInitialRelayFallbackDelayMilliseconds();
            _initialRelayFallbackTimer.Interval = TimeSpan.FromMilliseconds(delayMilliseconds);
            _initialRelayFallbackTimer.Start();
            WpfClientLog.Info(
                "WPF initial relay fallback timer armed. delayMs="
                + delayMilliseconds.ToString()
                + ", mode=" + _sessionMode
                + ", reason=" + _forceRelayReason);
        }

        /// <summary>
        /// Fires once per arming and requests a single reconnect over relay. If the reconnect is
        /// accepted, the relay hint is remembered for the device, input-block tracking is reset,
        /// and the session and reconnect timestamps restart from now so that stall checks do not
        /// fire at once. Exceptions are logged and not rethrown.
        /// </summary>
        private void InitialRelayFallbackTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first, which makes the timer one-shot whatever happens below.
                _initialRelayFallbackTimer.Stop();

                // The conditions are checked again because the connection may have arrived while
                // the timer was counting down. The session and manual-route relay checks are left
                // out here.
                if (_session == null
                    || !HasVideoSurface
                    || _forceRelay
                    || _hasConnected
                    || _hasConnectionType
                    || _initialRelayFallbackRequested
                    || IsHostElevationTakeoverActive())
                {
                    return;
                }

                // Set before the reconnect call, so this timer does not try again even when the
                // bridge rejects the reconnect.
                _initialRelayFallbackRequested = true;
                // One timestamp is used for every field below, so the start time and the reconnect
                // timers all match.
                var now = DateTime.UtcNow;
                if (!ReconnectViewer(forceRelay: true))
                {
                    WpfClientLog.Info("WPF initial relay fallback reconnect was rejected by native bridge.");
                    return;
                }

                // Remember the fallback so the next Connect on this device opens on relay.
                WpfSessionHost.RememberRecentRelayFallback(_viewModel.RemoteId, _sessionMode);
                // Allow one new automatic control attempt on the recovered session.
                ResetAutoRemoteInputBlockTracking("initial-relay-fallback", suppressRetry: true);
                _sessionStartedUtc = now;
                _lastVideoReconnectRequestUtc = now;
                _lastSignalLossReconnectUtc = now;
                // Opens the in-flight wait window for a signal-loss reconnect, so the recovery
                // ladder does not start another reconnect straight away.
                _signalLossReconnectWaitUntilUtc = now.AddSeconds(SignalLossReconnectInFlightSeconds);
                // With this flag set, the first frame after the reconnect calls
                // RestoreInputAfterReconnectProgress from TryRenderFrame.
                _restoreInputAfterReconnectProgress = true;
                // The route is now relay, so the transport badge is switched to non-direct.
                _lastTransportDirect = false;
                UpdateTransportModeBadge(false);
                // Never show the relay notice on top of the pre-stream password form.
                if (SessionPasswordCard.Visibility != Visibility.Visible)
                    ShowDialog(
                        "connecting",
                        OutgoingConnectWaitTitle,
                        "Прямой путь не ответил, подключение через релей...",
                        retry: false);
                WpfClientLog.Info(
                    "WPF initial relay fallback reconnect requested. delayMs="
                    + GetInitialRelayFallbackDelayMilliseconds().ToString()
                    + ", mode=" + _sessionMode
                    + ", reason=" + _forceRelayReason);
            }
            catch (Exception exception)
            {
                WpfClientLog.Error("WPF initial relay fallback timer failed.", exception);
            }
        }

        /// <summary>
        /// Chooses the shorter or longer delay. The hint delay applies only when the relay reason
        /// is "recent-relay-fallback-hint", compared case-insensitively; any other reason, null
        /// included, uses the normal initial delay.
        /// </summary>
        private int GetInitialRelayFallbackDelayMilliseconds()
        {
            return string.Equals(
                _forceRelayReason,
                "recent-relay-fallback-hint",
                StringComparison.OrdinalIgnoreCase)
                ? RecentRelayFallbackHintDelayMilliseconds
                : InitialRelayFallbackDelayMilliseconds;
        }

        /// <summary>
        /// The UI-thread poll. Each tick checks recording, renders when needed, runs the stall
        /// ladder, publishes quality and retries a forced input unblock. The timer stops itself
        /// once the session is gone, and exceptions are logged so the timer keeps running.
        /// </summary>
        private void FramePollTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                _videoBridge?.CheckRecording();
                if (_session == null)
                {
                    _framePollTimer.Stop();
                    return;
                }

                // External engine frames arrive through notifications; polling renders
                // only the Rust fallback stream or a pending external retry.
                if (!_externalVideoEngineEnabled
                    || string.Equals(_videoEngineName, "rust-fallback", StringComparison.Ordinal))
                {
                    TryRenderFrame(force: false);
                }
                else if (_externalFrameRetryNeeded
                    && !PresentStallGuard.ShouldSkipPresent())
                {
                    // force zeroes the minimum generation and sequence, so a frame that was
                    // skipped because of a busy bitmap or the stall guard is presented now.
                    TryRenderFrame(force: true);
                }

                CheckVideoStall();
                PublishLocalQualityStatus(force: false);
                RetryForcedRemoteInputUnblock(DateTime.UtcNow);
            }
            catch (Exception exception)
            {
                WpfClientLog.Error("WPF frame polling failed.", exception);
            }
        }

        /// <summary>
        /// Keeps the automatic remote-input block in step with local activity. While local input is
        /// active the block is requested again; it is released when input goes idle or when the
        /// hard cap has elapsed. The timer stops itself once input is idle and no block is queued,
        /// active, pending or in place.
        /// </summary>
        private void LocalInputIdleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var now = DateTime.UtcNow;
                var localInputAlive = IsLocalViewerInputActiveAt(now);

                // Touchscreens and keyboard focus can move without a recent mouse event.
                // Recompute the remote cursor and text-entry mode outside MouseMove/GotFocus.
                UpdateRemoteCursorOverlay();
                UpdateRemoteImageCursor();

                if (localInputAlive)
                {
                    // Continuous local activity requests the automatic remote-input
                    // block again, like a click would.
                    if (_autoRemoteInputBlockQueued
                        || (!_autoRemoteInputBlockActive
                            && !_autoRemoteInputBlockPending
                            && !_isRemoteInputBlocked))
                    {
                        _autoRemoteInputBlockQueued = false;
                        EnsureAutoRemoteInputBlocked();
                    }
                }
                else
                {
                    _autoRemoteInputBlockQueued = false;
                }

                // The hard cap forces the release even while local input is still active.
                // Otherwise the block is released only when input is idle and release is allowed.
                if (HasAutoRemoteInputBlockHardCapElapsed(now))
                    ReleaseAutoRemoteInputBlock(force: true);
                else if (!localInputAlive && CanReleaseAutoRemoteInputBlock)
                    ReleaseAutoRemoteInputBlock(force: false);

                // The timer stops only when all five conditions hold, so a block that is still
                // outstanding is still checked on the next tick.
                if (!localInputAlive
                    && !_autoRemoteInputBlockQueued
                    && !_autoRemoteInputBlockActive
                    && !_autoRemoteInputBlockPending
                    && !_isRemoteInputBlocked)
                {
                    _localInputIdleTimer.Stop();
                }
            }
            catch (Exception exception)
            {
                WpfClientLog.Error("WPF local input idle timer failed.", exception);
            }
        }

        /// <summary>
        /// Shows the newest frame. It first tries the external decoder slot for the current
        /// display, then falls back to copying a frame from the bridge. After any successful copy
        /// it updates the frame size and watermarks, resets the stall counters, handles the
        /// signal-loss overlay and input restoration, and dismisses dialogs. It returns early
        /// without touching the UI when nothing new was drawn.
        /// </summary>
        private void TryRenderFrame(bool force)
        {
            if (_session == null)
                return;

            var info = default(DalraVioSessionBridge.FrameInfo);
            var copied = false;
            if (_externalVideoEngineEnabled && _videoBridge != null)
            {
                // Present the newest decoder slot for the current display. An unchanged
                // poll returns before locking the bitmap; a display switch always
                // replaces the shown frame.
                _externalFrameRetryNeeded = false;
                // The display index is read once, so the whole present and the watermark update
                // use the same display.
                var currentDisplay = _viewModel.CurrentDisplayIndex;
                var displayChanged = currentDisplay != _lastExternalFrameDisplay;
                // After a display switch the codec badge is cleared until a frame from the new
                // display reports its codec.
                if (displayChanged && !string.IsNullOrEmpty(_activeCodec))
                {
                    _activeCodec = string.Empty;
                    UpdateProtocolBadge();
                }

                // Example: with force false on the same display, and the last frame at generation
                // 3 and sequence 120, the minimums are 3 and 120. With force true or a new
                // display, both are 0.
                var forceProducerFrame = force || displayChanged;
                var minimumProducerGeneration = forceProducerFrame
                    ? 0UL
                    : _lastExternalFrameGeneration;
                var minimumProducerSequence = forceProducerFrame
                    ? 0UL
                    : _lastExternalFrameSequence;
                var attemptedProducerCopy = false;
                var bitmapBusy = false;
                var presentedCodec = 0U;
                var presentedGeneration = 0UL;
                // -1 means the callback never reached the copy, so no copy timing is recorded
                // below.
                var acquireLockTicks = -1L;
                // The callback returns true only when the bitmap was locked and changed pixels
                // were copied. It returns false when the bitmap is busy or the content is
                // unchanged. These locals carry the outcome back out of the lambda.
                copied = _videoBridge.TryPresentFrame(
                    currentDisplay,
                    minimumProducerGeneration,
                    minimumProducerSequence,
                    frame =>
                    {
                        attemptedProducerCopy = true;
                        var frameWidth = frame.Width;
                        var frameHeight = frame.Height;
                        var frameStride = frame.Stride;
                        var frameSequence = frame.Sequence;
                        var contentChanged = false;
                        var acquireStarted = Stopwatch.GetTimestamp();
                        try
                        {
                            // The bitmap is recreated first if the frame size changed, so the back
                            // buffer always matches the frame's dimensions.
                            EnsureVideoBitmap(frameWidth, frameHeight);
                            if (!_videoBitmap.TryLock(TimeSpan.Zero))
                            {
                                // Do not wait behind WPF input/layout; the next poll
                                // retries this frame.
                                bitmapBusy = true;
                                return false;
                            }

                            try
                            {
                                // Copies into the locked back buffer. The whole frame is marked
                                // dirty only when the bridge reports changed content.
                                contentChanged = _videoBridge.TryCopyFrame(
                                    ref frame,
                                    _videoBitmap.BackBuffer,
                                    _videoBitmap.BackBufferStride);
                                if (contentChanged)
                                    _videoBitmap.AddDirtyRect(new Int32Rect(
                                        0,
                                        0,
                                        (int)frameWidth,
                                        (int)frameHeight));
                            }
                            finally
                            {
                                _videoBitmap.Unlock();
                            }
                        }
                        finally
                        {
                            // Recorded in finally, so the lock-and-copy time is kept even when the
                            // lock fails or the copy throws.
                            acquireLockTicks = Stopwatch.GetTimestamp() - acquireStarted;
                        }

                        if (!contentChanged)
                            return false;

                        // Length is computed in 64 bits before the cast. Example: stride 7680 and
                        // height 1080 give 8,294,400 bytes.
                        info = new DalraVioSessionBridge.FrameInfo
                        {
                            Width = frameWidth,
                            Height = frameHeight,
                            Stride = frameStride,
                            Length = (uint)((ulong)frameStride * frameHeight),
                            Sequence = frameSequence
                        };
                        presentedGeneration = frame.Generation;
                        presentedCodec = frame.Codec;
                        return true;
                    },
                    out var producerFrameChanged);
                if (acquireLockTicks >= 0)
                    _externalCopyTiming.Record("bitmap-trylock-copy-unlock", acquireLockTicks);

                // Time only the busy episode as a whole, from first busy attempt to the
                // next attempted copy.
                if (bitmapBusy)
                {
                    // The start is stamped only on the first busy attempt. The episode ends, and
                    // its length is recorded, when a later attempt reaches the copy.
                    if (_bitmapBusySince == 0)
                        _bitmapBusySince = Stopwatch.GetTimestamp();
                }
                else if (attemptedProducerCopy && _bitmapBusySince != 0)
                {
                    _externalBitmapBusyTiming.Record(
                        "present-bitmap-busy",
                        Stopwatch.GetTimestamp() - _bitmapBusySince);
                    _bitmapBusySince = 0;
                }

                // A retry is kept when the bridge reports producerFrameChanged or the bitmap was
                // busy, so the poll timer presents again with force.
                _externalFrameRetryNeeded = producerFrameChanged || bitmapBusy;

                // The watermarks and display advance only after a copy, so a failed attempt is
                // retried against the same minimums.
                if (copied)
                {
                    _lastExternalFrameGeneration = presentedGeneration;
                    _lastExternalFrameSequence = info.Sequence;
                    _lastExternalFrameDisplay = currentDisplay;
                    SetActiveCodec(DalraVioVideoBridge.CodecName(presentedCodec));
                    // The first copied external frame switches the mode to "csharp-ffmpeg", and
                    // the poll timer then stops rendering on every tick.
                    if (!string.Equals(_videoEngineName, "csharp-ffmpeg", StringComparison.Ordinal))
                        SetVideoEngineMode("csharp-ffmpeg", string.Empty);
                }
                else if (_externalFrameRetryNeeded || attemptedProducerCopy)
                {
                    // Later producer output will be found by the timer/notification
                    // dispatch.
                    return;
                }
            }

            // The fallback copy runs when the external engine is off, or when it copied nothing,
            // attempted no copy and needs no retry.
            if (!copied)
            {
                // Without force, only fallback frames beyond the last fallback sequence are
                // copied.
                var rustMinSequence = force ? 0UL : _lastRustFrameSequence;
                if (!_bridge.TryCopyFrame(_session.Id, _viewModel.CurrentDisplayIndex, rustMinSequence, ref _frameCopyBuffer, out info))
                    return;
                // Bgr32 needs 4 bytes per pixel, so a 1920-pixel-wide frame needs a stride of at
                // least 7680. A shorter stride is rejected before any write.
                if (info.Stride < info.Width * 4)
                    return;

                EnsureVideoBitmap(info.Width, info.Height);
                // WritePixels copies the buffer into the bitmap without any explicit lock.
                _videoBitmap.WritePixels(
                    new Int32Rect(0, 0, (int)info.Width, (int)info.Height),
                    _frameCopyBuffer,
                    (int)info.Stride,
                    0);
                _lastRustFrameSequence = info.Sequence;
                // Switches the mode to "rust-fallback" and logs why when the external engine is
                // enabled but a fallback frame had to be drawn.
                if (_externalVideoEngineEnabled
                    && !string.Equals(_videoEngineName, "rust-fallback", StringComparison.Ordinal))
                {
                    SetVideoEngineMode(
                        "rust-fallback",
                        "dalravio.dll не выдал готовый кадр; отрисован резервный Rust-кадр");
                }
            }

            // Read before _hasRenderedFrame is set below, so the first-frame actions run exactly
            // once.
            var firstVisibleFrame = !_hasRenderedFrame;
            _frameWidth = info.Width;
            _frameHeight = info.Height;
            _lastRenderedFrameSequence = info.Sequence;
            _lastFrameReceivedUtc = DateTime.UtcNow;
            // Resetting these stamps and counters restarts the stall ladder in CheckVideoStall
            // from this frame.
            _lastZeroQualityStatusUtc = DateTime.MinValue;
            _videoRefreshRequestsSinceFrame = 0;
            _videoReconnectAttemptsSinceFrame = 0;
            if (!_hasRenderedFrame)
            {
                // The connection stage journal is completed and released at the first rendered
                // frame.
                _connectionStageJournal?.Complete();
                _connectionStageJournal?.Mark("first-rendered-frame");
                _connectionStageJournal = null;
            }
            _hasRenderedFrame = true;

            // A frame that arrives before reconnect transport progress keeps the
            // reconnect overlay and its input gates.
            var shouldRestoreInputAfterSignalLoss = _signalLossOverlayVisible || _restoreInputAfterSignalLossFrame;
            var shouldHoldSignalLossOverlayForReconnectProgress = IsWaitingForSignalLossReconnectProgress();
            if (shouldRestoreInputAfterSignalLoss && shouldHoldSignalLossOverlayForReconnectProgress)
            {
                WpfClientLog.Info(
                    "WPF signal-loss frame received before reconnect transport progress; keeping reconnect overlay. sequence="
                    + _lastRenderedFrameSequence.ToString());
            }
            else
            {
                // The overlay is hidden, and then input is restored if a signal loss had set it
                // up. On the very first frame, the automatic input block is held back instead.
                HideSignalLossOverlay();
                if (shouldRestoreInputAfterSignalLoss)
                    RestoreInputAfterSignalLossFrame();
                else if (firstVisibleFrame)
                    SuppressAutomaticBlockInput("initial-frame", InitialAutoBlockInputSuppressSeconds);
            }

            PlaceholderPanel.Visibility = Visibility.Collapsed;
            LogRenderedFrame();
            NotePresentedQualityFrame();
            UpdateRemoteCursorOverlay();

            // This runs after any signal-loss restore. That restore clears
            // _restoreInputAfterReconnectProgress, so input is not restored twice for the same
            // frame.
            if (!shouldHoldSignalLossOverlayForReconnectProgress && _restoreInputAfterReconnectProgress)
                RestoreInputAfterReconnectProgress("frame-after-reconnect");

            if (!shouldHoldSignalLossOverlayForReconnectProgress)
            {
                // While the host elevation takeover is waiting for its restarted session, frames
                // from the old session must not dismiss the waiting dialog.
                var waitingForHostElevationFrame = _waitingHostElevationTakeover && !_hostElevationSessionRestarted;

                // Keep the dialog while still waiting for the elevated session or while a
                // local notice must stay visible.
                if (!waitingForHostElevationFrame && !ShouldKeepLocalNotice() && !_clipboardTransferDialog)
                {
                    if (_waitingHostElevationTakeover && _hostElevationSessionRestarted)
                        ClearHostElevationTakeover("elevated-frame");
                    HideDialog();
                }

                // Restore remote image focus without stealing it from a local dialog or
                // active local input.
                if (!IsLocalDialogOpen() && !IsLocalViewerInputActive)
                    FocusRemoteImageIfActive();
            }

            // Only the first frame drains a pending direct-route retry.
            if (firstVisibleFrame)
                TryDrainPendingDirectRetry("first-frame");
        }

        /// <summary>
        /// Reuses the bitmap when the size and the Bgr32 format match. Otherwise it creates a new
        /// 96 DPI bitmap, binds it to RemoteImage and refreshes the toolbar frost map. Any size
        /// change therefore replaces the bitmap and drops its old pixels.
        /// </summary>
        private void EnsureVideoBitmap(uint width, uint height)
        {
            if (_videoBitmap != null
                && _videoBitmap.PixelWidth == (int)width
                && _videoBitmap.PixelHeight == (int)height
                && _videoBitmap.Format == PixelFormats.Bgr32)
            {
                return;
            }

            _videoBitmap = new WriteableBitmap((int)width, (int)height, 96, 96, PixelFormats.Bgr32, null);
            RemoteImage.Source = _videoBitmap;
            SessionToolbarFrost?.RefreshMap();
        }

        /// <summary>
        /// Counts rendered frames and logs at most every 5 seconds. The first call only stamps the
        /// time because the elapsed time is 0. Example: 150 frames over 5.0 seconds gives a
        /// measured rate of 30, and the rate is never below 1 once measured.
        /// </summary>
        private void LogRenderedFrame()
        {
            _renderedFrameCountSinceLog++;

            var now = DateTime.UtcNow;
            var elapsedSeconds = _lastFrameRenderLogUtc == DateTime.MinValue
                ? 0.0
                : (now - _lastFrameRenderLogUtc).TotalSeconds;
            if (_lastFrameRenderLogUtc != DateTime.MinValue && elapsedSeconds < 5.0)
                return;

            var count = _renderedFrameCountSinceLog;
            if (elapsedSeconds > 0.0 && count > 0)
                _lastMeasuredRenderedFps = Math.Max(1, (int)Math.Round(count / elapsedSeconds));
            _lastFrameRenderLogUtc = now;
            WpfClientLog.Info(
                "WPF rendered frames: " + count.ToString()
                + ", last sequence: " + _lastRenderedFrameSequence.ToString());
            _renderedFrameCountSinceLog = 0;
        }

        /// <summary>
        /// Runs on each poll and escalates when frames stop. Connect sessions with the overlay
        /// shown go straight to signal-loss recovery. A live connect session with zero or missing
        /// quality reports gets the overlay. Otherwise a phase picks the stall threshold and
        /// refresh throttle, a refresh is requested (with a decoder reset first under the portable
        /// service), and repeated refreshes lead to a reconnect.
        /// </summary>
        private void CheckVideoStall()
        {
            // Nothing is checked before the first connection unless the overlay is already up.
            if (_session == null || !HasVideoSurface || (!_hasConnected && !_signalLossOverlayVisible))
                return;

            var now = DateTime.UtcNow;
            // Before the first frame, the stall is measured from the session start. A MinValue
            // stamp counts as now, so it reads as zero seconds.
            var lastFrameUtc = _hasRenderedFrame ? _lastFrameReceivedUtc : _sessionStartedUtc;
            if (lastFrameUtc == DateTime.MinValue)
                lastFrameUtc = now;

            var secondsSinceFrame = (now - lastFrameUtc).TotalSeconds;
            var missingRenderedFramesDuringOverlay = _signalLossOverlayVisible
                && string.Equals(_sessionMode, "connect", StringComparison.OrdinalIgnoreCase);

            // With the overlay shown on a connect session, the overlay's own recovery ladder takes
            // over and normal refreshes are skipped. The text is updated again afterwards to show
            // whatever the recovery attempt changed.
            if (missingRenderedFramesDuringOverlay)
            {
                UpdateSignalLossOverlayText(now);
                TryRecoverSignalLoss(now, secondsSinceFrame);
                UpdateSignalLossOverlayText(DateTime.UtcNow);
                return;
            }

            var stallPhase = "initial";
            var refreshThresholdSeconds = InitialVideoStallSeconds;
            var refreshMinimumIntervalSeconds = InitialVideoRefreshThrottleSeconds;
            var secureAttentionRecoveryActive = IsSecureAttentionVideoRecoveryActive(now);
            var uacRecoveryActive = IsUacElevationVideoRecoveryActive(now);
            var secondsSinceStart = _sessionStartedUtc == DateTime.MinValue
                ? double.MaxValue
                : (now - _sessionStartedUtc).TotalSeconds;
            var earlyLiveRecoveryAvailable = _hasRenderedFrame
                && secondsSinceStart <= EarlyLiveVideoRecoveryWindowSeconds
                && !secureAttentionRecoveryActive
                && !uacRecoveryActive
                && !_portableServiceRunning;

            // A live outgoing session that stops receiving frames with zero or missing
            // quality reports goes to the signal-loss overlay and its reconnect ladder
            // instead of only asking for another refresh.
            var liveConnectSession = _hasRenderedFrame
                && !secureAttentionRecoveryActive
                && !uacRecoveryActive
                && string.Equals(_sessionMode, "connect", StringComparison.OrdinalIgnoreCase);
            var zeroQualityStall = HasFreshZeroQualityStatus(now) && secondsSinceFrame >= SignalLossZeroQualityOverlaySeconds;
            var missingQualityStall = !HasFreshQualityStatus(now) && secondsSinceFrame >= SignalLossNoQualityOverlaySeconds;
            // The overlay is shown only when a quality condition holds and the general overlay
            // threshold has also passed.
            if (liveConnectSession && (zeroQualityStall || missingQualityStall) && secondsSinceFrame >= SignalLossOverlaySeconds)
            {
                ShowSignalLossOverlay(now, secondsSinceFrame);
                UpdateSignalLossOverlayText(now);
                TryRecoverSignalLoss(now, secondsSinceFrame);
                UpdateSignalLossOverlayText(DateTime.UtcNow);
                return;
            }

            // Phase order: secure attention, then portable service, then the early live window,
            // then active. A session that has never rendered a frame stays in "initial".
            if (secureAttentionRecoveryActive)
            {
                stallPhase = "secure-attention";
                refreshThresholdSeconds = SecureAttentionVideoStallSeconds;
                refreshMinimumIntervalSeconds = SecureAttentionVideoRefreshThrottleSeconds;
            }
            else if (_hasRenderedFrame && _portableServiceRunning)
            {
                stallPhase = "portable-service";
                refreshThresholdSeconds = PortableServiceVideoStallSeconds;
                refreshMinimumIntervalSeconds = PortableServiceVideoRefreshThrottleSeconds;
            }
            else if (earlyLiveRecoveryAvailable)
            {
                stallPhase = "early-live";
                refreshThresholdSeconds = EarlyLiveVideoStallSeconds;
                refreshMinimumIntervalSeconds = EarlyLiveVideoRefreshThrottleSeconds;
            }
            else if (_hasRenderedFrame)
            {
                stallPhase = "active";
                refreshThresholdSeconds = ActiveVideoStallSeconds;
                refreshMinimumIntervalSeconds = ActiveVideoRefreshThrottleSeconds;
            }

            // While fresh quality reports are non-zero, an established session waits up to the
            // defer time before refreshing.
            if (_hasRenderedFrame
                && !secureAttentionRecoveryActive
                && !uacRecoveryActive
                && !_portableServiceRunning
                && !earlyLiveRecoveryAvailable
                && HasFreshQualityStatus(now)
                && !HasFreshZeroQualityStatus(now)
                && secondsSinceFrame < LiveQualityVideoRefreshDeferSeconds)
            {
                return;
            }

            if (secondsSinceFrame < refreshThresholdSeconds)
                return;

            // The throttle is measured from the last successful refresh request, which sets this
            // stamp below.
            if (_lastVideoRefreshRequestUtc != DateTime.MinValue
                && (now - _lastVideoRefreshRequestUtc).TotalSeconds < refreshMinimumIntervalSeconds)
            {
                return;
            }

            var decoderReset = false;
            // The decoder is reset only under the portable service, outside secure attention, and
            // after its longer stall time.
            if (!secureAttentionRecoveryActive && _portableServiceRunning && secondsSinceFrame >= PortableServiceDecoderResetSeconds)
                decoderReset = _bridge.ResetDecoder(_session.Id, _viewModel.CurrentDisplayIndex);

            var refreshed = _bridge.RefreshVideo(
                _session.Id,
                _viewModel.CurrentDisplayIndex);
            if (!refreshed)
            {
                // A failed refresh escalates to a reconnect only when the overlay is up or a
                // portable-service session had frames. The stall stamps are left unchanged, so the
                // next tick tries again.
                if (_signalLossOverlayVisible || (_portableServiceRunning && _hasRenderedFrame))
                {
                    _portableSignalLossReconnectArmed = true;
                    TryRequestSignalLossReconnect(now, "refresh-failed");
                }
                return;
            }

            _lastVideoRefreshRequestUtc = now;
            _videoRefreshRequestsSinceFrame++;
            WpfClientLog.Info(
                "WPF video stall refresh requested. display=" + _viewModel.CurrentDisplayIndex.ToString()
                + ", phase=" + stallPhase
                + ", last sequence=" + _lastRenderedFrameSequence.ToString()
                + ", seconds since frame=" + ((int)secondsSinceFrame).ToString()
                + ", threshold=" + ((int)refreshThresholdSeconds).ToString()
                + ", requests since frame=" + _videoRefreshRequestsSinceFrame.ToString()
                + ", reset decoder=" + decoderReset.ToString());

            // Outside the portable service, five refresh requests without a frame (the counter is
            // zeroed when a frame renders) trigger a reconnect of the stalled video.
            if (!_portableServiceRunning && _videoRefreshRequestsSinceFrame >= 5)
                TryReconnectStalledVideo(now, lastFrameUtc);
        }

        /// <summary>
        /// When the overlay is already shown, allowFastHardRestart can only turn the fast restart
        /// on, never off. The first showing arms the restore that TryRenderFrame performs on the
        /// next frame and resets automatic input blocking. It adds a short forced unblock if an
        /// automatic gate was outstanding, then shows the overlay over the placeholder and hides
        /// any dialog.
        /// </summary>
        private void ShowSignalLossOverlay(DateTime now, double secondsSinceFrame, bool allowFastHardRestart = false)
        {
            if (_signalLossOverlayVisible)
            {
                if (allowFastHardRestart)
                    _signalLossFastHardRestartAllowed = true;
                return;
            }

            _signalLossOverlayVisible = true;
            _restoreInputAfterSignalLossFrame = true;
            _signalLossFastHardRestartAllowed = allowFastHardRestart;

            var hadOutgoingAutoInputGate = HasRecentAutomaticBlockInputRequest(now)
                || _autoRemoteInputBlockActive
                || _autoRemoteInputBlockRequested
                || _autoRemoteInputBlockPending;

            // Clear the normal automatic lease; if an automatic input gate was
            // outstanding, keep a short forced unblock as a safety net.
            ResetAutoRemoteInputBlockTracking("signal-loss-overlay", suppressRetry: true);
            if (hadOutgoingAutoInputGate)
                BeginForcedRemoteInputUnblock("signal-loss-overlay", ForcedRemoteInputUnblockWindowSeconds);

            SignalLossOverlay.Visibility = Visibility.Visible;
            PlaceholderPanel.Visibility = Visibility.Collapsed;
            _signalLossOverlayShownUtc = now;
            HideDialog();
            UpdateSignalLossOverlayText(now);
            WpfClientLog.Info(
                "WPF signal loss overlay shown. seconds since frame=" + ((int)secondsSinceFrame).ToString()
                + ", sequence=" + _lastRenderedFrameSequence.ToString()
                + ", fastRestart=" + allowFastHardRestart.ToString()
                + ", utc=" + now.ToString("O", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Clears every recovery stamp, attempt counter and flag, so the next signal loss starts
        /// its recovery ladder from the beginning. Nothing happens when the overlay is not shown.
        /// </summary>
        private void HideSignalLossOverlay()
        {
            if (!_signalLossOverlayVisible)
                return;

            _signalLossOverlayVisible = false;
            _portableSignalLossReconnectArmed = false;
            SignalLossOverlay.Visibility = Visibility.Collapsed;
            _lastSignalLossRecoveryUtc = DateTime.MinValue;
            _signalLossOverlayShownUtc = DateTime.MinValue;
            _lastSignalLossReconnectUtc = DateTime.MinValue;
            _signalLossReconnectWaitUntilUtc = DateTime.MinValue;
            _lastSignalLossConnectionProgressUtc = DateTime.MinValue;
            _lastSignalLossHardSessionRestartUtc = DateTime.MinValue;
            _lastRetryableSignalLossMessageUtc = DateTime.MinValue;
            _signalLossRecoveryAttempts = 0;
            _signalLossReconnectAttempts = 0;
            _signalLossHardSessionRestartAttempts = 0;
            _signalLossFastHardRestartAllowed = false;
            WpfClientLog.Info("WPF signal loss overlay hidden after frame recovery.");
        }

        private void RestoreInputAfterSignalLossFrame()
        {
            // Both restore flags are cleared, so the reconnect-progress restore in TryRenderFrame
            // does not run again for the same frame.
            _restoreInputAfterSignalLossFrame = false;
            _restoreInputAfterReconnectProgress = false;
            RestoreViewerControlState("signal-loss-frame-recovery", suppressAutoBlockInput: true, releaseRemoteInput: true);
            QueueDelayedViewerControlRestore("signal-loss-frame-recovery");
            WpfClientLog.Info("WPF signal-loss input state restored after frame recovery.");
        }

        /// <summary>
        /// True while the overlay is up, a reconnect has been requested and no transport progress
        /// has been stamped since. Example: a reconnect at 10:00:05 with the last progress at
        /// 10:00:02 keeps waiting, so frames do not yet hide the overlay.
        /// </summary>
        private bool IsWaitingForSignalLossReconnectProgress()
        {
            return _signalLossOverlayVisible
                && _lastSignalLossReconnectUtc != DateTime.MinValue
                && (_lastSignalLossConnectionProgressUtc == DateTime.MinValue
                    || _lastSignalLossConnectionProgressUtc < _lastSignalLossReconnectUtc);
        }

        /// <summary>
        /// Records transport progress during a signal loss and asks for a refresh. A repeated
        /// report in the same generation before any frame has rendered keeps the original stamps.
        /// Otherwise the reconnect stamp is cleared, which ends
        /// IsWaitingForSignalLossReconnectProgress so the next frame can hide the overlay. The
        /// refresh is requested either way.
        /// </summary>
        private void HandleSignalLossConnectionProgress(string eventName)
        {
            if (!_signalLossOverlayVisible || _session == null)
                return;

            var now = DateTime.UtcNow;
            var duplicateProgressWithoutFrame = _signalLossConnectionProgressGeneration == _sessionEventGeneration
                && !_hasRenderedFrame;
            if (!duplicateProgressWithoutFrame)
            {
                _signalLossConnectionProgressGeneration = _sessionEventGeneration;
                _lastSignalLossConnectionProgressUtc = now;
                _signalLossReconnectWaitUntilUtc = now.AddSeconds(SignalLossReconnectEstablishedHoldSeconds);
                // Transport progress means the current generation is usable for one
                // frame wait window; do not chain reconnects while it remains open.
                _lastSignalLossReconnectUtc = DateTime.MinValue;
            }

            var refreshed = _bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex);
            if (refreshed)
            {
                _lastVideoRefreshRequestUtc = now;
                _videoRefreshRequestsSinceFrame++;
            }

            WpfClientLog.Info(
                "WPF signal-loss reconnect progress received. event=" + (eventName ?? string.Empty)
                + ", holdSeconds=" + SignalLossReconnectEstablishedHoldSeconds.ToString()
                + ", duplicateWithoutFrame=" + duplicateProgressWithoutFrame.ToString()
                + ", refresh=" + refreshed.ToString());
        }

        /// <summary>
        /// Restores the viewer's input once after a reconnect. It requires a session, a rendered
        /// frame, no overlay and the pending flag. Calls within a second of the last restore are
        /// ignored, and a second restore is queued with the arguments 900 and true.
        /// </summary>
        private void RestoreInputAfterReconnectProgress(string reason)
        {
            if (_session == null
                || !_hasRenderedFrame
                || _signalLossOverlayVisible
                || !_restoreInputAfterReconnectProgress)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (_lastReconnectControlRestoreUtc != DateTime.MinValue
                && (now - _lastReconnectControlRestoreUtc).TotalSeconds < 1.0)
            {
                // Ignore duplicate lifecycle events within a second of the last restore.
                return;
            }

            // The flag is cleared and the time stamped before restoring, so lifecycle events
            // arriving during the restore are dropped.
            _restoreInputAfterReconnectProgress = false;
            _lastReconnectControlRestoreUtc = now;

            var suppressAutoBlockInput = true;
            RestoreViewerControlState(reason, suppressAutoBlockInput: suppressAutoBlockInput, releaseRemoteInput: true);

            QueueDelayedViewerControlRestore(
                reason,
                900,
                true,
                suppressAutoBlockInput);
            WpfClientLog.Info(
                "WPF reconnect input state restored after active connection progress. reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Resets local input state after a recovery. Mouse capture is released unless a local
        /// button is still held. Pending moves and throttles are cleared, automatic block tracking
        /// is reset, and when asked the automatic block is held back for 3.0 and remote buttons,
        /// modifiers and any stale block are released. Options, focus and a mouse position probe
        /// are refreshed last.
        /// </summary>
        private void RestoreViewerControlState(string reason, bool suppressAutoBlockInput, bool releaseRemoteInput)
        {
            if (_session == null)
                return;

            if (RemoteImage.IsMouseCaptured && !IsLocalMouseButtonPressed)
                RemoteImage.ReleaseMouseCapture();

            DiscardPendingMouseMove();
            _lastMouseMoveSentTicks = 0;
            _lastDragMoveSentTicks = 0;
            _lastMouseMoveStatsLogUtc = DateTime.MinValue;
            _mouseMovesSentSinceLog = 0;
            _mouseMovesCoalescedSinceLog = 0;
            ResetDragInputStats();
            _lastLocalViewerInputUtc = DateTime.MinValue;
            // Local input is treated as idle before tracking is reset, so the idle timer does not
            // treat the recovered session as active input straight away.
            ResetAutoRemoteInputBlockTracking(reason, suppressAutoBlockInput);
            if (suppressAutoBlockInput)
                SuppressAutomaticBlockInput(reason, 3.0);

            if (releaseRemoteInput)
            {
                ReleaseRemoteButtonsAndModifiersPreservingActiveLocalMouse(reason);
                ReleaseStaleRemoteInputBlock(reason);
            }

            if (IsReconnectControlRestoreReason(reason))
                LogAutoRemoteInputBlockKeptForRecoveredSession(reason);

            RefreshSessionOptionControls();
            FocusRemoteImageIfActive();
            SendViewerMousePositionProbe(reason);
            WpfClientLog.Info("WPF viewer control state restored. reason=" + (reason ?? string.Empty));
        }
    }
}
