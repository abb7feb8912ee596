/*
 * Handles the remote-session window's toolbar actions and forwards local mouse and keyboard input
 * to the remote side. The toolbar covers marker sync, codec, quality and view-style cycling,
 * monitor switching, screen lock, file transfer, switching sides, voice calls, the terminal
 * window, chat, screenshots and recording. Most handlers first check `_session`, since null means
 * no live session and the action is skipped. They then call `_bridge` with `_session.Id`, report a
 * refusal through `ShowToolbarActionFailure`, and return focus with `FocusRemoteImageIfActive`.
 * Shared state includes the marker fields and `MarkerOverlay` children, `_viewModel`, and three
 * `DispatcherTimer`s for marker clearing, screenshot waiting and the saved-screenshot notice.
 * Several flows rely on order, for example clearing markers before the display index changes.
 */
namespace DalraVio.Client.Wpf.Views
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using DalraVio.Client.Wpf.Services;
    using DalraVio.Client.Wpf.Models;

    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Sends one marker event through `_bridge` with the fixed colour `MarkerArgb` and width 4,
        /// and returns whether the bridge accepted it. Stroke id 0 means "no stroke" and is refused
        /// just like a missing session, so callers with no real stroke pass 1. A refusal is logged
        /// for every action. On success, only begin, end and clear are logged, and any other action
        /// value is sent without a log line.
        /// </summary>
        private bool SendRemoteMarker(
            ulong strokeId,
            float x,
            float y,
            int action)
        {
            // Returns false without calling the bridge, so callers see this exactly like a refused
            // send.
            if (_session == null || strokeId == 0)
            {
                return false;
            }

            var sent = _bridge.SendMarker(
                _session.Id,
                strokeId,
                x,
                y,
                MarkerArgb,
                4f,
                action);
            if (!sent)
            {
                WpfClientLog.Info("WPF marker event was not sent. action=" + action);
            }
            else if (action == MarkerActionBegin ||
                     action == MarkerActionEnd ||
                     action == MarkerActionClear)
            {
                WpfClientLog.Info(
                    "WPF marker event sent. action=" +
                    action +
                    ", stroke=" +
                    strokeId +
                    ", x=" +
                    x.ToString("0.###", CultureInfo.InvariantCulture) +
                    ", y=" +
                    y.ToString("0.###", CultureInfo.InvariantCulture));
            }

            return sent;
        }

        private void SendRemoteMarkerClear()
        {
            // Uses stroke id 1 because `SendRemoteMarker` rejects 0, and the clear carries no
            // position. The result is ignored, and a refusal only appears in the log.
            SendRemoteMarker(1, 0f, 0f, MarkerActionClear);
        }

        /// <summary>
        /// Asks the remote side for a marker clear without touching the local overlay. The early
        /// return also suppresses the prewarm log line when there is no session.
        /// </summary>
        private void PrewarmRemoteMarkerOverlay()
        {
            if (_session == null)
            {
                return;
            }

            SendRemoteMarker(1, 0f, 0f, MarkerActionClear);
            WpfClientLog.Info(
                "WPF marker remote overlay prewarm requested.");
        }

        /// <summary>
        /// Gives the point relative to `VideoRoot` and succeeds only when the video content
        /// rectangle is known and contains it. `point` is still assigned when the result is false,
        /// so callers must check the return value.
        /// </summary>
        private bool TryGetMarkerPoint(
            MouseEventArgs e,
            out Point point)
        {
            point = e.GetPosition(VideoRoot);
            return TryGetVideoContentRect(
                       true,
                       out var contentRect) &&
                   contentRect.Contains(point);
        }

        /// <summary>
        /// Clips the overlay to the video content rectangle so strokes cannot show over letterbox
        /// areas. When no rectangle is available, the clip is removed and the overlay is unclipped.
        /// </summary>
        private void UpdateMarkerOverlayClip()
        {
            if (MarkerOverlay == null)
            {
                return;
            }

            MarkerOverlay.Clip = TryGetVideoContentRect(
                                    true,
                                    out var contentRect)
                ? new RectangleGeometry(contentRect)
                : null;
        }

        /// <summary>
        /// Restarts the clear timer on each call. Continuous remote input keeps pushing the
        /// deadline back, so markers clear only after input pauses for
        /// `MarkerClearDelayMilliseconds`. Nothing is scheduled while there are no local strokes or
        /// while a stroke is being drawn.
        /// </summary>
        private void ScheduleMarkerClearAfterRemoteInput()
        {
            if (MarkerOverlay == null ||
                MarkerOverlay.Children.Count == 0 ||
                _markerDrawing)
            {
                return;
            }

            // Stop before Start resets a running `DispatcherTimer`; without it the earlier
            // countdown would keep running.
            _markerClearTimer.Stop();
            _markerClearTimer.Interval =
                TimeSpan.FromMilliseconds(MarkerClearDelayMilliseconds);
            _markerClearTimer.Start();
        }

        /// <summary>
        /// Acts as a one-shot timer by stopping itself first. The drawing flag is checked again
        /// because a new stroke may have begun after the clear was scheduled.
        /// </summary>
        private void MarkerClearTimer_Tick(
            object? sender,
            EventArgs e)
        {
            _markerClearTimer.Stop();
            if (_markerDrawing || MarkerOverlay == null)
            {
                return;
            }

            ClearMarkerOverlayAndRemote("marker-clear-timer");
        }

        /// <summary>
        /// Always sends the remote clear, even when the local overlay was already empty, so the
        /// remote side is cleared whatever its state. A null reason is logged as an empty string.
        /// </summary>
        private void ClearMarkerOverlayAndRemote(string reason)
        {
            var hadLocalMarker = MarkerOverlay != null &&
                                 MarkerOverlay.Children.Count > 0;
            if (hadLocalMarker)
            {
                MarkerOverlay.Children.Clear();
            }

            SendRemoteMarkerClear();
            WpfClientLog.Info(
                "WPF marker overlay cleared. reason=" +
                (reason ?? string.Empty) +
                ", hadLocalOverlay=" +
                hadLocalMarker);
        }

        // ================================================================
        // Chip handlers: codec, resolution-mode, monitor
        // ================================================================

        private void OnProfileChipClick(
            object? sender,
            RoutedEventArgs e)
        {
            // Without a view model the current profile counts as "balanced", so a click then
            // selects "best".
            var current = _viewModel == null
                ? "balanced"
                : NormalizeImageQuality(_viewModel.ImageQuality);

            // Cycles low → balanced → best → low. Any normalized value other than "low" or
            // "balanced" goes to "low".
            var nextProfile = current == "low"
                ? "balanced"
                : current == "balanced"
                    ? "best"
                    : "low";
            SetImageQuality(nextProfile, save: true);
            FocusRemoteImageIfActive();
        }

        private void OnProtocolBadgeClick(
            object? sender,
            RoutedEventArgs e)
        {
            // Marks the click handled before changing the codec, so the routed event goes no
            // further.
            e.Handled = true;
            var effectivePreference = GetWheelCodecPreference();
            // Steps forward through the available codecs. An empty result means there is nothing
            // to switch to, and the preference is left alone.
            var next = GetNextAvailableCodec(effectivePreference);
            if (!string.IsNullOrEmpty(next))
            {
                SetCodecPreference(next, save: true);
            }
            FocusRemoteImageIfActive();
        }

        private void CodecWheelHost_MouseEnter(
            object? sender,
            MouseEventArgs e)
        {
        }

        /// <summary>
        /// Closes the codec popup only when the pointer is over neither the host nor the popup
        /// content.
        /// </summary>
        private void CodecWheelHost_MouseLeave(
            object? sender,
            MouseEventArgs e)
        {
            if (CodecWheelPopup == null)
            {
                return;
            }

            // Defer check: if mouse moved into the popup Child, IsMouseOver on
            // host will already be false, but the popup stays open because the
            // popup belongs to a different visual parent.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CodecWheelHost != null &&
                    !CodecWheelHost.IsMouseOver &&
                    (CodecWheelPopup.Child == null ||
                     !CodecWheelPopup.Child.IsMouseOver))
                {
                    CodecWheelPopup.IsOpen = false;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// A negative `Delta` (wheel rolled down) selects the next codec and a positive one the
        /// previous codec. Marking the event handled keeps the wheel from scrolling any parent.
        /// </summary>
        private void CodecWheel_PreviewMouseWheel(
            object? sender,
            MouseWheelEventArgs e)
        {
            e.Handled = true;
            var effectivePreference = GetWheelCodecPreference();
            var next = e.Delta < 0
                ? GetNextAvailableCodec(effectivePreference)
                : GetPreviousAvailableCodec(effectivePreference);
            if (!string.IsNullOrEmpty(next))
            {
                SetCodecPreference(next, save: true);
            }
        }

        private void OnResolutionModeClick(
            object? sender,
            RoutedEventArgs e)
        {
            // Steps the view style through `ViewStyleCycle`, starting from the model's current
            // value, and saves the choice.
            var next = GetNextCycleValue(ViewStyleCycle, _viewModel.ViewStyle);
            SetViewStyle(next, save: true);
            FocusRemoteImageIfActive();
        }

        private void OnResolutionChangeClick(
            object? sender,
            RoutedEventArgs e)
        {
            // When `PrepareResolutionPopup` declines, the popup stays closed, but focus still
            // returns to the remote image.
            if (!PrepareResolutionPopup())
            {
                FocusRemoteImageIfActive();
                return;
            }

            ResolutionPopup.IsOpen = true;
            FocusRemoteImageIfActive();
        }

        private void OnResolutionSliderChanged(
            object? sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // While this flag is set, slider value changes do not refresh the popup's displayed
            // value.
            if (_suppressResolutionSliderChange)
            {
                return;
            }

            UpdateResolutionPopupValue();
        }

        private void OnResolutionApplyClick(
            object? sender,
            RoutedEventArgs e)
        {
            ApplySelectedRemoteResolution();
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Steps to the next online display. The click does nothing when there are no displays, no
        /// next online display, or the next one is already current, for example when only one
        /// display is online.
        /// </summary>
        private void OnMonitorClick(
            object? sender,
            RoutedEventArgs e)
        {
            if (_session == null ||
                _viewModel.Displays.Count == 0)
            {
                FocusRemoteImageIfActive();
                return;
            }

            var next = GetNextOnlineDisplay();
            if (next == null || next.DisplayIndex == _viewModel.CurrentDisplayIndex)
            {
                FocusRemoteImageIfActive();
                return;
            }

            if (TryRequestDisplaySwitch(next.DisplayIndex))
            {
                FocusRemoteImageIfActive();
                return;
            }

            // This message is reached only when the bridge refuses the switch. Coalesced and no-op
            // requests report success.
            ShowToolbarActionFailure(
                "Монитор",
                "Не удалось переключить удалённый монитор.");
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Needs more than one display, because cycling through a single display can never change
        /// anything. The wheel direction maps the same way as on the codec wheel.
        /// </summary>
        private void OnMonitorWheel(
            object? sender,
            MouseWheelEventArgs e)
        {
            e.Handled = true;
            if (_session == null ||
                _viewModel.Displays.Count <= 1)
            {
                return;
            }

            var next = e.Delta < 0 ? GetNextOnlineDisplay() : GetPreviousOnlineDisplay();
            if (next == null ||
                next.DisplayIndex == _viewModel.CurrentDisplayIndex)
            {
                return;
            }

            if (TryRequestDisplaySwitch(next.DisplayIndex))
            {
                return;
            }

            ShowToolbarActionFailure(
                "Монитор",
                "Не удалось переключить удалённый монитор.");
        }

        private void OnMonitorChipClick(
            object? sender,
            RoutedEventArgs e)
        {
            // Each monitor chip carries its display index as a boxed `int` in `Tag`. A chip with
            // any other tag only gets focus back.
            if (sender is not Button button || button.Tag is not int displayIndex)
            {
                FocusRemoteImageIfActive();
                return;
            }

            SwitchToDisplay(displayIndex);
        }

        private void SwitchToDisplay(int displayIndex)
        {
            if (_session == null ||
                displayIndex == _viewModel.CurrentDisplayIndex)
            {
                FocusRemoteImageIfActive();
                return;
            }

            if (TryRequestDisplaySwitch(displayIndex))
            {
                FocusRemoteImageIfActive();
                return;
            }

            ShowToolbarActionFailure(
                "Монитор",
                "Не удалось переключить удалённый монитор.");
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Returns true both when there is nothing to do and when the request is coalesced, and
        /// false only when the bridge refuses. The call is dropped when a previous accepted request
        /// is less than `DisplaySwitchCoalesceMilliseconds` old. For example, a second wheel notch
        /// arriving inside that window after an accepted switch is ignored, but still reports
        /// success.
        /// </summary>
        private bool TryRequestDisplaySwitch(int displayIndex)
        {
            if (_session == null || displayIndex == _viewModel.CurrentDisplayIndex)
            {
                return true;
            }

            var now = DateTime.UtcNow;
            // `DateTime.MinValue` means no switch has been requested yet, so the first request is
            // never coalesced.
            if (_lastDisplaySwitchRequestUtc != DateTime.MinValue &&
                (now - _lastDisplaySwitchRequestUtc).TotalMilliseconds <
                    DisplaySwitchCoalesceMilliseconds)
            {
                return true;
            }

            if (!_bridge.SwitchDisplay(_session.Id, displayIndex))
            {
                return false;
            }

            // The timestamp is recorded only after the bridge accepts, so a refused request does
            // not open a coalescing window.
            _lastDisplaySwitchRequestUtc = now;
            ApplyDisplaySwitch(displayIndex);
            return true;
        }

        /// <summary>
        /// Markers are reset before the index changes, so strokes drawn over the old display are
        /// cleared on both sides rather than appearing over the new one. The view model index is
        /// then set before the video selection, geometry and button text are refreshed from it.
        /// </summary>
        private void ApplyDisplaySwitch(int displayIndex)
        {
            ResetMarkerOverlayForDisplayChange("display-switch");
            _viewModel.CurrentDisplayIndex = displayIndex;
            SelectExternalVideoDisplay(displayIndex);
            ApplyCurrentDisplayGeometryFromModel();
            UpdateMonitorButton();
        }

        /// <summary>
        /// Ends any stroke in progress on the remote side before clearing. It then drops the local
        /// stroke state and releases mouse capture that drawing may hold, then clears both
        /// overlays.
        /// </summary>
        private void ResetMarkerOverlayForDisplayChange(string reason)
        {
            if (_markerDrawing && _currentMarkerStrokeId != 0)
            {
                SendRemoteMarker(_currentMarkerStrokeId, 0f, 0f, MarkerActionEnd);
            }

            _markerDrawing = false;
            _currentMarkerStrokeId = 0;
            _currentMarkerStroke = null;
            if (RemoteImage != null && RemoteImage.IsMouseCaptured)
            {
                RemoteImage.ReleaseMouseCapture();
            }
            ClearMarkerOverlayAndRemote(reason);
        }

        private void LockScreenButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            if (_session == null)
            {
                return;
            }

            // A refused lock shows a failure message. Focus returns to the remote image either
            // way.
            if (!_bridge.LockScreen(_session.Id))
            {
                ShowToolbarActionFailure(
                    "Блокировка экрана",
                    "Не удалось заблокировать удалённый экран.");
            }
            FocusRemoteImageIfActive();
        }

        private void TransferFileButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // With a live session, file transfer reuses it. Without one, a separate transfer
            // connection is started from the stored remote id, password and relay flag, with
            // remote input held during the transfer. Any exception is logged and shown in an error
            // dialog with its message.
            try
            {
                if (_session != null)
                {
                    _wpfSessionHost.StartFileTransferOnDesktop(
                        _session.Id,
                        _viewModel.RemoteId);
                }
                else
                {
                    _wpfSessionHost.StartFileTransfer(
                        _viewModel.RemoteId,
                        _sessionPassword,
                        _forceRelay,
                        holdRemoteInputForFileTransfer: true);
                }
            }
            catch (Exception transferEx)
            {
                WpfClientLog.Error(
                    "Failed to launch file transfer from WPF session toolbar.",
                    transferEx);
                ShowDialog(
                    "error",
                    "Ошибка",
                    transferEx.Message,
                    false);
            }
        }

        private void SwitchSidesButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // Switching sides needs a session and keyboard permission; otherwise the click is
            // ignored without feedback.
            if (_session == null || !_keyboardPermission)
            {
                return;
            }

            // A modal OK/Cancel confirmation comes first. The bridge is called only after OK,
            // because `&&` short-circuits.
            var confirm = System.Windows.MessageBox.Show(
                HostWindow,
                "Подтвердите, что хотите показать свой рабочий стол.",
                "Переключить стороны",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            if (confirm == MessageBoxResult.OK &&
                _bridge.SwitchSides(_session.Id))
            {
                WpfClientLog.Info(
                    "WPF session requested switch sides for " +
                    _viewModel.RemoteId);
                // After an accepted request this window asks its host to close, since this side
                // will now be shown instead.
                RequestHostClose();
                return;
            }

            // OK with a refused request shows a failure message. Cancel just returns focus.
            if (confirm == MessageBoxResult.OK)
            {
                ShowToolbarActionFailure(
                    "Переключить стороны",
                    "Не удалось отправить запрос на переключение сторон.");
                FocusRemoteImageIfActive();
            }
            else
            {
                FocusRemoteImageIfActive();
            }
        }

        private void VoiceCallButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            if (_session == null)
            {
                return;
            }

            // In the waiting, connected or incoming states the button hangs up instead of calling.
            if (_voiceCallState == "waiting" ||
                _voiceCallState == "connected" ||
                _voiceCallState == "incoming")
            {
                // Stops local audio capture before closing the call. `Volatile.Read` is used
                // because the capture reference is shared with code that may replace it from
                // another thread.
                Volatile.Read(ref _voiceCapture)?.Stop();
                // The state moves to idle only when the bridge confirms the close. On refusal the
                // state is unchanged and a failure message is shown.
                if (_bridge.CloseVoiceCall(_session.Id))
                {
                    UpdateVoiceCallState("idle", string.Empty);
                }
                else
                {
                    ShowToolbarActionFailure(
                        "Голосовой вызов",
                        "Не удалось завершить голосовой вызов.");
                }
                FocusRemoteImageIfActive();
                return;
            }

            RequestVoiceCall();
        }

        /// <summary>
        /// Shared by the toolbar button and the chat context menu. An accepted request moves the
        /// state to "waiting".
        /// </summary>
        private void RequestVoiceCall()
        {
            if (_session == null)
            {
                return;
            }

            if (_bridge.RequestVoiceCall(_session.Id))
            {
                UpdateVoiceCallState("waiting", string.Empty);
            }
            else
            {
                ShowToolbarActionFailure(
                    "Голосовой вызов",
                    "Не удалось отправить запрос голосового вызова.");
            }
            FocusRemoteImageIfActive();
        }

        private void CommandLineButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // The command-line button is ignored unless `_peerSasEnabled` is set.
            if (!_peerSasEnabled)
            {
                return;
            }

            OpenTerminalWindow();
        }

        /// <summary>
        /// Keeps at most one terminal window per session, and a second request only activates the
        /// existing one. In terminal session mode it sets `_terminalAutoOpened`, so closing the
        /// terminal later also closes the host.
        /// </summary>
        private void OpenTerminalWindow()
        {
            if (_session == null)
            {
                return;
            }

            if (_terminalWindow != null)
            {
                _terminalWindow.Activate();
                return;
            }

            if (_sessionMode == "terminal")
            {
                _terminalAutoOpened = true;
            }

            _terminalWindow = new TerminalWindow(
                _session.Id,
                _bridge,
                _viewModel.RemoteId);
            _terminalWindow.Owner = HostWindow;
            _terminalWindow.Closed += TerminalWindow_Closed;
            var terminal = _terminalWindow;
            // The event generation is captured here so responses from before a session reset can
            // be recognised later.
            var generation = _sessionEventGeneration;
            // The inbox posts UI actions to the dispatcher at Background priority and logs any
            // exception they throw, so a failing handler does not surface on the dispatcher.
            var inbox = new TerminalEventInbox(
                terminal.TerminalId,
                generation,
                action => Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception exception)
                        {
                            WpfClientLog.Error(
                                "WPF terminal UI handler failed.",
                                exception);
                        }
                    })),
                (json, bytes, failed) =>
                {
                    // Delivers a response only while the window is open, the session generation is
                    // unchanged and this same terminal is still current. Late responses for a
                    // closed terminal or an older session are dropped.
                    if (!_sessionWindowClosed &&
                        generation == _sessionEventGeneration &&
                        ReferenceEquals(_terminalWindow, terminal))
                    {
                        terminal.HandleTerminalResponse(json, bytes, failed);
                    }
                });
            // The inbox is published with `Volatile.Write` before the window is shown, so readers
            // on other threads see the fully built object.
            Volatile.Write(ref _terminalInbox, inbox);
            _terminalWindow.Show();
        }

        private void TerminalWindow_Closed(
            object? sender,
            EventArgs e)
        {
            // `Interlocked.Exchange` takes the inbox and nulls the field in one step, so it is
            // disposed at most once even if closing races with other teardown.
            Interlocked.Exchange(ref _terminalInbox, null)?.Dispose();
            if (_terminalWindow != null)
            {
                _terminalWindow.Closed -= TerminalWindow_Closed;
                _terminalWindow = null;
            }

            // In terminal mode the terminal is the whole session, so closing it closes the host
            // too.
            if (_sessionMode == "terminal" &&
                _terminalAutoOpened)
            {
                RequestHostClose();
            }
        }

        private void ChatButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // When the button has a context menu, the click opens it below the button instead of
            // toggling the panel.
            if (sender is Button button &&
                button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement =
                    PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
                return;
            }

            ToggleChatPanel();
        }

        private void TextChatMenuItem_Click(
            object? sender,
            RoutedEventArgs e)
        {
            ToggleChatPanel();
        }

        private void RequestVoiceCallMenuItem_Click(
            object? sender,
            RoutedEventArgs e)
        {
            RequestVoiceCall();
        }

        /// <summary>
        /// Flips the chat panel's visibility. Showing it focuses the input box, and hiding it
        /// returns focus to the remote image.
        /// </summary>
        private void ToggleChatPanel()
        {
            ChatPanel.Visibility =
                ChatPanel.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            if (ChatPanel.Visibility == Visibility.Visible)
            {
                ChatInput.Focus();
            }
            else
            {
                FocusRemoteImageIfActive();
            }
        }

        private void CloseChatButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            ChatPanel.Visibility = Visibility.Collapsed;
            FocusRemoteImageIfActive();
        }

        private void SendChatButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            SendChatMessage();
        }

        private void ChatInput_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Only Return sends a message; other keys type normally.
            if (e.Key != Key.Return)
            {
                return;
            }

            SendChatMessage();
            // Marked handled so the Return press is not routed any further.
            e.Handled = true;
        }

        private void ScreenshotButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            if (_session == null)
            {
                return;
            }

            // When the peer lacks screenshot support, the user gets a notice and no request is
            // sent.
            if (!_peerCapabilities.SupportsScreenshot)
            {
                ShowDialog(
                    "notice-error",
                    "Скриншот",
                    "Удалённая сторона не поддерживает скриншоты.",
                    false);
                return;
            }

            // `Begin` registers a pending screenshot for the current display and yields its
            // request id. The id is null when there is no screenshot owner.
            var requestId = _screenshotOwner?.Begin(
                _viewModel.CurrentDisplayIndex);
            if (_bridge.RequestScreenshot(_session.Id, requestId))
            {
                // Starts the 15-second timeout only after the bridge accepts the request.
                StartScreenshotWait();
                _ = Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The progress dialog is queued, so the window may have closed or the
                    // screenshot may have arrived and stopped the wait. In either case no progress
                    // dialog is shown.
                    if (_sessionWindowClosed || _screenshotWait == null)
                    {
                        return;
                    }

                    ShowDialog(
                        "screenshot",
                        "Скриншот",
                        "Создание скриншота...",
                        false);
                    // Forces the overlay to render and lay out now, so the progress text appears
                    // before the result arrives.
                    DialogOverlay.InvalidateVisual();
                    DialogOverlay.UpdateLayout();
                }),
                    DispatcherPriority.Render);
            }
            else
            {
                // On a refused request the pending entry is discarded, so a later `Take` cannot
                // return it.
                _screenshotOwner?.Discard();
                ShowToolbarActionFailure(
                    "Скриншот",
                    "Не удалось отправить запрос на скриншот.");
            }
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Stops any earlier wait first, so only one timeout is pending at a time. The wait fires
        /// once after 15 seconds.
        /// </summary>
        private void StartScreenshotWait()
        {
            StopScreenshotWait();
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15.0)
            };
            timer.Tick += ScreenshotWaitTimedOut;
            _screenshotWait = timer;
            timer.Start();
        }

        /// <summary>
        /// Clears the field before stopping, so later checks of `_screenshotWait` see no pending
        /// wait at once. With no timer it does nothing.
        /// </summary>
        private void StopScreenshotWait()
        {
            var timer = _screenshotWait;
            _screenshotWait = null;
            if (timer == null)
            {
                return;
            }

            timer.Tick -= ScreenshotWaitTimedOut;
            timer.Stop();
        }

        /// <summary>
        /// When no screenshot has arrived in time, the pending request is dropped and an error
        /// notice is shown, unless the window has already closed.
        /// </summary>
        private void ScreenshotWaitTimedOut(
            object? sender,
            EventArgs e)
        {
            StopScreenshotWait();
            if (_sessionWindowClosed)
            {
                return;
            }

            _screenshotOwner?.Discard();
            ShowDialog(
                "notice-error",
                "Скриншот",
                "Не удалось получить снимок удалённого экрана.",
                false);
        }

        /// <summary>
        /// `notice` true gives the compact notice look: frost shown, transparent background,
        /// buttons hidden, margins of 20 and 0 instead of 24 and a 16 bottom gap, and a secondary
        /// text brush. Clearing `IsCancel` and `IsDefault` unbinds Esc and Enter from the hidden
        /// buttons. `notice` false restores the themed background and buttons. Each element is
        /// null-checked separately.
        /// </summary>
        private void ApplyScreenshotNoticeChrome(bool notice)
        {
            if (DialogFrost != null)
            {
                DialogFrost.Visibility = notice
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (DialogOverlay != null)
            {
                if (notice)
                {
                    DialogOverlay.Background = Brushes.Transparent;
                }
                else
                {
                    DialogOverlay.SetResourceReference(
                        Border.BackgroundProperty,
                        "IncomingDialogBrush");
                }
            }

            if (DialogButtonsPanel != null)
            {
                DialogButtonsPanel.Visibility = notice
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            if (DialogBodyPanel != null)
            {
                DialogBodyPanel.Margin = notice
                    ? new Thickness(20)
                    : new Thickness(24);
            }

            if (DialogHeaderGrid != null)
            {
                DialogHeaderGrid.Margin = notice
                    ? new Thickness(0)
                    : new Thickness(0, 0, 0, 16);
            }

            if (DialogSubtitleText != null)
            {
                DialogSubtitleText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    notice
                        ? "TextSecondaryBrush"
                        : "TextTertiaryBrush");
            }

            if (DialogCancelButton != null)
            {
                DialogCancelButton.IsCancel = !notice;
            }

            if (DialogOkButton != null)
            {
                DialogOkButton.IsDefault = !notice;
            }
        }

        /// <summary>
        /// Shows the saved notice for 1.5 seconds. Any earlier notice timer is stopped, so repeated
        /// saves restart the countdown.
        /// </summary>
        private void StartScreenshotNotice()
        {
            StopScreenshotNotice();
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            timer.Tick += ScreenshotNoticeTimedOut;
            _screenshotNotice = timer;
            timer.Start();
        }

        private void StopScreenshotNotice()
        {
            var timer = _screenshotNotice;
            _screenshotNotice = null;
            if (timer == null)
            {
                return;
            }

            timer.Tick -= ScreenshotNoticeTimedOut;
            timer.Stop();
        }

        private void ScreenshotNoticeTimedOut(
            object? sender,
            EventArgs e)
        {
            StopScreenshotNotice();
            // The dialog is hidden only if it is still the saved-screenshot notice, so a dialog
            // opened later is not closed by this timer.
            if (_sessionWindowClosed ||
                _currentDialogType != "screenshot-saved")
            {
                return;
            }

            HideDialog();
            FocusRemoteImageIfActive();
        }

        private void RecordingButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // Stopping stays possible while recording even if recording permission is gone.
            // Starting needs the permission.
            if (_session == null ||
                _recordingController == null ||
                (!_recordingPermission && !_isRecording))
            {
                return;
            }

            if (_isRecording)
            {
                _recordingController.Stop();
            }
            else if (!_recordingController.CanStart)
            {
                // When `CanStart` is false, the user gets an explanation instead of a silent
                // no-op.
                ShowToolbarActionFailure(
                    "Запись сессии",
                    "Запись пока недоступна: ожидается готовность видео или разрешение удалённой стороны.");
            }
            else
            {
                _recordingController.Start();
            }
            FocusRemoteImageIfActive();
        }

        /// <summary>
        /// Any exception from the bridge becomes an empty string, which callers treat as an unknown
        /// folder.
        /// </summary>
        private string GetRecordingFolder()
        {
            try
            {
                return _bridge.GetVideoSaveDirectory();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the folder if missing, then opens it through the shell, which shows a folder in
        /// the default file browser. Failures are only logged at Info level.
        /// </summary>
        private void OpenRecordingFolderAfterStop()
        {
            var folder = GetRecordingFolder();
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true
                    });
            }
            catch (Exception exception)
            {
                WpfClientLog.Info(
                    "WPF recording folder open failed: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Each call bumps `_recordingToastRevision`, and only the latest call may hide the toast.
        /// For example, a call at 0 s (revision 1) and one at 0.5 s (revision 2) both show it. At 1
        /// s the first sees revision 2 and leaves it visible, and at 1.5 s the second hides it.
        /// </summary>
        private async void ShowRecordingStartedToast()
        {
            var revision = ++_recordingToastRevision;
            var folder = GetRecordingFolder();
            RecordingStartedPathTextBlock.Text =
                string.IsNullOrWhiteSpace(folder)
                    ? "Папка записей не определена"
                    : folder;
            RecordingStartedToast.Visibility = Visibility.Visible;
            await Task.Delay(1000);
            if (revision == _recordingToastRevision)
            {
                RecordingStartedToast.Visibility =
                    Visibility.Collapsed;
            }
        }
        // Remote input events — forward mouse/keyboard to the session
        // ================================================================
        private void RemoteImage_MouseMove(
            object sender,
            MouseEventArgs e)
        {
            // Suppressed input is swallowed. Otherwise the move is queued, and button and wheel
            // handlers flush it first, so the remote side gets the position before the click or
            // wheel.
            if (IsRemoteMouseInputSuppressed())
            {
                e.Handled = true;
                return;
            }

            QueueMouseMove(e);
        }

        private void RemoteImage_MouseDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (IsRemoteMouseInputSuppressed())
            {
                e.Handled = true;
                return;
            }

            FocusRemoteImageIfActive();
            // In a non-interactive session the click only takes focus and is not forwarded or
            // marked handled.
            if (!IsInteractiveSession)
            {
                return;
            }

            if (!RemoteImage.IsMouseCaptured)
            {
                // Capturing the mouse keeps MouseUp and moves coming to the image even when the
                // pointer leaves it mid-drag.
                RemoteImage.CaptureMouse();
            }

            FlushPendingMouseMove();
            // Sends the current position (event type 0) before the button-down (type 1), so the
            // press lands where the pointer is.
            SendMouse(e, 0, 0, true);
            SendMouseButton(e, 1);
            e.Handled = true;
        }

        private void RemoteImage_MouseUp(
            object sender,
            MouseButtonEventArgs e)
        {
            if (IsRemoteMouseInputSuppressed())
            {
                e.Handled = true;
                return;
            }

            if (!IsInteractiveSession)
            {
                return;
            }

            FlushPendingMouseMove();
            SendMouseButton(e, 2);
            // Capture is released only when no buttons remain pressed, so releasing one of two
            // held buttons keeps the drag captured.
            if (GetMouseButtonMask() == 0 &&
                RemoteImage.IsMouseCaptured)
            {
                RemoteImage.ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        private void RemoteImage_MouseWheel(
            object sender,
            MouseWheelEventArgs e)
        {
            if (IsRemoteMouseInputSuppressed())
            {
                e.Handled = true;
                return;
            }

            if (_session == null || !IsInteractiveSession)
            {
                e.Handled = true;
                return;
            }

            // Zero notches means nothing to send, but the event is still marked handled.
            var wheelDelta = NormalizeMouseWheelDelta(e.Delta);
            if (wheelDelta == 0)
            {
                e.Handled = true;
                return;
            }

            FlushPendingMouseMove();
            // The mouse sender is read with `Volatile.Read` and checked for being current, because
            // it can be replaced while the session changes.
            var receipts = Volatile.Read(ref _viewerMouse);
            if (!IsCurrentViewerMouse(receipts))
            {
                e.Handled = true;
                return;
            }
            // Event type 3 carries the wheel notches plus the left-or-right Alt, Ctrl, Shift and
            // Win modifier states.
            if (!receipts.Send(
                    3,
                    0,
                    wheelDelta,
                    Keyboard.IsKeyDown(Key.LeftAlt) ||
                    Keyboard.IsKeyDown(Key.RightAlt),
                    Keyboard.IsKeyDown(Key.LeftCtrl) ||
                    Keyboard.IsKeyDown(Key.RightCtrl),
                    Keyboard.IsKeyDown(Key.LeftShift) ||
                    Keyboard.IsKeyDown(Key.RightShift),
                    Keyboard.IsKeyDown(Key.LWin) ||
                    Keyboard.IsKeyDown(Key.RWin),
                    DalraVioSessionBridge.GetMouseContext(_session.Id)))
            {
                // A send failure is reported only if this sender is still current. A failure from
                // a sender that has just been replaced is ignored.
                if (IsCurrentViewerMouse(receipts))
                {
                    HandleRemoteInputSendFailure("mouse-wheel");
                }
            }
            else
            {
                // Successful remote input counts as activity that schedules the marker clear.
                ScheduleMarkerClearAfterRemoteInput();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Converts a raw delta into whole notches using integer division, which truncates toward
        /// zero. A nonzero delta smaller than one notch still becomes ±1. For example, if
        /// `MouseWheelDeltaPerNotch` were 120, then 240 gives 2, 40 gives 1 and -40 gives -1.
        /// </summary>
        private static int NormalizeMouseWheelDelta(int delta)
        {
            if (delta == 0)
            {
                return 0;
            }

            var wheelDelta = delta / MouseWheelDeltaPerNotch;
            if (wheelDelta != 0)
            {
                return wheelDelta;
            }

            return delta > 0 ? 1 : -1;
        }

        private void RemoteImage_SizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            // The cursor overlay and marker clip both depend on the image's size, so both are
            // recomputed.
            UpdateRemoteCursorOverlay();
            UpdateMarkerOverlayClip();
        }

        private void Window_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // In fullscreen, Escape only leaves fullscreen and is not forwarded. While a local
            // dialog or focused chat is open, keys stay local.
            if (TryHandleFullscreenEscape(e) || IsLocalDialogOpen())
            {
                return;
            }

            SendKey(e, true);
        }

        private bool TryHandleFullscreenEscape(KeyEventArgs e)
        {
            if (!_isFullscreen || GetEffectiveKey(e) != Key.Escape)
            {
                return false;
            }

            e.Handled = true;
            ExitFullscreen();
            return true;
        }

        /// <summary>
        /// Key releases are held back under the same local-dialog rule as key presses.
        /// </summary>
        private void Window_KeyUp(
            object sender,
            KeyEventArgs e)
        {
            if (IsLocalDialogOpen())
            {
                return;
            }

            SendKey(e, false);
        }

        private bool IsLocalDialogOpen()
        {
            // `&&` binds tighter than `||`, so this reads (overlay visible and not the
            // saved-screenshot notice) or password card visible or chat focused. The short saved
            // notice therefore does not block typing to the remote side.
            return DialogOverlay.Visibility == Visibility.Visible &&
                   _currentDialogType != "screenshot-saved" ||
                   SessionPasswordCard.Visibility == Visibility.Visible ||
                   (ChatPanel.Visibility == Visibility.Visible &&
                    ChatPanel.IsKeyboardFocusWithin);
        }

        private void SendChatMessage()
        {
            if (_session == null)
            {
                return;
            }

            // The text is trimmed, and whitespace-only input is not sent.
            var text = ChatInput.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }

            // On success the message is echoed locally and the box cleared. On failure the text
            // stays in the box for another try.
            if (_bridge.SendChat(_session.Id, text))
            {
                AddChatMessage(true, text);
                ChatInput.Text = string.Empty;
                ChatInput.Focus();
            }
            else
            {
                ShowToolbarActionFailure(
                    "Чат",
                    "Не удалось отправить сообщение.");
            }
        }

        /// <summary>
        /// Blank text is ignored. Adding a message also opens the chat panel and scrolls to the
        /// entry just added, the last one in the list.
        /// </summary>
        private void AddChatMessage(
            bool isLocal,
            string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            _viewModel.ChatMessages.Add(
                new ChatMessageModel
                {
                    IsLocal = isLocal,
                    Author = isLocal ? "Вы" : "Удалённый",
                    Text = text
                });
            ChatPanel.Visibility = Visibility.Visible;
            ChatList.ScrollIntoView(
                _viewModel.ChatMessages[_viewModel.ChatMessages.Count - 1]);
        }

        private void SaveScreenshotToPictures()
        {
            // Stops the timeout first, so it cannot report failure for a screenshot that has
            // arrived.
            StopScreenshotWait();
            // `Take` hands over the stored screenshot. Null means none is held for this session.
            var screenshot = _screenshotOwner?.Take();
            if (screenshot == null)
            {
                ShowDialog(
                    "notice-error",
                    "Скриншот",
                    "Нет сохранённого скриншота этого сеанса.",
                    false);
                return;
            }

            try
            {
                // Falls back to the user profile when the Pictures folder path is empty.
                var pictures = Environment.GetFolderPath(
                    Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrWhiteSpace(pictures))
                {
                    pictures = Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile);
                }

                var folder = Path.Combine(pictures, "DalraVio");
                Directory.CreateDirectory(folder);
                // The file name uses local time down to the second.
                var baseName = "DalraVio-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var path = Path.Combine(folder, baseName + ".png");
                // Never overwrites a file. Saves in the same second get -2, -3, …; for example
                // DalraVio-20240101-120000-2.png.
                var suffix = 2;
                while (File.Exists(path))
                {
                    path = Path.Combine(
                        folder,
                        baseName + "-" +
                            suffix.ToString() +
                            ".png");
                    suffix++;
                }

                ScreenshotOwner.SaveSnapshot(path, screenshot);
                ShowDialog(
                    "screenshot-saved",
                    "Скриншот",
                    Path.GetFileName(path) +
                        " сохранён в папку «Изображения\\DalraVio».",
                    false);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is SecurityException ||
                exception is ArgumentException ||
                exception is NotSupportedException)
            {
                ShowDialog(
                    "notice-error",
                    "Скриншот",
                    exception.Message,
                    false);
            }
        }

        /// <summary>
        /// Maps the changed button to its mask bit and sends it with the event type the caller
        /// gives: 1 for down, 2 for up. Buttons with no mapping (mask 0) are not sent.
        /// </summary>
        private void SendMouseButton(
            MouseButtonEventArgs e,
            int eventType)
        {
            var changedButtonMask = GetChangedMouseButtonMask(e.ChangedButton);
            if (changedButtonMask == 0)
            {
                return;
            }

            SendMouse(e, eventType, changedButtonMask, false);
        }
    }
}
