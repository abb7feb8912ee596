/*
 * Runs the reconnect loop that follows a host elevation takeover, plus the session window's
 * fullscreen, toolbar, menu and clipboard handlers. A watchdog timer tick and the async
 * ScheduleHostElevationReconnect share a set of flags (_hostElevationReconnectScheduled,
 * _hostElevationReconnectPending, _hostElevationConnectBusy and whether _session exists), so only
 * one delayed reconnect waits at a time and a request that arrives during the wait is replayed
 * afterwards. The first retry check starts a deadline, and once it passes
 * FailHostElevationReconnectTimeout clears all takeover state through ClearHostElevationTakeover
 * and shows an error. The toolbar and menu handlers forward view, quality, codec, keyboard,
 * display and option changes to the bridge. Clipboard pushes try files first and then text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// The tick stops the timer once the window is closed, or once no takeover flag is set and
        /// no wait-uac dialog is showing. It fails the takeover once the deadline has passed.
        /// Otherwise it queues a reconnect only when nothing is scheduled, no connect is busy and
        /// no session exists. That recovers a wait in which an attempt ended without a session and
        /// without queuing another one.
        /// </summary>
        private void HostElevationReconnectWatchdog_Tick(object sender, EventArgs e)
        {
            if (_sessionWindowClosed)
            {
                _hostElevationReconnectWatchdog.Stop();
                return;
            }

            if (!IsHostElevationTakeoverActive() && !IsWaitUacDialogVisible())
            {
                _hostElevationReconnectWatchdog.Stop();
                return;
            }

            // ShouldRetryHostElevationReconnect also starts the deadline clock on its first active
            // call, so the first tick sets the deadline instead of failing.
            if (!ShouldRetryHostElevationReconnect())
            {
                FailHostElevationReconnectTimeout();
                return;
            }

            if (!_hostElevationReconnectScheduled &&
                !_hostElevationConnectBusy &&
                _session == null)
            {
                WpfClientLog.Info("WPF host elevation watchdog queued a stalled reconnect.");
                ScheduleHostElevationReconnect();
            }
        }

        private void FailHostElevationReconnectTimeout()
        {
            // The journal is failed before ClearHostElevationTakeover runs, because that call
            // completes the journal and then drops the field, and a later Fail would find nothing.
            _elevationStageJournal?.Fail(
                new TimeoutException(),
                "timeout");
            _hostElevationReconnectWatchdog.Stop();
            // This applies only if a bridge restart was made for the takeover. With no live
            // session, just the event generation counter is advanced. With a live session, that
            // session is retired instead.
            if (_hostElevationSessionRestarted)
            {
                if (_session == null)
                {
                    Interlocked.Increment(ref _sessionEventGeneration);
                }
                else
                {
                    RetireClosedElevationSession();
                }
            }
            _hostElevationReconnectPending = false;
            // ClearHostElevationTakeover does not touch this flag, so the timeout path resets it
            // here itself.
            _elevationReconnectPasswordUiSuppressed = false;
            ClearHostElevationTakeover("reconnect-timeout");
            WpfClientLog.Info("WPF host elevation takeover reconnect timed out.");
            ShowDialog(
                "error",
                "Ошибка подключения",
                HostElevationReconnectTimeoutMessage,
                false);
        }

        /// <summary>
        /// This is async void, so nothing awaits it. A second call made while one is already
        /// waiting only sets _hostElevationReconnectPending, and the running call's finally block
        /// replays it. The scheduled flag is set before the first await, so watchdog ticks during
        /// the delay fold into that pending flag instead of starting parallel delays.
        /// </summary>
        private async void ScheduleHostElevationReconnect()
        {
            if (_session != null)
            {
                return;
            }

            if (_hostElevationReconnectScheduled)
            {
                _hostElevationReconnectPending = true;
                return;
            }

            _hostElevationReconnectScheduled = true;
            _hostElevationReconnectPending = false;
            // The journal is captured locally so that Complete or Fail after the await reach the
            // journal that began this delay, even if ClearHostElevationTakeover nulls the field
            // meanwhile.
            SessionStageTrace stageJournal = _elevationStageJournal;
            try
            {
                // Worked example: the host is not ready and there have been no attempts, so the
                // not-ready throttle applies and the journal stage is "retry-delay-1". The log's
                // "first" value is true until an attempt has stamped
                // _lastHostElevationReconnectUtc.
                double delaySeconds = HostElevationReconnectDelaySeconds();
                stageJournal?.Begin(
                    "retry-delay-" +
                    (_hostElevationReconnectAttempts + 1).ToString());
                WpfClientLog.Info(
                    "WPF host elevation reconnect delay. " +
                    "ms=" +
                    ((int)(delaySeconds * 1000.0)).ToString() +
                    ", notReady=" + _hostElevationReconnectNotReady.ToString() +
                    ", first=" +
                    (_lastHostElevationReconnectUtc == DateTime.MinValue).ToString() +
                    ", attempt=" +
                    (_hostElevationReconnectAttempts + 1).ToString());
                if (delaySeconds > 0.0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                }
                stageJournal?.Complete();

                // State can change during the await, so everything is checked again here. Only a
                // takeover that is still waiting gets past this point; a visible wait-uac dialog
                // alone keeps the watchdog running but does not.
                if (_sessionWindowClosed || !_waitingHostElevationTakeover)
                {
                    return;
                }

                if (_session != null)
                {
                    return;
                }

                if (!ShouldRetryHostElevationReconnect())
                {
                    FailHostElevationReconnectTimeout();
                    return;
                }

                // This stamp marks that a reconnect has been made.
                // HostElevationReconnectDelaySeconds uses it to choose the retry throttle instead
                // of the first-attempt throttle.
                _lastHostElevationReconnectUtc = DateTime.UtcNow;
                // The punch timeout is chosen before the attempt counter is incremented. A ready
                // host gets the standard timeout. A not-ready host on its first attempt gets the
                // not-ready timeout. Later not-ready attempts get the shorter retry timeout only
                // inside the fast window after close success, and the standard timeout otherwise.
                _hostElevationPunchTimeoutSeconds =
                    !_hostElevationReconnectNotReady
                        ? HostElevationPunchTimeoutSeconds
                        : _hostElevationReconnectAttempts == 0
                            ? HostElevationNotReadyPunchTimeoutSeconds
                            : IsHostElevationFastRetryWindow()
                                ? HostElevationNotReadyRetryPunchTimeoutSeconds
                                : HostElevationPunchTimeoutSeconds;
                _hostElevationReconnectAttempts++;
                stageJournal?.Begin(
                    "reconnect-attempt-" +
                    _hostElevationReconnectAttempts.ToString());
                // _hostElevationSessionRestarted keeps the takeover counted as active.
                // _hostElevationConnectBusy blocks both the watchdog and the replay in finally
                // until it is cleared, which ClearHostElevationTakeover does. Any pending
                // direct-transport retry is dropped so the restart is not redirected.
                _hostElevationSessionRestarted = true;
                _hostElevationConnectBusy = true;
                _hostElevationSkipDirectRetry = true;
                _directRetryPendingUntilSessionReady = false;
                _directRetryPendingUntilSessionReadyReason = string.Empty;
                bool keepRelayForHostElevation =
                    UseRelayForHostElevationReconnect();
                _managedForceRelay = keepRelayForHostElevation;
                WpfClientLog.Info(
                    "WPF delayed host elevation takeover reconnect. keepRelay=" +
                    keepRelayForHostElevation.ToString());
                // RestartBridgeSession disposes any existing session and starts a fresh one. The
                // signal-loss overlay is not preserved.
                RestartBridgeSession(false);
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a pending retry. The replay below still
                // runs only if _hostElevationConnectBusy is false at that point.
                stageJournal?.Fail(ex);
                WpfClientLog.Error(
                    "WPF host elevation takeover reconnect failed.",
                    ex);
                _hostElevationReconnectPending = true;
            }
            finally
            {
                // The scheduled flag is cleared first so that the replayed call is not folded back
                // into the pending flag. The pending flag is reset before the call, so one request
                // causes at most one replay.
                _hostElevationReconnectScheduled = false;
                if (_hostElevationReconnectPending &&
                    !_sessionWindowClosed &&
                    _session == null &&
                    !_hostElevationConnectBusy &&
                    ShouldRetryHostElevationReconnect())
                {
                    _hostElevationReconnectPending = false;
                    ScheduleHostElevationReconnect();
                }
            }
        }

        /// <summary>
        /// This call does nothing when no takeover is active and no deadline is set, so repeated
        /// calls are harmless. Otherwise it ends the journal and resets every takeover field to its
        /// starting value. That includes setting _hostElevationReconnectNotReady back to true, so
        /// the next takeover again starts from the not-ready throttle and timeout.
        /// </summary>
        private void ClearHostElevationTakeover(string reason)
        {
            if (!_waitingHostElevationTakeover &&
                !_hostElevationSessionRestarted &&
                _hostElevationReconnectDeadlineUtc == DateTime.MinValue)
            {
                return;
            }

            WpfClientLog.Info(
                "WPF host elevation takeover wait ended. reason=" + (reason ?? string.Empty));
            _elevationStageJournal?.Complete();
            _elevationStageJournal?.Mark("takeover-ended");
            _elevationStageJournal = null;
            _elevationAcknowledgedInJournal = false;
            _waitingHostElevationTakeover = false;
            _hostElevationSessionRestarted = false;
            _hostElevationReconnectPending = false;
            _hostElevationConnectBusy = false;
            _hostElevationReconnectDeadlineUtc = DateTime.MinValue;
            _hostElevationCloseSuccessUtc = DateTime.MinValue;
            _lastHostElevationReconnectUtc = DateTime.MinValue;
            _hostElevationReconnectAttempts = 0;
            _hostElevationReconnectNotReady = true;
            _hostElevationReconnectWatchdog.Stop();
        }

        private bool IsHostElevationFastRetryWindow()
        {
            // A close-success time of MinValue means none has been recorded, so there is no fast
            // window.
            if (_hostElevationCloseSuccessUtc == DateTime.MinValue)
            {
                return false;
            }
            // Example: if HostElevationNotReadyFastSeconds were 10, a success recorded 4 s ago
            // gives true and one recorded 12 s ago gives false.
            return (DateTime.UtcNow - _hostElevationCloseSuccessUtc).TotalSeconds < HostElevationNotReadyFastSeconds;
        }

        private bool UseRelayForHostElevationReconnect()
        {
            // The direct transport is kept only when relay is not forced, the last transport was
            // direct, and the host is still flagged not ready. Any other case uses relay.
            return _forceRelay || !_lastTransportDirect || !_hostElevationReconnectNotReady;
        }

        private double HostElevationReconnectDelaySeconds()
        {
            // While the host is not ready, the first attempt uses the not-ready throttle. Later
            // attempts use the fast retry throttle inside the fast window and the slow one outside
            // it.
            if (_hostElevationReconnectNotReady)
            {
                return _hostElevationReconnectAttempts == 0
                    ? HostElevationReconnectNotReadyThrottleSeconds
                    : (IsHostElevationFastRetryWindow() ? HostElevationReconnectNotReadyRetryThrottleSeconds : HostElevationReconnectNotReadySlowRetryThrottleSeconds);
            }

            // For a ready host, the very first reconnect uses its own throttle.
            if (_lastHostElevationReconnectUtc == DateTime.MinValue)
            {
                return HostElevationReconnectFirstThrottleSeconds;
            }

            // After the first attempt, the backoff grows linearly and is capped. Example: with a 2
            // s retry throttle and a 5 s cap, attempt counts 1, 2 and 3 give 2, 4 and 5 s, because
            // 6 is capped to 5.
            return Math.Min(
                HostElevationReconnectMaxThrottleSeconds,
                HostElevationReconnectRetryThrottleSeconds * Math.Max(1, _hostElevationReconnectAttempts));
        }

        private static bool IsHostNotReadyElevationMessage(
            string title,
            string text)
        {
            // A disposed-transport wording in either the title or the text counts as "host not
            // ready".
            if (IsDisposedTransportMessage(title) || IsDisposedTransportMessage(text))
            {
                return true;
            }
            // Null parts are treated as empty. The checks are case-insensitive substring matches
            // on the joined text: a missing-license phrase, "IdNotExist", or the closed-transport
            // user message.
            string combined =
                (title ?? string.Empty) + " " + (text ?? string.Empty);
            return combined.IndexOf("Лицензия отсутствует", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("IdNotExist", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf(ClosedTransportUserMessage, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsHostElevationTakeoverActive()
        {
            return _waitingHostElevationTakeover || _hostElevationSessionRestarted;
        }

        private bool IsWaitUacDialogVisible()
        {
            // The dialog type must match exactly and the overlay must exist and be visible.
            return string.Equals(_currentDialogType, "wait-uac", StringComparison.Ordinal) &&
                DialogOverlay != null &&
                DialogOverlay.Visibility == Visibility.Visible;
        }

        private bool ShouldRetryHostElevationReconnect()
        {
            // If neither a takeover nor the wait-uac dialog is active, this returns false without
            // touching the deadline.
            if (!IsHostElevationTakeoverActive() && !IsWaitUacDialogVisible())
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            // The deadline is set lazily on the first active call and stays fixed until
            // ClearHostElevationTakeover resets it to MinValue. Example: with a 60 s timeout, a
            // first call at time T allows retries until T+60 s.
            if (_hostElevationReconnectDeadlineUtc == DateTime.MinValue)
            {
                _hostElevationReconnectDeadlineUtc = now.AddSeconds(HostElevationReconnectTimeoutSeconds);
            }
            return now < _hostElevationReconnectDeadlineUtc;
        }

        private static bool IsConnectionErrorMessage(
            string type,
            string title,
            string text)
        {
            string normalizedType = type ?? string.Empty;
            // The types are matched as substrings and checked before the exact "error" test. So
            // "notice-error", used for local toolbar failures, is never treated as a connection
            // error.
            if (normalizedType.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalizedType.IndexOf("2fa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalizedType.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalizedType.IndexOf("notice", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (string.Equals(normalizedType, "error", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Any other type counts as a connection error only if its title or text reads like a
            // disposed transport.
            return IsDisposedTransportMessage(title) || IsDisposedTransportMessage(text);
        }

        private static bool IsDisposedTransportMessage(string value)
        {
            // A null, empty or whitespace value never matches.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // The matches are case-insensitive substrings. The last one is a Russian word stem
            // meaning "disposed", so localized exception text also matches.
            return value.IndexOf("NetworkStream", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("ObjectDisposed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("ликвидированн", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RestartBridgeSession()
        {
            RestartBridgeSession(false);
        }

        private void RestartBridgeSession(bool preserveSignalLossOverlay)
        {
            // Mouse and keys held by the viewer are released, and the key receipts are retired,
            // before the session they would travel through is disposed.
            ReleaseViewerMouse("bridge-restart");
            ReleaseViewerKeys("bridge-restart", false);
            RetireViewerKeys();
            // The external video engine is stopped before the session is disposed. The field is
            // then nulled so that checks such as ScheduleHostElevationReconnect see no session
            // while the new one starts.
            if (_session != null)
            {
                StopExternalVideoEngine("session bridge restart", false, false);
                _session.Dispose();
                _session = null;
            }

            // This is cleared so the new session is treated as not having rendered anything yet.
            _hasRenderedFrame = false;
            StartBridgeSession(preserveSignalLossOverlay);
        }

        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isFullscreen)
            {
                ExitFullscreen();
                return;
            }
            EnterFullscreen();
        }

        internal bool TryExitFullscreen()
        {
            // The return value tells an outside caller whether fullscreen was actually left, which
            // lets it decide whether to handle the key or action itself.
            if (!_isFullscreen)
            {
                return false;
            }
            ExitFullscreen();
            return true;
        }

        private void EnterFullscreen()
        {
            Window host = HostWindow;
            if (host == null || _isFullscreen)
            {
                return;
            }

            // The normal style, resize mode and state are saved so ExitFullscreen can restore
            // them.
            _normalWindowStyle = host.WindowStyle;
            _normalResizeMode = host.ResizeMode;
            _normalWindowState = host.WindowState;
            // While maximized or minimized, Left, Top, Width and Height do not describe the normal
            // placement, so RestoreBounds is saved instead.
            _normalWindowBounds = host.WindowState == WindowState.Normal
                ? new Rect(host.Left, host.Top, host.Width, host.Height)
                : host.RestoreBounds;
            _fullscreenPeek = false;

            // A ViewerShellWindow covers the monitor itself. Any other host is made borderless,
            // non-resizable, sized to its monitor and topmost. It is set to Normal state first so
            // that the explicit bounds take effect.
            ViewerShellWindow viewerShell = host as ViewerShellWindow;
            if (viewerShell != null)
            {
                viewerShell.CoverCurrentMonitor();
            }
            else
            {
                host.WindowState = WindowState.Normal;
                host.WindowStyle = WindowStyle.None;
                host.ResizeMode = ResizeMode.NoResize;
                FillWindowToCurrentMonitor(host);
                host.Topmost = true;
            }

            // The flag is set only after the window has changed, so a null host or an
            // already-fullscreen window leaves it untouched.
            _isFullscreen = true;
            SetCustomWindowChromeVisible(false);
            if (FullscreenButton != null)
            {
                FullscreenButton.ToolTip = "Выйти из полного экрана";
                if (FullscreenIconPath != null)
                {
                    FullscreenIconPath.Data = System.Windows.Media.Geometry.Parse(
                        "M4,7 L7,7 L7,4 M16,7 L13,7 L13,4 M4,13 L7,13 L7,16 M16,13 L13,13 L13,16");
                }
            }
            FocusRemoteImageIfActive();
        }

        private void ExitFullscreen()
        {
            Window host = HostWindow;
            if (host == null || !_isFullscreen)
            {
                return;
            }

            // The flag is cleared first, so a second call returns early even if the restore fails
            // partway.
            _isFullscreen = false;
            _fullscreenPeek = false;
            ViewerShellWindow viewerShell = host as ViewerShellWindow;
            if (viewerShell != null)
            {
                viewerShell.UncoverMonitor(
                    _normalWindowState,
                    _normalWindowBounds,
                    _normalResizeMode);
            }
            else
            {
                // Topmost is dropped before the border style is restored, undoing the order used
                // by EnterFullscreen.
                host.Topmost = false;
                host.WindowStyle = _normalWindowStyle;
                host.ResizeMode = _normalResizeMode;
                if (_normalWindowState == WindowState.Maximized)
                {
                    host.WindowState = WindowState.Maximized;
                }
                else
                {
                    host.WindowState = WindowState.Normal;
                    // Saved bounds smaller than the window's minimums are not applied. This covers
                    // bounds that were never captured, and in that case the window keeps its
                    // current size.
                    if (_normalWindowBounds.Width >= host.MinWidth &&
                        _normalWindowBounds.Height >= host.MinHeight)
                    {
                        host.Left = _normalWindowBounds.Left;
                        host.Top = _normalWindowBounds.Top;
                        host.Width = _normalWindowBounds.Width;
                        host.Height = _normalWindowBounds.Height;
                    }
                }
            }

            SetCustomWindowChromeVisible(true);
            if (FullscreenButton != null)
            {
                FullscreenButton.ToolTip = "Полноэкранный режим";
                if (FullscreenIconPath != null)
                {
                    FullscreenIconPath.Data = System.Windows.Media.Geometry.Parse(
                        "M7,3.5 L4,3.5 A1,1 0 0 0 3,4.5 L3,7.5 M13,3.5 L16,3.5 A1,1 0 0 1 17,4.5 L17,7.5 M7,16.5 L4,16.5 A1,1 0 0 1 3,15.5 L3,12.5 M13,16.5 L16,16.5 A1,1 0 0 0 17,15.5 L17,12.5");
                }
            }
            FocusRemoteImageIfActive();
        }

        internal static void FillWindowToCurrentMonitor(Window host)
        {
            if (host == null)
            {
                return;
            }

            // A window with no native handle yet gives IntPtr.Zero and falls back to the primary
            // screen. A null screen leaves the window unchanged.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(host).Handle;
            System.Windows.Forms.Screen monitor = handle == IntPtr.Zero
                ? System.Windows.Forms.Screen.PrimaryScreen
                : System.Windows.Forms.Screen.FromHandle(handle);
            if (monitor == null)
            {
                return;
            }

            // Screen bounds are in device pixels, and WPF positions are in device-independent
            // units, so they are divided by the horizontal DPI scale. Example: a 1920x1080 monitor
            // at 150% gives M11 1.5 and a window of 1280x720. A missing composition target or a
            // non-positive scale falls back to 1.
            double scale = 1.0;
            PresentationSource source = PresentationSource.FromVisual(host);
            if (source != null && source.CompositionTarget != null)
            {
                scale = source.CompositionTarget.TransformToDevice.M11;
            }
            if (scale <= 0.0)
            {
                scale = 1.0;
            }

            System.Drawing.Rectangle bounds = monitor.Bounds;
            host.Left = bounds.Left / scale;
            host.Top = bounds.Top / scale;
            host.Width = bounds.Width / scale;
            host.Height = bounds.Height / scale;
        }

        private void ShowToolbarActionFailure(string title, string message)
        {
            // The "notice-error" type is kept by ShouldKeepLocalNotice and rejected by
            // IsConnectionErrorMessage, so these failures stay as local notices.
            WpfClientLog.Info(
                "WPF remote-session toolbar action failed: " + title + " - " + message);
            ShowDialog("notice-error", title, message, false);
        }

        private void ReconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // With no session there is nothing to ask for a viewer reconnect, so the bridge
            // session is restarted from scratch.
            if (_session == null)
            {
                RestartBridgeSession();
                return;
            }

            // If the request fails, no tracking state is reset and only a notice is shown.
            if (!ReconnectViewer(false))
            {
                ShowToolbarActionFailure(
                    "Подключение",
                    "Не удалось отправить запрос на переподключение.");
                return;
            }

            // After an accepted request, the frame counters, timestamps and recovery counters are
            // reset and the session start is set to now. Frame-stall detection and video recovery
            // limits therefore start over for the reconnected stream.
            ResetAutoRemoteInputBlockTracking("manual-reconnect", true);
            _hasConnected = false;
            _hasRenderedFrame = false;
            _lastRenderedFrameSequence = 0;
            _lastRustFrameSequence = 0;
            _sessionStartedUtc = DateTime.UtcNow;
            _lastFrameReceivedUtc = DateTime.MinValue;
            _lastVideoRefreshRequestUtc = DateTime.MinValue;
            _lastVideoReconnectRequestUtc = DateTime.MinValue;
            _lastVideoRecoverLimitLogUtc = DateTime.MinValue;
            _videoRefreshRequestsSinceFrame = 0;
            _videoReconnectAttemptsSinceFrame = 0;
            ShowDialog(
                "connecting",
                OutgoingConnectWaitTitle,
                "Выполняется переподключение. Подождите.",
                false);
        }

        private void RefreshVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_session != null)
            {
                // The refresh time is stamped only when the bridge accepts the request. Without a
                // session the handler does nothing, not even refocus.
                if (_bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex))
                {
                    _lastVideoRefreshRequestUtc = DateTime.UtcNow;
                }
                else
                {
                    ShowToolbarActionFailure(
                        "Видео",
                        "Не удалось отправить запрос на обновление изображения.");
                }
                FocusRemoteImageIfActive();
            }
        }

        private void DisplayButton_Click(object sender, RoutedEventArgs e)
        {
            // The display model comes from the button's Tag. A missing model, no session, or the
            // display already shown only returns focus.
            FrameworkElement button = sender as FrameworkElement;
            DalraVio.Client.Wpf.Models.RemoteDisplayModel display =
                button == null ? null : button.Tag as DalraVio.Client.Wpf.Models.RemoteDisplayModel;
            if (_session == null || display == null || display.DisplayIndex == _viewModel.CurrentDisplayIndex)
            {
                FocusRemoteImageIfActive();
                return;
            }

            if (!TryRequestDisplaySwitch(display.DisplayIndex))
            {
                ShowToolbarActionFailure(
                    "Монитор",
                    "Не удалось переключить удалённый монитор.");
            }
            FocusRemoteImageIfActive();
        }

        private void ViewStyleCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // While a suppress flag is set, selection changes are ignored, so selections made by
            // code do not re-apply the setting.
            if (_suppressViewStyleSelectionChanged || _viewModel == null)
            {
                return;
            }
            System.Windows.Controls.ComboBoxItem selected =
                ViewStyleCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (selected == null)
            {
                return;
            }
            SetViewStyle(selected.Tag as string, true);
            FocusRemoteImageIfActive();
        }

        private void ImageQualityCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressImageQualitySelectionChanged || _viewModel == null)
            {
                return;
            }
            System.Windows.Controls.ComboBoxItem selected =
                ImageQualityCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (selected == null)
            {
                return;
            }
            // "custom" opens the bitrate dialog instead of applying a preset. That path returns
            // early and leaves focus handling to ShowCustomImageQualityWindow.
            if (string.Equals(selected.Tag as string, "custom", StringComparison.OrdinalIgnoreCase))
            {
                ShowCustomImageQualityWindow();
                return;
            }
            SetImageQuality(selected.Tag as string, true);
            FocusRemoteImageIfActive();
        }

        private void KeyboardModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressKeyboardModeSelectionChanged || _viewModel == null)
            {
                return;
            }
            System.Windows.Controls.ComboBoxItem selected =
                KeyboardModeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // Disabled items are ignored even when they are selected.
            if (selected == null || !selected.IsEnabled)
            {
                return;
            }
            SetKeyboardMode(selected.Tag as string, true);
            FocusRemoteImageIfActive();
        }

        private void OpenContextMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The options are refreshed before the menu opens, so its checks and enabled states
            // match the current session.
            RefreshSessionOptionControls();
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            if (button == null || button.ContextMenu == null)
            {
                FocusRemoteImageIfActive();
                return;
            }
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void ViewStyleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem item = sender as System.Windows.Controls.MenuItem;
            // A sender that is not a MenuItem passes an empty style to SetViewStyle.
            SetViewStyle(item == null ? string.Empty : item.Tag as string, true);
            FocusRemoteImageIfActive();
        }

        private void ImageQualityMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem item = sender as System.Windows.Controls.MenuItem;
            if (item != null && item.IsEnabled)
            {
                if (string.Equals(item.Tag as string, "custom", StringComparison.OrdinalIgnoreCase))
                {
                    ShowCustomImageQualityWindow();
                    return;
                }
                SetImageQuality(item.Tag as string, true);
            }
            FocusRemoteImageIfActive();
        }

        private void ShowCustomImageQualityWindow()
        {
            if (_session == null)
            {
                FocusRemoteImageIfActive();
                return;
            }

            try
            {
                // The dialog starts from the bridge's current custom value for this session, and
                // it is modal and owned by the host window.
                CustomImageQualityWindow dialog = new CustomImageQualityWindow(
                    this._bridge.GetCustomImageQuality(_session.Id))
                {
                    Owner = HostWindow
                };
                if (dialog.ShowDialog() == true)
                {
                    // Only a confirmed dialog whose bitrate the bridge accepts updates the view
                    // model and the combo. A rejected save shows a notice and returns without
                    // refocusing.
                    if (this._bridge.SaveCustomImageQuality(_session.Id, dialog.Bitrate))
                    {
                        _viewModel.ImageQuality = "custom";
                        SetSelectedImageQuality("custom");
                    }
                    else
                    {
                        ShowDialog(
                            "notice-error",
                            "Качество изображения",
                            "Не удалось применить пользовательское качество.",
                            false);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the dialog is logged and reported as a
                // toolbar failure. Focus still returns below.
                WpfClientLog.Info("WPF custom image quality dialog failed: " + ex);
                ShowToolbarActionFailure(
                    "Качество изображения",
                    "Не удалось открыть пользовательское качество.");
            }
            FocusRemoteImageIfActive();
        }

        private void CodecMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem item = sender as System.Windows.Controls.MenuItem;
            if (item != null && item.IsEnabled)
            {
                SetCodecPreference(item.Tag as string, true);
            }
            FocusRemoteImageIfActive();
        }

        private void KeyboardModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem item = sender as System.Windows.Controls.MenuItem;
            if (item != null && item.IsEnabled)
            {
                SetKeyboardMode(item.Tag as string, true);
            }
            FocusRemoteImageIfActive();
        }

        private void RequestElevationButton_Click(object sender, RoutedEventArgs e)
        {
            RequestElevation();
        }

        private void RequestElevationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RequestElevation();
        }

        private void SendClipboardTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This needs a session, an interactive session and keyboard permission. Otherwise only
            // focus is returned.
            if (_session == null || !IsInteractiveSession || !_keyboardPermission)
            {
                FocusRemoteImageIfActive();
                return;
            }

            bool unavailable;
            bool streamed;
            if (TrySendLocalClipboardFiles(out unavailable, out streamed))
            {
                FocusRemoteImageIfActive();
                return;
            }
            // If the files were refused, the user has already seen a notice. If they were
            // streamed, the paste chord has already been sent. Either way no text is sent.
            if (unavailable || streamed)
            {
                return;
            }

            string text;
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so the read is guarded and reported.
                text = System.Windows.Clipboard.ContainsText()
                    ? System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText)
                    : string.Empty;
            }
            catch (Exception ex)
            {
                WpfClientLog.Error(
                    "Failed to read local clipboard text for WPF session.",
                    ex);
                ShowDialog(
                    "notice-error",
                    "Буфер обмена",
                    "Не удалось прочитать локальный буфер обмена.",
                    false);
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                ShowDialog(
                    "notice-error",
                    "Буфер обмена",
                    "В локальном буфере обмена нет текста или файлов.",
                    false);
                return;
            }

            // Unlike the paste path, this sends the text through InputString on the session rather
            // than as a clipboard packet.
            if (!_bridge.InputString(_session.Id, text))
            {
                ShowToolbarActionFailure(
                    "Буфер обмена",
                    "Не удалось отправить текст.");
                return;
            }
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Pushes the local clipboard (files first, then text) to the
        /// remote before Ctrl+V is forwarded. Returns false when the
        /// paste key should not be forwarded.
        /// </summary>
        private bool TryPushLocalClipboardForPaste()
        {
            // A 400 ms debounce: a Ctrl+V within 400 ms of the last successful push skips the push
            // but still forwards the key. Example: a push at T and a Ctrl+V at T+250 ms returns
            // true at once, while a Ctrl+V at T+450 ms pushes again.
            DateTime now = DateTime.UtcNow;
            if (_lastClipboardPasteUtc != DateTime.MinValue &&
                (now - _lastClipboardPasteUtc).TotalMilliseconds < 400.0)
            {
                return true;
            }

            WpfClientLog.Info(
                "WPF Ctrl+V pushing local clipboard before scan-code V.");
            bool unavailable;
            bool streamed;
            if (TrySendLocalClipboardFiles(out unavailable, out streamed))
            {
                _lastClipboardPasteUtc = now;
                return true;
            }
            // Returning false stops the V key from being forwarded. For a refusal, the paste is
            // cancelled. For a streamed offer, InjectRemotePasteChord has already sent Ctrl+V, and
            // forwarding the key would send a second V.
            if (unavailable || streamed)
            {
                return false;
            }

            // If the text push fails, the key is still forwarded, so the remote pastes whatever
            // its own clipboard holds. The debounce time is stamped only after a successful push.
            if (TrySendLocalClipboardText())
            {
                _lastClipboardPasteUtc = now;
            }
            return true;
        }

        private bool TrySendLocalClipboardText()
        {
            // It returns false without a session or without keyboard permission, and also when the
            // clipboard has no text or cannot be read.
            if (_session == null || !_keyboardPermission)
            {
                return false;
            }
            string text;
            try
            {
                if (!System.Windows.Clipboard.ContainsText())
                {
                    return false;
                }
                text = System.Windows.Clipboard.GetText(
                    System.Windows.TextDataFormat.UnicodeText);
            }
            catch (Exception ex)
            {
                WpfClientLog.Error(
                    "Failed to read local clipboard text.", ex);
                return false;
            }
            // The text is wrapped into a clipboard packet that is synced to the remote clipboard.
            // A null packet or a send refused by the bridge returns false.
            Hbb.MultiClipboards packet =
                ManagedClipboardReader.FromUnicodeText(text);
            if (packet == null)
            {
                return false;
            }
            if (!_bridge.SendClipboard(_session.Id, packet))
            {
                WpfClientLog.Info(
                    "WPF clipboard text send was refused by the session.");
                return false;
            }
            WpfClientLog.Info(
                "WPF sent clipboard text over the current Direct/relay session.");
            return true;
        }

        /// <summary>
        /// Return values and outputs: if there is no file drop list, it returns false and both
        /// outputs stay false, so callers fall through to text. If the files go as an inline
        /// packet, it returns true. If a delayed offer is streamed, streamed is set, the paste
        /// chord is injected here, and it returns false. Every refusal or failure sets refused,
        /// shows a notice, and returns false.
        /// </summary>
        private bool TrySendLocalClipboardFiles(out bool refused, out bool streamed)
        {
            refused = false;
            streamed = false;
            if (_session == null || !_keyboardPermission)
            {
                return false;
            }
            try
            {
                ManagedFileClipboard.FileClipboardCapture capture =
                    ManagedFileClipboard.TryCapture();

                if (!capture.HasFileDropList)
                {
                    return false;
                }
                // A user message with neither a packet nor stream files means the capture was
                // rejected outright.
                if (!string.IsNullOrEmpty(capture.UserMessage) &&
                    capture.Packet == null &&
                    capture.StreamFiles == null)
                {
                    refused = true;
                    ShowToolbarActionFailure(
                        "Буфер обмена",
                        capture.UserMessage);
                    return false;
                }

                if (capture.Packet != null)
                {
                    if (!_bridge.SendClipboardFiles(
                        _session.Id,
                        capture.Packet))
                    {
                        refused = true;
                        ShowToolbarActionFailure(
                            "Буфер обмена",
                            "Не удалось отправить файлы через сессию. " +
                            "Вставка отменена.");
                        return false;
                    }
                    WpfClientLog.Info(
                        "WPF sent clipboard files over the current Direct/relay session.");
                    return true;
                }

                // Without a packet, stream files are required. Missing files are reported with the
                // capture's own message if it has one, and otherwise with the generic unavailable
                // message.
                if (capture.StreamFiles == null || capture.StreamFiles.Count == 0)
                {
                    refused = true;
                    ShowToolbarActionFailure(
                        "Буфер обмена",
                        string.IsNullOrEmpty(capture.UserMessage)
                            ? ManagedFileClipboard.UnavailableMessage()
                            : capture.UserMessage);
                    return false;
                }

                Hbb.Cliprdr offer =
                    ManagedFileClipboard.CreateFilesOffer(capture.StreamFiles);
                if (offer == null)
                {
                    refused = true;
                    ShowToolbarActionFailure(
                        "Буфер обмена",
                        "Не удалось отправить файлы через сессию. " +
                        "Вставка отменена.");
                    return false;
                }
                if (!_bridge.SendClipboardFiles(_session.Id, offer))
                {
                    refused = true;
                    ShowToolbarActionFailure(
                        "Буфер обмена",
                        "Не удалось отправить файлы через сессию. " +
                        "Вставка отменена.");
                    return false;
                }

                streamed = true;
                InjectRemotePasteChord();
                WpfClientLog.Info(
                    "WPF sent delayed Windows file clipboard offer over the " +
                    "current Direct/relay session.");
                return false;
            }
            catch (Exception ex)
            {
                // Any exception clears the transfer-dialog flag, counts as refused, and shows the
                // generic unavailable message.
                _clipboardTransferDialog = false;
                refused = true;
                WpfClientLog.Error(
                    "Failed to send local clipboard files.",
                    ex);
                ShowToolbarActionFailure(
                    "Буфер обмена",
                    ManagedFileClipboard.UnavailableMessage());
                return false;
            }
        }

        /// <summary>
        /// Sends Ctrl+V, press and release, to the remote, carrying the
        /// local keyboard layout and scan code.
        /// </summary>
        private void InjectRemotePasteChord()
        {
            const int RemotePasteKeyCode = 65;
            // _viewerKeys is read once with a volatile read, because it can be replaced
            // (RetireViewerKeys). IsCurrentViewerKeys then makes sure the snapshot is still the
            // current receipt set. If any check fails, or no scan code exists for V, nothing is
            // sent.
            ViewerKeyReceipts keys =
                Volatile.Read(ref _viewerKeys);
            if (!IsInteractiveSession ||
                !_keyboardPermission ||
                !IsCurrentViewerKeys(keys))
            {
                return;
            }
            string layoutId = GetLocalKeyboardLayoutId();
            uint scanCode;
            if (!TryGetWindowsScanCode(System.Windows.Input.Key.V, out scanCode))
            {
                return;
            }
            var encoding =
                new ViewerKeyReceipts.Encoding(1, scanCode, null, layoutId, false);
            // Control (bit 2 of the viewer modifier mask) rides on both packets, so the remote
            // sees Ctrl+V.
            const int ControlModifier = 2;
            // The press carries the layout and scan-code encoding. The release sends no encoding.
            // Both packets carry the same Control modifier.
            keys.Send(
                RemotePasteKeyCode,
                true,
                encoding,
                ControlModifier);
            keys.Send(
                RemotePasteKeyCode,
                false,
                null,
                ControlModifier);
        }

        private bool ShouldKeepLocalNotice()
        {
            // These local dialog types are matched exactly, with an ordinal comparison.
            return string.Equals(_currentDialogType, "notice", StringComparison.Ordinal) ||
                string.Equals(_currentDialogType, "notice-error", StringComparison.Ordinal) ||
                string.Equals(_currentDialogType, "screenshot-saved", StringComparison.Ordinal);
        }

        private void SessionMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // The options are refreshed before the menu opens so its items reflect the session's
            // current state.
            RefreshSessionOptionControls();
            if (SessionMenuButton.ContextMenu != null)
            {
                SessionMenuButton.ContextMenu.PlacementTarget = SessionMenuButton;
                SessionMenuButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                SessionMenuButton.ContextMenu.IsOpen = true;
            }
        }

        private void ToggleOptionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem item = sender as System.Windows.Controls.MenuItem;
            // The toggle name comes from the item's Tag. With no session or an empty name, the
            // menu is only re-synced.
            string toggleName = item == null ? string.Empty : item.Tag as string;
            if (_session == null || string.IsNullOrWhiteSpace(toggleName))
            {
                RefreshSessionOptionControls();
                return;
            }

            // The options are refreshed after both success and failure, so the menu's check states
            // match the bridge again after an attempt.
            if (this._bridge.ToggleOption(_session.Id, toggleName))
            {
                RefreshSessionOptionControls();
            }
            else
            {
                ShowToolbarActionFailure(
                    "Параметры сессии",
                    "Не удалось применить параметр сессии.");
                RefreshSessionOptionControls();
            }
            FocusRemoteImageIfActive();
        }

        private void BlockInputMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null)
            {
                return;
            }

            // The command is chosen from the local blocked flag, not from a value read back from
            // the remote.
            string blockInputToggle = _isRemoteInputBlocked ? "unblock-input" : "block-input";
            if (this._bridge.ToggleOption(_session.Id, blockInputToggle))
            {
                // Only a successful block resets the timers and attempt counter tied to forced
                // unblocking.
                if (string.Equals(
                        blockInputToggle,
                        "block-input",
                        StringComparison.OrdinalIgnoreCase))
                {
                    _ignoreStaleBlockInputOnUntilUtc = DateTime.MinValue;
                    _forceRemoteInputUnblockUntilUtc = DateTime.MinValue;
                    _lastForceRemoteInputUnblockUtc = DateTime.MinValue;
                    _forceRemoteInputUnblockAttempts = 0;
                }
                // After success the local flag is flipped and every automatic-block flag is
                // cleared, so the manual choice replaces any automatic blocking state.
                _isRemoteInputBlocked = !_isRemoteInputBlocked;
                _autoRemoteInputBlockActive = false;
                _autoRemoteInputBlockRequested = false;
                _autoRemoteInputBlockDenied = false;
                _autoRemoteInputBlockPending = false;
                _autoRemoteInputBlockQueued = false;
                UpdateBlockInputMenu();
            }
            else
            {
                ShowToolbarActionFailure(
                    "Удалённый ввод",
                    "Не удалось изменить блокировку ввода удалённого пользователя.");
            }
            FocusRemoteImageIfActive();
        }
    }
}
