/*
 * Runs the viewer side of a remote session on the UI thread. It starts a session through the
 * bridge, either through the managed desktop factory or through the native start call, and routes
 * each named session event to its UI handler. When the connected event arrives it rebuilds the
 * input routes and picks the next dialog. Each start increments a shared generation counter and
 * captures it in the event callback and in the new per-session owners, so work from an earlier
 * start can be told apart from the current one. A start clears nearly all per-session state, but a
 * restart under the signal-loss overlay carries the recovery counters across. A password offer
 * that the bridge refuses is queued so it can be submitted later.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;
using FormsKeys = System.Windows.Forms.Keys;
using WpfCursors = System.Windows.Input.Cursors;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Dispatches on the exact, case-sensitive event name, and an unrecognised name does
        /// nothing. Handlers touch WPF elements directly, so this must run on the dispatcher
        /// thread. cursorPixels is read only by the cursor-data branch.
        /// </summary>
        private void HandleSessionEventOnUiThread(
            string eventName,
            string payloadJson,
            byte[] cursorPixels = null)
        {
            if (eventName == "connected")
            {
                HandleConnected();
            }
            else if (eventName == "msgbox")
            {
                ShowSessionMsgBox(ParseMsgBox(payloadJson));
            }
            else if (eventName == "cancel-msgbox")
            {
                HandleCancelMsgBox(payloadJson);
                // During a host elevation takeover the dialog is not hidden. A visible password
                // card is swapped for the elevation wait dialog, and any other dialog stays as it
                // is.
                if (IsHostElevationTakeoverActive())
                {
                    if (SessionPasswordCard.Visibility == Visibility.Visible)
                    {
                        ShowHostElevationWaitDialog();
                    }
                }
                else
                {
                    HideDialog();
                }
            }
            else if (eventName == "frame")
            {
                TryRenderFrame(false);
            }
            else if (eventName == "display")
            {
                UpdateDisplayGeometry(payloadJson);
            }
            else if (
                (eventName == "adapt-size") ||
                (eventName == "next-rgba"))
            {
                // Rendering comes first, so the view style is reapplied after the latest frame has
                // been drawn at its possibly new size.
                TryRenderFrame(false);
                ApplyViewStyle();
            }
            else if (eventName == "cursor-id")
            {
                UpdateRemoteCursorId(payloadJson);
            }
            else if (eventName == "cursor-data")
            {
                UpdateRemoteCursorData(payloadJson, cursorPixels);
            }
            else if (eventName == "cursor-position")
            {
                UpdateRemoteCursorPosition(payloadJson);
            }
            else if (eventName == "peer-info")
            {
                // The stage journals advance in event order: connection-type opens
                // "authentication" and peer-info opens "first-rendered-frame", each time closing
                // whatever stage was open. With no journal created, the null-conditional calls
                // record nothing.
                _connectionStageJournal?.Complete();
                _connectionStageJournal?.Begin("first-rendered-frame");
                _elevationStageJournal?.Complete();
                _elevationStageJournal?.Begin("first-rendered-frame");
                UpdatePeerInfo(payloadJson);
            }
            else if (eventName == "displays")
            {
                UpdateDisplays(payloadJson);
            }
            else if (eventName == "switch-display")
            {
                // switch-display and current-display share the same handler, so both only move the
                // current-display selection.
                UpdateCurrentDisplay(payloadJson);
            }
            else if (eventName == "current-display")
            {
                UpdateCurrentDisplay(payloadJson);
            }
            else if (eventName == "connection-type")
            {
                _connectionStageJournal?.Complete();
                _connectionStageJournal?.Begin("authentication");
                _elevationStageJournal?.Complete();
                _elevationStageJournal?.Begin("authentication");
                // Signal-loss progress is recorded before the connection type is updated, and
                // input restoration runs only after the new type is in place.
                HandleSignalLossConnectionProgress("connection-type");
                UpdateConnectionType(payloadJson);
                RestoreInputAfterReconnectProgress("connection-type");
            }
            else if (eventName == "fingerprint")
            {
                UpdateFingerprint(payloadJson);
            }
            else if (eventName == "platform-additions")
            {
                UpdatePlatformAdditions(payloadJson);
            }
            else if (eventName == "windows-sessions")
            {
                UpdateWindowsSessions(payloadJson);
            }
            else if (eventName == "message")
            {
                // The false argument marks the chat line as coming from the remote side. Only the
                // "text" field of the payload is shown.
                AddChatMessage(false, ExtractJsonString(payloadJson, "text"));
            }
            else if (eventName == "quality-status")
            {
                UpdateQualityStatus(payloadJson);
                // A quality-status payload can also carry codec information, so it feeds the codec
                // badge as well.
                UpdateActiveCodecFromPayload(payloadJson);
            }
            else if (
                (eventName == "active-codec") ||
                (eventName == "video-codec"))
            {
                UpdateActiveCodecFromPayload(payloadJson);
            }
            else if (eventName == "portable-service-running")
            {
                UpdatePortableServiceRunning(payloadJson);
            }
            else if (eventName == "privacy-mode")
            {
                RefreshSessionOptionControls();
            }
            else if (eventName == "block-input")
            {
                UpdateBlockInputState(payloadJson);
            }
            else if (eventName == "permission")
            {
                UpdatePermission(payloadJson);
            }
            else if (eventName == "recording-ready")
            {
                // The permission is stored even when no recording controller exists, so a
                // controller created later can read it. Without a controller, only an auto_start
                // request produces a visible failure notice.
                _recordingPermission = ExtractJsonBool(payloadJson, "permission");
                if (_recordingController != null)
                {
                    _recordingController.SetPermission(_recordingPermission);
                    _recordingController.Ready(ExtractJsonBool(payloadJson, "auto_start"));
                }
                else if (ExtractJsonBool(payloadJson, "auto_start"))
                {
                    ShowToolbarActionFailure(
                        "Запись сессии",
                        "Автозапись недоступна: C#/FFmpeg видеодвижок не запущен.");
                }
            }
            else if (eventName == "switch-back")
            {
                HandleSwitchBack(payloadJson);
            }
            else if (eventName == "voice-call-waiting")
            {
                UpdateVoiceCallState("waiting", string.Empty);
            }
            else if (eventName == "voice-call-started")
            {
                UpdateVoiceCallState("connected", string.Empty);
            }
            else if (eventName == "voice-call-closed")
            {
                UpdateVoiceCallState("idle", ExtractJsonString(payloadJson, "reason"));
            }
            else if (eventName == "voice-call-incoming")
            {
                UpdateVoiceCallState("incoming", string.Empty);
            }
            else if (eventName == "close-success")
            {
                // close-success is handled in priority order: an elevation reconnect first, then
                // the signal-loss restart, then the silent ignore while closing, and finally the
                // first-frame check.
                if (TryReconnectHostElevationTakeover())
                {
                    return;
                }

                if (_signalLossOverlayVisible && !_sessionWindowClosed)
                {
                    // Portable service / video engine can close the native platform session
                    // while our signal-loss overlay is active. Reconnect to the same RustDesk ID
                    // instead of viewer-close.
                    _portableSignalLossReconnectArmed = true;

                    WpfClientLog.Info("WPF close-success during signal-loss overlay; restarting bridge session.");

                    RestartBridgeSession(preserveSignalLossOverlay: true);
                    return;
                }
                // This is reached only when the overlay is visible and the window is already
                // closing, so no restart is attempted.
                if (_signalLossOverlayVisible)
                {
                    WpfClientLog.Info(
                        "WPF close-success ignored while signal-loss recovery overlay is active because the session window is closing.");
                    return;
                }

                // A close before any frame was rendered on a video surface counts as a rejection,
                // unless the current dialog shows that authentication is still going on. For
                // example, "session-re-login" or any type containing "error" keeps its dialog,
                // while a null type becomes "" and produces the rejected dialog.
                if (!_hasRenderedFrame && HasVideoSurface)
                {
                    string dialog = _currentDialogType ?? string.Empty;
                    bool authContinues =
                        (dialog.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        string.Equals(
                            dialog,
                            "re-input-password",
                            StringComparison.Ordinal) ||
                        string.Equals(
                            dialog,
                            "session-re-login",
                            StringComparison.Ordinal) ||
                        string.Equals(
                            dialog,
                            "session-login-re-password",
                            StringComparison.Ordinal);
                    if (!authContinues)
                    {
                        ShowDialog(
                            "rejected",
                            "Подключение отклонено",
                            "Не удалось получить изображение удалённого экрана.",
                            false);
                    }
                }
                else
                {
                    // Either a frame has already been shown or there is no video surface, so the
                    // close just clears any dialog.
                    HideDialog();
                }
            }
        }

        /// <summary>
        /// Can be called from any thread. The interlocked flag allows only one pending posted
        /// notice at a time. Failures that arrive while a notice is pending return before logging,
        /// so they are neither logged nor shown.
        /// </summary>
        private void ReportClipboardFailure(int generation, string reason)
        {
            if (Interlocked.Exchange(ref _clipboardErrorPosted, 1) != 0)
            {
                return;
            }
            WpfClientLog.Info(reason);
            // Returning here leaves the flag set to 1, so every later report also stops at the
            // first check.
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // The flag is cleared when the posted callback runs, not when the notice is
                // dismissed, so the next failure can post again right away.
                Interlocked.Exchange(ref _clipboardErrorPosted, 0);
                // The generation captured at report time must still be current. A failure from a
                // session that has since been restarted is dropped without a notice.
                if (!_sessionWindowClosed &&
                    generation == _sessionEventGeneration &&
                    IsLoaded)
                {
                    ShowToolbarActionFailure(
                        "Буфер обмена",
                        "Не удалось применить обновление буфера обмена. Скопируйте данные повторно.");
                }
            }));
        }

        private void LogSessionEvent(string eventName, string payloadJson)
        {
            // Tags the log line with the current generation. The two-argument overload is for
            // callers that captured an older generation.
            LogSessionEvent(_sessionEventGeneration, eventName, payloadJson);
        }

        private void LogSessionEvent(int generation, string eventName, string payloadJson)
        {
            // Clipboard and screenshot packets are never logged, not even by name.
            if (eventName == "clipboard-packet" ||
                eventName == "clipboard-error" ||
                eventName == "screenshot-packet")
            {
                return;
            }

            if (eventName == "frame")
            {
                // A null payload is replaced by an empty string before the field extraction. Each
                // missing field falls back to 0, giving a shape such as "0:0x0".
                string frameJson = payloadJson ?? string.Empty;
                string frameShape =
                    ExtractJsonInt(frameJson, "display", 0) + ":" +
                    ExtractJsonInt(frameJson, "width", 0) + "x" +
                    ExtractJsonInt(frameJson, "height", 0);
                // A frame is logged only when its display:width x height shape changes. For
                // example, a steady stream of "0:1920x1080" frames logs once, and a later
                // "1:1280x720" logs again.
                if (!string.Equals(frameShape, _lastLoggedFrameShape, StringComparison.Ordinal))
                {
                    _lastLoggedFrameShape = frameShape;
                    WpfClientLog.Info(
                        "WPF session event[g" + generation + "]: frame " + frameShape);
                }
                return;
            }

            // These two events arrive at high rates, so they are dropped entirely.
            if (eventName == "cursor-position" ||
                eventName == "next-rgba")
            {
                return;
            }

            if (eventName == "cursor-data")
            {
                // The cursor event is logged by name only, and its payload is left out.
                WpfClientLog.Info(
                    "WPF session event[g" + generation + "]: cursor-data");
                return;
            }

            // A payload that carries a wallpaper preview is logged with a placeholder in place of
            // its bulky contents.
            if (eventName == "platform-additions" &&
                payloadJson != null &&
                payloadJson.IndexOf(
                    "wallpaper_preview_jpeg",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                WpfClientLog.Info(
                    "WPF session event[g" + generation + "]: platform-additions {wallpaper_preview_jpeg}");
                return;
            }

            if (eventName == "quality-status")
            {
                // Quality-status lines are throttled to one every 10 seconds, or one every 2
                // seconds during video recovery. For example, if the last line was written at t=0
                // and no recovery is active, events before t=10 are dropped. The event that passes
                // updates the timestamp and falls through to the full log line.
                DateTime now = DateTime.UtcNow;
                double interval = IsVideoRecoveryActive(now)
                    ? 2.0
                    : 10.0;
                if ((now - _lastQualityStatusLogUtc).TotalSeconds < interval)
                {
                    return;
                }
                _lastQualityStatusLogUtc = now;
            }

            if (eventName == "terminal-response")
            {
                // Terminal responses are logged by name only, without their payload.
                WpfClientLog.Info(
                    "WPF session event[g" + generation + "]: terminal-response");
                return;
            }

            // Every other event is logged with its full payload.
            WpfClientLog.Info(
                "WPF session event[g" + generation + "]: " + eventName + " " + payloadJson);
        }

        private void StartBridgeSession()
        {
            // A plain start does not keep the signal-loss overlay.
            StartBridgeSession(false);
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await, and later steps resume
        /// on the UI thread because of ConfigureAwait(true). After each await the method compares
        /// the captured generation with the shared counter, so a newer start or a closed window
        /// makes this run give up.
        /// </summary>
        private async void StartBridgeSession(bool preserveSignalLossOverlay)
        {
            if (_sessionWindowClosed)
            {
                return;
            }
            // Each previous owner is swapped out for null before it is disposed, so concurrent
            // readers see null and never an owner that has already been disposed.
            _peerCapabilities = PeerCapabilities.Unknown;
            RetireTerminalWindow();
            StopScreenshotWait();
            StopScreenshotNotice();
            Interlocked.Exchange(ref _screenshotOwner, null)?.Dispose();
            Interlocked.Exchange(ref _audioPlayback, null)?.Dispose();
            Interlocked.Exchange(ref _voiceCapture, null)?.Dispose();
            WpfClientLog.Info("Starting WPF session bridge.");
            WpfClientLog.Info("WPF session local package version: " + _localPackageVersion);

            // The overlay is kept only when the caller asks for it and the overlay is actually
            // showing. The recovery counters are copied here because the reset block below zeroes
            // them, and they are put back further down when the overlay is kept.
            bool keepSignalLossOverlay = preserveSignalLossOverlay && _signalLossOverlayVisible;
            DateTime preservedSignalLossOverlayShownUtc = _signalLossOverlayShownUtc;
            int preservedRecoveryAttempts = _signalLossRecoveryAttempts;
            int preservedReconnectAttempts = _signalLossReconnectAttempts;
            int preservedHardRestartAttempts = _signalLossHardSessionRestartAttempts;
            DateTime preservedLastHardRestartUtc = _lastSignalLossHardSessionRestartUtc;
            bool preservedFastHardRestartAllowed = _signalLossFastHardRestartAllowed;

            // Reset per-session video artifact trackers.
            _hasConnected = false;
            _hasRenderedFrame = false;
            // While the overlay is kept, the placeholder stays hidden so that only the overlay
            // covers the video area.
            PlaceholderPanel.Visibility = keepSignalLossOverlay
                ? Visibility.Collapsed
                : Visibility.Visible;
            _lastRenderedFrameSequence = 0;
            _lastRustFrameSequence = 0;
            _activeCodec = string.Empty;
            UpdateProtocolBadge();
            _frameCopyBuffer = null;
            _videoBitmap = null;
            _sessionStartedUtc = DateTime.UtcNow;
            _lastFrameReceivedUtc = DateTime.MinValue;
            _lastVideoRefreshRequestUtc = DateTime.MinValue;
            _lastVideoReconnectRequestUtc = DateTime.MinValue;
            _lastVideoRecoverLimitLogUtc = DateTime.MinValue;
            _lastQualityStatusUtc = DateTime.MinValue;
            _lastZeroQualityStatusUtc = DateTime.MinValue;
            _qualityPresentedFrames = 0;
            _lastLocalQualityDelayMs = 0;
            _lastLocalQualitySampleUtc = DateTime.MinValue;
            _lastQualityStatusText = string.Empty;
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text = string.Empty;
            }
            if (QualityStatusTextBlock != null)
            {
                QualityStatusTextBlock.Text = string.Empty;
            }
            ApplyQualityStatusChrome();
            _lastFrameRenderLogUtc = DateTime.MinValue;
            _lastSignalLossReconnectUtc = DateTime.MinValue;
            _signalLossReconnectWaitUntilUtc = DateTime.MinValue;
            _lastSignalLossConnectionProgressUtc = DateTime.MinValue;
            _signalLossConnectionProgressGeneration = 0;
            _lastSignalLossHardSessionRestartUtc = DateTime.MinValue;
            _lastRetryableSignalLossMessageUtc = DateTime.MinValue;
            _renderedFrameCountSinceLog = 0;
            _lastMeasuredRenderedFps = 0;
            _lastDisplayedFps = 0;
            // The relay fallback timer is stopped here and restarted near the end of the start
            // only if it is needed for this session.
            _initialRelayFallbackTimer.Stop();
            _initialRelayFallbackRequested = false;
            _markerClearTimer.Stop();
            _markerModeEnabled = false;
            _markerDrawing = false;
            _currentMarkerStrokeId = 0;
            _currentMarkerStroke = null;
            if (MarkerOverlay != null)
            {
                MarkerOverlay.Children.Clear();
            }
            _videoRefreshRequestsSinceFrame = 0;
            _videoReconnectAttemptsSinceFrame = 0;
            _signalLossRecoveryAttempts = 0;
            _signalLossReconnectAttempts = 0;
            _signalLossHardSessionRestartAttempts = 0;
            _signalLossFastHardRestartAllowed = false;
            _restoreInputAfterSignalLossFrame = false;
            _restoreInputAfterReconnectProgress = false;
            _disableAutoRemoteInputBlockAfterReconnect = false;
            _ignoreStaleBlockInputOnUntilUtc = DateTime.MinValue;
            _forceRemoteInputUnblockUntilUtc = DateTime.MinValue;
            _lastForceRemoteInputUnblockUtc = DateTime.MinValue;
            _forceRemoteInputUnblockAttempts = 0;
            _lastReconnectControlRestoreUtc = DateTime.MinValue;
            _suppressAutoBlockInputUntilUtc = DateTime.MinValue;
            _lastPortableServiceDirectRetryUtc = DateTime.MinValue;
            _portableServiceDirectRetryFirstScheduledUtc = DateTime.MinValue;
            _portableServiceDirectRetryScheduled = false;
            _portableServiceDirectRetryRelayFallbackHandled = false;
            _localFirewallRepairInProgress = false;
            _localFirewallRepairSucceeded = false;
            _localFirewallRepairDirectRetryPending = false;
            _localFirewallRepairDirectRetryReason = string.Empty;
            _directRetryPendingUntilSessionReady = false;
            _directRetryPendingUntilSessionReadyReason = string.Empty;
            _lastLocalFirewallRepairRequestUtc = DateTime.MinValue;
            _hasConnectionType = false;
            _managedTransportStarted = false;
            RaiseSessionChromeChanged();

            ResetAutoRemoteInputBlockTracking("session-start", false);

            // Lock the callback to this UI session before Rust can emit startup events.
            int sessionGeneration =
                Interlocked.Increment(ref _sessionEventGeneration);
            RetireViewerKeys();
            Volatile.Write(
                ref _screenshotOwner,
                new ScreenshotOwner(sessionGeneration));
            Volatile.Write(
                ref _audioPlayback,
                new AudioPlaybackOwner(sessionGeneration));
            // The voice capture owner is created with the bridge's send and fail delegates now,
            // but it is bound to a session id only after the session exists.
            Volatile.Write(
                ref _voiceCapture,
                new VoiceCaptureOwner(
                    sessionGeneration,
                    _bridge.SendVoiceAudio,
                    _bridge.FailVoiceCapture));
            ResetRemoteCursorResources();
            // The snapshot taken before the reset is restored here. A shown-time of MinValue is
            // replaced with the current time, so overlay timing starts now instead of from an
            // unset value.
            if (keepSignalLossOverlay)
            {
                _signalLossOverlayVisible = true;
                _restoreInputAfterSignalLossFrame = true;
                _restoreInputAfterReconnectProgress = true;
                _signalLossOverlayShownUtc = preservedSignalLossOverlayShownUtc == DateTime.MinValue
                    ? DateTime.UtcNow
                    : preservedSignalLossOverlayShownUtc;
                _signalLossRecoveryAttempts = preservedRecoveryAttempts;
                _signalLossReconnectAttempts = preservedReconnectAttempts;
                _signalLossHardSessionRestartAttempts = preservedHardRestartAttempts;
                _lastSignalLossHardSessionRestartUtc = preservedLastHardRestartUtc;
                _signalLossFastHardRestartAllowed = preservedFastHardRestartAllowed;
                SignalLossOverlay.Visibility = Visibility.Visible;
                UpdateSignalLossOverlayText(DateTime.UtcNow);
            }
            else
            {
                _signalLossOverlayVisible = false;
                // A fresh start also disarms the portable reconnect flag that close-success sets
                // while the overlay is up.
                _portableSignalLossReconnectArmed = false;
                SignalLossOverlay.Visibility = Visibility.Collapsed;
                _signalLossOverlayShownUtc = DateTime.MinValue;
            }
            // The generic connecting dialog is skipped when the overlay is kept or a host
            // elevation takeover is active, because those paths show their own UI further down.
            if (!keepSignalLossOverlay && !IsHostElevationTakeoverActive())
            {
                ShowDialog(
                    "connecting",
                    OutgoingConnectWaitTitle,
                    "Выполняется подключение. Подождите.",
                    false);
            }

            // Stored credentials are assumed when a session password is present. The managed path
            // can also turn this on when the factory's configuration carries reusable credentials.
            bool useStoredCredentials = !string.IsNullOrEmpty(_sessionPassword);
            bool sessionForceRelay = _forceRelay;
            bool factoryForceRelay = sessionForceRelay;
            TimeSpan? factoryPunchTimeout = null;
            // The managed path runs through four journal stages: previous-session retirement,
            // factory configuration, session-owner creation, and transport start. The last stage
            // is left open for the later session events to close.
            if (_managedDesktopFactory != null)
            {
                _connectionStageJournal = ConnectionStageJournal.Create("viewer-open");
                SessionStageTrace journal = _connectionStageJournal;
                ManagedDesktopWindowConfiguration configuration = null;
                try
                {
                    journal.Begin("previous-session-retirement");
                    try
                    {
                        // A failure in retiring the previous session is logged and ignored while
                        // the window is open. Once the window is closed, the exception goes on to
                        // the outer catch blocks.
                        await _managedRetirement.ConfigureAwait(true);
                    }
                    catch (Exception exception) when (!_sessionWindowClosed)
                    {
                        WpfClientLog.Info(
                            "WPF previous managed desktop retirement finished with " +
                            exception.GetType().Name);
                    }
                    // This check runs after each await. Returning here still runs the finally
                    // block, which has nothing to clean yet at this point because configuration is
                    // still null.
                    if (_sessionWindowClosed ||
                        sessionGeneration != _sessionEventGeneration)
                    {
                        return;
                    }
                    journal.Complete();
                    // A pending one-shot relay override takes precedence over the window's setting
                    // and is consumed right away. It therefore affects this start only, and the
                    // native path never uses it.
                    factoryForceRelay = _managedForceRelay ?? _forceRelay;
                    _managedForceRelay = null;
                    sessionForceRelay = factoryForceRelay;
                    factoryPunchTimeout = null;
                    if (IsHostElevationTakeoverActive())
                    {
                        // The punch timeout is set only during a host elevation takeover and is
                        // logged in milliseconds. For example, a value of 5 seconds logs ms=5000.
                        factoryPunchTimeout = TimeSpan.FromSeconds(_hostElevationPunchTimeoutSeconds);
                        WpfClientLog.Info(
                            "WPF host elevation punch timeout. ms=" +
                            ((int)factoryPunchTimeout.Value.TotalMilliseconds));
                    }
                    journal.Begin("factory-configuration");
                    // The factory receives the relay choice, the window lifetime token and the
                    // optional punch timeout. Cancelling that token while the window is closed
                    // ends this start silently through the cancellation catch.
                    configuration = await _managedDesktopFactory(
                        factoryForceRelay,
                        _managedWindowLifetime.Token,
                        factoryPunchTimeout).ConfigureAwait(true);
                    if (_sessionWindowClosed ||
                        sessionGeneration != _sessionEventGeneration)
                    {
                        return;
                    }
                    journal.Complete();
                    // This check must run before the finally block wipes SavedPassword, because
                    // the check reads that buffer.
                    if (HasReusablePeerCredentials(configuration))
                    {
                        useStoredCredentials = true;
                    }
                    journal.Begin("session-owner-create");
                    _session = _bridge.CreateManagedDesktop(
                        configuration,
                        delegate(string name, string payload)
                        {
                            OnSessionEvent(sessionGeneration, name, payload);
                        });
                    // Success now owns the runtime; failure keeps finally as
                    // the single disposer for restart-retirement safety.
                    configuration.RuntimeLifetime = null;
                    journal.Complete();
                    journal.Begin("transport-start-and-connect");
                }
                catch (OperationCanceledException)
                    when (_sessionWindowClosed)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // The failure is recorded in both journals. While waiting for a host elevation
                    // takeover, the busy flag is cleared and the wait dialog is shown in place of
                    // the error dialog.
                    journal.Fail(exception);
                    _elevationStageJournal?.Fail(exception);
                    WpfClientLog.Error(
                        "Managed desktop creation failed.",
                        exception);
                    if (_waitingHostElevationTakeover)
                    {
                        _hostElevationConnectBusy = false;
                        ShowHostElevationWaitDialog();
                        return;
                    }
                    ShowDialog(
                        "error",
                        "Ошибка подключения",
                        "Не удалось открыть управляемый сеанс DalraVio.",
                        false);
                    return;
                }
                finally
                {
                    // This runs on every exit from the try, including the early returns. The
                    // runtime is disposed only if it was not handed to the session owner, and the
                    // saved password bytes and the password string reference are cleared whether
                    // creation succeeded or not.
                    configuration?
                        .RuntimeLifetime?
                        .Dispose();
                    if (configuration?.Transport?.SavedPassword != null)
                    {
                        Array.Clear(
                            configuration.Transport.SavedPassword,
                            0,
                            configuration.Transport.SavedPassword.Length);
                    }
                    if (configuration?.Transport != null)
                    {
                        configuration.Transport.Password = null;
                    }
                }
            }
            else
            {
                // On the native path, the bridge contract version must be at least the required
                // version. Otherwise an error dialog appears and no session is created.
                int contractVersion = _bridge.GetContractVersion();
                WpfClientLog.Info(
                    "WPF session bridge contract version: " + contractVersion);
                if (contractVersion < RequiredSessionContractVersion)
                {
                    WpfClientLog.Info(
                        "WPF session bridge contract is stale; expected at least " +
                        RequiredSessionContractVersion + ".");
                    ShowDialog(
                        "error",
                        "Ошибка подключения",
                        "Версии компонентов DalraVio не совпадают. Обновите все файлы клиента.",
                        false);
                    return;
                }
                // The native start takes the remote id, mode, password, arguments and the window's
                // relay flag directly, with no retirement wait and no factory step.
                _session = _bridge.StartSession(
                    _viewModel.RemoteId,
                    _sessionMode,
                    _sessionPassword,
                    _sessionArgs,
                    _forceRelay,
                    delegate(string eventName, string payloadJson)
                    {
                        OnSessionEvent(sessionGeneration, eventName, payloadJson);
                    });
            }
            // Logs the session id, or "0" when no session was created.
            WpfClientLog.Info(
                "WPF session bridge handle: " +
                (_session == null ? "0" : _session.Id.ToString()));
            if (_session != null)
            {
                // The voice capture owner created earlier now gets the real session id.
                Volatile.Read(ref _voiceCapture)?.Bind(_session.Id);
                // A managed desktop session does not run its transport on its own here, so the
                // transport is started explicitly and the started flag records that.
                if (DalraVioSessionBridge.IsManagedDesktop(_session.Id))
                {
                    _bridge.StartManagedDesktopTransport(_session.Id);
                    _managedTransportStarted = true;
                }
                if (_session == null)
                {
                    return;
                }
                // This only has an effect on the native path, because the defaults method returns
                // early for managed sessions.
                ApplySessionStartupDefaults();

                // Restore the previous view style for this device.
                SetViewStyle(_bridge.GetViewStyle(_session.Id), false);
                SetImageQuality(_bridge.GetImageQuality(_session.Id), false);
                UpdateCodecPreferenceControls();
                if (HasVideoSurface)
                {
                    // A codec preference is restored only when there is a video surface to decode
                    // into.
                    SetCodecPreference(_bridge.GetCodecPreference(_session.Id), false);
                }

                UpdateKeyboardModeControls();
                RefreshSessionOptionControls();

                // Frame polling starts only after all the view settings are in place. The relay
                // fallback timer gets the relay choice that was actually used for this start.
                StartFramePolling();
                StartInitialRelayFallbackTimerIfNeeded(sessionForceRelay);
            }

            if (_session != null &&
                keepSignalLossOverlay &&
                !string.IsNullOrWhiteSpace(_lastDalraVioPassword))
            {
                // A restart under the overlay offers the password that last succeeded, with
                // remember set to false, so the user is not prompted again.
                _bridge.OfferPassword(_session.Id, _lastDalraVioPassword, false);
            }

            // Picks the final UI. A kept overlay hides dialogs and shows the overlay again, a
            // pending elevation takeover suppresses the password UI, a created session goes to
            // authorization, and a missing session shows an error.
            if (keepSignalLossOverlay)
            {
                HideDialog();
                SignalLossOverlay.Visibility = Visibility.Visible;
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                UpdateSignalLossOverlayText(DateTime.UtcNow);
                WpfClientLog.Info(
                    "WPF restarted bridge session while preserving signal-loss overlay.");
            }
            else if (_waitingHostElevationTakeover)
            {
                _elevationReconnectPasswordUiSuppressed = true;
                ShowHostElevationWaitDialog();
            }
            else if (_session != null)
            {
                ShowOutgoingAuthorization(useStoredCredentials);
            }
            else
            {
                ShowDialog(
                    "error",
                    "Ошибка подключения",
                    "Не удалось открыть сеанс DalraVio.",
                    false);
            }
        }

        /// <summary>
        /// When a session password is known, it is offered at once. If the bridge refuses the
        /// offer, the password is queued for a later submission, and either way the logging-in
        /// dialog is shown. Stored credentials show the same dialog without an offer, and with
        /// neither the user is prompted.
        /// </summary>
        private void ShowOutgoingAuthorization(bool useStoredCredentials)
        {
            _elevationReconnectPasswordUiSuppressed = false;
            _queuedSessionPassword = null;
            _outgoingPasswordSubmitted = false;
            if (_session != null && !string.IsNullOrEmpty(_sessionPassword))
            {
                if (_bridge.OfferPassword(_session.Id, _sessionPassword, false))
                {
                    _outgoingPasswordSubmitted = true;
                    _lastDalraVioPassword = _sessionPassword;
                }
                else
                {
                    _queuedSessionPassword = _sessionPassword;
                    _queuedRememberPassword = false;
                }
                ShowDialog(
                    "connecting",
                    OutgoingConnectWaitTitle,
                    "Вход...",
                    false);
            }
            else if (useStoredCredentials)
            {
                ShowDialog(
                    "connecting",
                    OutgoingConnectWaitTitle,
                    "Вход...",
                    false);
            }
            else
            {
                ShowPasswordDialog(
                    "input-password",
                    "Авторизация сеанса",
                    "Введите одноразовый или постоянный пароль:",
                    true);
            }
        }

        /// <summary>
        /// A null configuration or transport yields false. Otherwise the saved buffer is checked
        /// first, and then a non-empty Password alone is enough, so a null SavedPassword with
        /// Password "x" still returns true.
        /// </summary>
        private static bool HasReusablePeerCredentials(
            ManagedDesktopWindowConfiguration configuration)
        {
            if (configuration == null || configuration.Transport == null)
            {
                return false;
            }
            byte[] savedPassword = configuration.Transport.SavedPassword;
            // Stored credentials count only when the saved buffer has exactly 32 bytes, the length
            // of a saved password, and at least one of them is nonzero. An all-zero or wrongly sized
            // buffer falls through to the plain Password check.
            if (savedPassword != null && savedPassword.Length == 32)
            {
                for (int i = 0; i < savedPassword.Length; i++)
                {
                    if (savedPassword[i] != 0)
                    {
                        return true;
                    }
                }
            }
            return !string.IsNullOrEmpty(configuration.Transport.Password);
        }

        private bool TrySubmitQueuedPassword()
        {
            // A local copy keeps the offered password and the one stored as last-used identical
            // even if the field changes during the bridge call.
            string queuedSessionPassword = _queuedSessionPassword;
            if (string.IsNullOrEmpty(queuedSessionPassword) || _session == null)
            {
                return false;
            }
            // When the bridge refuses the offer, the queue is left intact so a later call can try
            // again, and false is returned.
            if (!_bridge.OfferPassword(
                _session.Id,
                queuedSessionPassword,
                _queuedRememberPassword))
            {
                return false;
            }
            _queuedSessionPassword = null;
            _outgoingPasswordSubmitted = true;
            _lastDalraVioPassword = queuedSessionPassword;
            // The connecting dialog is shown again only if a different dialog is up, so a dialog
            // that is already showing is not rebuilt.
            if (!string.Equals(
                    _currentDialogType,
                    "connecting",
                    StringComparison.Ordinal))
            {
                ShowDialog(
                    "connecting",
                    OutgoingConnectWaitTitle,
                    "Вход...",
                    false);
            }
            return true;
        }

        /// <summary>
        /// Only native sessions get these defaults. Audio is disabled and the remote cursor is
        /// shown by making sure both toggle options are on.
        /// </summary>
        private void ApplySessionStartupDefaults()
        {
            if (_managedDesktopFactory != null)
            {
                return;
            }
            if (_session == null)
            {
                return;
            }

            EnsureToggleOption("disable-audio", true);
            EnsureToggleOption("show-remote-cursor", true);
        }

        /// <summary>
        /// Reads the current value and flips it only when it differs from the expected one. The
        /// return value is then the bridge's toggle result. For example, current false with
        /// expected true makes exactly one ToggleOption call, while current true returns true with
        /// no call.
        /// </summary>
        private bool EnsureToggleOption(string optionName, bool expected)
        {
            if (_session == null || string.IsNullOrWhiteSpace(optionName))
            {
                return false;
            }

            bool current = _bridge.GetToggleOption(_session.Id, optionName);
            if (current == expected)
            {
                return true;
            }

            return _bridge.ToggleOption(_session.Id, optionName);
        }

        private void HandleConnected()
        {
            // The connection is established, so any queued or submitted password state no longer
            // applies.
            _queuedSessionPassword = null;
            _outgoingPasswordSubmitted = false;
            if (_session != null)
            {
                // The input epoch comes from the bridge for this session. Existing key and mouse
                // routes are reused only when the session id, the generation and the epoch all
                // match, and any mismatch builds new ones.
                ulong inputEpoch =
                    DalraVioSessionBridge.GetInputEpoch(_session.Id);
                ViewerKeyReceipts keyReceipts =
                    Volatile.Read(ref _viewerKeys);
                if (keyReceipts == null ||
                    !keyReceipts.MatchesRoute(
                        _session.Id,
                        _sessionEventGeneration,
                        inputEpoch))
                {
                    // The old receipts are swapped out for null before being retired, so senders
                    // see either no route or the new one, never a route that has already been
                    // retired.
                    Interlocked.Exchange(
                        ref _viewerKeys,
                        null)?.Retire();
                    ViewerInputRoute keyRoute =
                        new ViewerInputRoute(
                            _session.Id,
                            inputEpoch,
                            DalraVioSessionBridge.SendKeyPacketAtEpoch);
                    Volatile.Write(
                        ref _viewerKeys,
                        new ViewerKeyReceipts(
                            _session.Id,
                            _sessionEventGeneration,
                            inputEpoch,
                            keyRoute.Send));
                }
                ViewerMouseReceipts mouseReceipts =
                    Volatile.Read(ref _viewerMouse);
                if (mouseReceipts == null ||
                    !mouseReceipts.MatchesRoute(
                        _session.Id,
                        _sessionEventGeneration,
                        inputEpoch))
                {
                    Interlocked.Exchange(
                        ref _viewerMouse,
                        null)?.Retire();
                    ViewerInputRoute mouseRoute =
                        new ViewerInputRoute(
                            _session.Id,
                            inputEpoch,
                            DalraVioSessionBridge.SendMousePacketAtEpoch);
                    Volatile.Write(
                        ref _viewerMouse,
                        new ViewerMouseReceipts(
                            _session.Id,
                            _sessionEventGeneration,
                            inputEpoch,
                            mouseRoute.Send));
                }
            }
            // The connect time becomes the new session start and the frame and refresh timestamps
            // are cleared, so the first-frame watchdog counts from now.
            _initialRelayFallbackTimer.Stop();
            _hasConnected = true;
            _sessionStartedUtc = DateTime.UtcNow;
            _lastFrameReceivedUtc = DateTime.MinValue;
            _lastVideoRefreshRequestUtc = DateTime.MinValue;
            _lastSignalLossRecoveryUtc = DateTime.MinValue;
            _lastSignalLossReconnectUtc = DateTime.MinValue;
            _signalLossReconnectWaitUntilUtc = DateTime.MinValue;
            _lastZeroQualityStatusUtc = DateTime.MinValue;
            _videoRefreshRequestsSinceFrame = 0;
            _videoReconnectAttemptsSinceFrame = 0;
            // While the overlay is visible the recovery counters are kept, so an ongoing recovery
            // goes on counting its attempts. Otherwise they are cleared along with the
            // input-restore flags.
            if (!_signalLossOverlayVisible)
            {
                _lastSignalLossConnectionProgressUtc = DateTime.MinValue;
                _lastSignalLossHardSessionRestartUtc = DateTime.MinValue;
                _lastRetryableSignalLossMessageUtc = DateTime.MinValue;
                _signalLossRecoveryAttempts = 0;
                _signalLossReconnectAttempts = 0;
                _signalLossHardSessionRestartAttempts = 0;
                _restoreInputAfterSignalLossFrame = false;
                _restoreInputAfterReconnectProgress = false;
            }

            WpfClientLog.Info("WPF session connected; first-frame watchdog timer reset.");
            EnsureExternalVideoEngine();
            ApplyViewerRoutePlacement();
            // Terminal mode hides the dialog and opens the terminal window. RDP mode reports that
            // the tunnel is running. Every other mode is treated as a desktop session and waits
            // for the first image.
            if (_sessionMode == "terminal")
            {
                HideDialog();
                RefreshSessionOptionControls();
                OpenTerminalWindow();
            }
            else if (_sessionMode == "rdp")
            {
                ShowDialog(
                    "success",
                    "Успешно",
                    "RDP-туннель запущен. Ожидание локального RDP-клиента...",
                    false);
                RefreshSessionOptionControls();
            }
            else
            {
                // During an elevation takeover, or while the reconnect password UI is suppressed,
                // only a visible password card is replaced by the wait dialog, and otherwise the
                // dialog stays. No success dialog is shown while the overlay is up.
                if (IsHostElevationTakeoverActive() || _elevationReconnectPasswordUiSuppressed)
                {
                    if (SessionPasswordCard.Visibility == Visibility.Visible)
                    {
                        ShowHostElevationWaitDialog();
                    }
                }
                else if (!_signalLossOverlayVisible)
                {
                    ShowDialog(
                        "success",
                        "Успешно",
                        "Подключено, ожидание изображения...",
                        false);
                }

                // A direct-connection retry deferred until the session was ready is attempted now,
                // before the option controls are refreshed.
                TryDrainPendingDirectRetry("connected");
                RefreshSessionOptionControls();
            }
        }

    }
}
