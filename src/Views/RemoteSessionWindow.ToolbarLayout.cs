/*
 * Lets the viewer ask the remote host for elevated rights and lays out the floating session
 * toolbar over the video area. An elevation request runs from a confirmation dialog through a
 * bridge call, stage journal entries and a set of pending fields. A timeout, a completion, a
 * rejection or a reset later clears those fields, and the completion and sending paths both
 * restore viewer control state. Toolbar placement lives in fields for open state, centering, left
 * and top that the pull tab, the grip drag and size changes update. Every toolbar change ends in
 * ApplySessionToolbarLayout, which clamps the bar inside VideoRoot, and a released drag saves the
 * placement to WpfWindowPlacementStore. Pointer movement over the toolbar magnifies the items near
 * the cursor.
 */
using DalraVio.Client.Wpf.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DalraVio.Client.Wpf.Views;

public partial class RemoteSessionWindow : UserControl
{
    /// <summary>
    /// Without a session, or when elevation is not allowed, the method only returns focus to the
    /// remote image. Otherwise the user confirms in a modal dialog before anything is sent.
    /// </summary>
    private void RequestElevation()
    {
        if (_session == null || !CanRequestElevation)
        {
            FocusRemoteImageIfActive();
            return;
        }

        var dialog = new ElevationRequestWindow
        {
            Owner = HostWindow
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as acceptance. Both
        // false and null take the cancel path.
        var accepted = dialog.ShowDialog() == true;
        if (!accepted)
        {
            WpfClientLog.Info("WPF elevation request cancelled by local user.");
            FocusRemoteImageIfActive();
            return;
        }

        // The session id is captured here so that the timeout and completion paths can check that
        // the same session is still current.
        var sessionId = _session.Id;
        _elevationStageJournal = ConnectionStageJournal.Create("viewer-elevation");
        _elevationAcknowledgedInJournal = false;
        // The "request-send" stage begins before the bridge call, so a false return can be
        // recorded against that stage. UseLogon selects between sending credentials and the direct
        // request.
        _elevationStageJournal.Begin("request-send");
        var elevationSent = dialog.UseLogon
            ? _bridge.ElevateWithLogon(sessionId, dialog.Username, dialog.Password)
            : _bridge.ElevateDirect(sessionId);
        // On a send failure the pending flag is never set and no timeout is scheduled. The journal
        // is failed and dropped, so a later request starts a new one.
        if (!elevationSent)
        {
            _elevationStageJournal.Fail(new InvalidOperationException(), null);
            _elevationStageJournal = null;
            ShowDialog("notice-error", "Повышенные права", "Не удалось отправить запрос на повышение прав.", false);
            return;
        }

        // Pending state is set only after a successful send. The journal then moves from the send
        // stage to waiting for the host's acknowledgement.
        _elevationRequestPending = true;
        _elevationStageJournal.Complete();
        _elevationStageJournal.Begin("host-acknowledgement");
        _elevationRequestSessionId = sessionId;
        _elevationRequestStartedUtc = DateTime.UtcNow;
        HideDialog();
        BeginUacElevationVideoRecovery(sessionId);
        // Viewer control is restored immediately, then twice more after a delay (500 ms and 1800
        // ms). The later passes can take effect after the elevation prompt has had time
        // to change the remote desktop.
        RestoreViewerControlState("uac-elevation-request-sent", true, true);
        QueueDelayedViewerControlRestore("uac-elevation-request-sent", 500, false, true);
        QueueDelayedViewerControlRestore("uac-elevation-request-sent", 1800, false, true);
        UpdateElevationButton();
        RefreshSessionOptionControls();
        // The timeout is scheduled last because its callback checks the pending fields set above.
        ScheduleElevationRequestTimeout(sessionId);
    }

    /// <summary>
    /// This is a fire-and-forget async void. After ElevationRequestTimeoutSeconds it posts its
    /// check back to the dispatcher, where the fields can be read on the UI thread. It returns
    /// without posting if the dispatcher is shutting down.
    /// </summary>
    private async void ScheduleElevationRequestTimeout(ulong sessionId)
    {
        await Task.Delay(TimeSpan.FromSeconds(ElevationRequestTimeoutSeconds));
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The timeout is ignored if the request already finished, the session changed, or the
            // pending request belongs to another session. For example, a request for session 5
            // followed by a reconnect to session 6 fails the _session.Id check. It is also ignored
            // while the portable service is running.
            if (!_elevationRequestPending
                || _session == null
                || _session.Id != sessionId
                || _elevationRequestSessionId != sessionId
                || _portableServiceRunning)
            {
                return;
            }

            CompleteElevationRequest("timeout", suppressAutoBlockInput: true);
        }));
    }

    /// <summary>
    /// Returns at once if no request is pending, so repeated completions are harmless. The journal
    /// is closed and dropped only when no host elevation takeover is active; otherwise it is left
    /// in place.
    /// </summary>
    private void CompleteElevationRequest(string reason, bool suppressAutoBlockInput)
    {
        if (!_elevationRequestPending)
        {
            return;
        }

        var sessionId = _elevationRequestSessionId;
        if (!IsHostElevationTakeoverActive())
        {
            // A "timeout" reason records a TimeoutException on the current stage. Any other reason
            // completes the stage and marks "request-completed".
            if (string.Equals(reason, "timeout", StringComparison.Ordinal))
            {
                _elevationStageJournal?.Fail(new TimeoutException(), "timeout");
            }
            else
            {
                _elevationStageJournal?.Complete();
                _elevationStageJournal?.Mark("request-completed");
            }

            _elevationStageJournal = null;
            _elevationAcknowledgedInJournal = false;
        }

        // The pending fields are cleared to the same idle values used by the reset and failure
        // paths. sessionId was read before this point, so the restore check below still has it.
        _elevationRequestPending = false;
        _elevationRequestSessionId = 0;
        _elevationRequestStartedUtc = DateTime.MinValue;
        // Remote elevation is marked active for the two named reasons or when the portable service
        // already runs. A plain "timeout" with no running service does not mark it.
        if (string.Equals(reason, "portable-service-running", StringComparison.Ordinal)
            || string.Equals(reason, "success-message", StringComparison.Ordinal)
            || _portableServiceRunning)
        {
            MarkRemoteElevationActive(reason);
        }

        HideDialog();
        // Restores run only if the request's session is still current. The reason is prefixed:
        // "timeout" becomes "uac-elevation-timeout", and a null reason becomes
        // "uac-elevation-completed".
        if (_session != null && _session.Id == sessionId)
        {
            var restoreReason = "uac-elevation-" + (reason ?? "completed");
            RestoreViewerControlState(restoreReason, suppressAutoBlockInput, true);
            QueueDelayedViewerControlRestore(restoreReason, 500, false, suppressAutoBlockInput);
            QueueDelayedViewerControlRestore(restoreReason, 1800, false, suppressAutoBlockInput);
        }

        UpdateElevationButton();
        RefreshSessionOptionControls();
        FocusRemoteImageIfActive();
    }

    /// <summary>
    /// Cancels both the elevation and the connection journals with OperationCanceledException and
    /// returns the pending fields to idle. It does not touch any UI.
    /// </summary>
    private void ResetElevationRequestState(string reason)
    {
        _elevationStageJournal?.Fail(new OperationCanceledException(), null);
        _elevationStageJournal = null;
        _elevationAcknowledgedInJournal = false;
        _connectionStageJournal?.Fail(new OperationCanceledException(), null);
        _connectionStageJournal = null;
        _elevationRequestPending = false;
        _elevationRequestSessionId = 0;
        _elevationRequestStartedUtc = DateTime.MinValue;
    }

    /// <summary>
    /// A rejection completes the journal with an "elevation-rejected" mark instead of failing it,
    /// and clears any host takeover. The portable-service flag is cleared only when peer SAS is not
    /// enabled. A null reason is logged as empty text.
    /// </summary>
    private void FailElevationRequest(string reason)
    {
        _elevationStageJournal?.Complete();
        _elevationStageJournal?.Mark("elevation-rejected");
        ClearHostElevationTakeover(reason);
        _elevationStageJournal = null;
        _elevationAcknowledgedInJournal = false;
        _elevationRequestPending = false;
        _elevationRequestSessionId = 0;
        _elevationRequestStartedUtc = DateTime.MinValue;
        if (!_peerSasEnabled)
        {
            _portableServiceRunning = false;
        }

        UpdateElevationButton();
        RefreshSessionOptionControls();
        WpfClientLog.Info("WPF elevation request rejected. reason=" + (reason ?? string.Empty));
    }

    /// <summary>
    /// Joins title and text with a space, treating null as empty, and lowercases the result
    /// invariantly. It returns true if any of three fixed word forms appears anywhere in that text.
    /// </summary>
    private static bool IsElevationRejectedMessage(string title, string text)
    {
        var combined = ((title ?? string.Empty) + " " + (text ?? string.Empty)).ToLowerInvariant();
        return combined.Contains("отклонил")
               || combined.Contains("отклонён")
               || combined.Contains("отклонен");
    }

    /// <summary>
    /// Works only in "rdp" session mode. If the bridge call fails, an error dialog is shown and
    /// focus is not moved.
    /// </summary>
    private void NewRdpMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null || _sessionMode != "rdp")
        {
            return;
        }

        if (!_bridge.NewRdp(_session.Id))
        {
            ShowDialog("notice-error", "RDP", "Не удалось открыть новый RDP-клиент.", false);
            return;
        }

        FocusRemoteImageIfActive();
    }

    private void CloseSessionButton_Click(object sender, RoutedEventArgs e)
    {
        RequestHostClose();
    }

    private void OnHeaderButtonPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// A double click toggles maximize. A single press drags the host window, and DragMove throws
    /// InvalidOperationException when the left button is no longer down, which is swallowed here.
    /// </summary>
    private void HeaderChromeBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var host = HostWindow;
        if (host == null)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleHostWindowState();
            e.Handled = true;
            return;
        }

        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                host.DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void QualityStatsToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _qualityStatusExpanded = !_qualityStatusExpanded;
        ApplyQualityStatusChrome();
    }

    private void MinimizeHostButton_Click(object sender, RoutedEventArgs e)
    {
        var host = HostWindow;
        if (host != null)
        {
            host.WindowState = WindowState.Minimized;
        }
    }

    private void MaximizeHostButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleHostWindowState();
    }

    private void CloseHostButton_Click(object sender, RoutedEventArgs e)
    {
        HostWindow?.Close();
    }

    /// <summary>
    /// Does nothing in fullscreen, so the maximize button and a header double click cannot change
    /// the window state there.
    /// </summary>
    private void ToggleHostWindowState()
    {
        var host = HostWindow;
        if (host == null || _isFullscreen)
        {
            return;
        }

        host.WindowState = host.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        ApplyHostChromeButtons();
    }

    /// <summary>
    /// Worked through the nested conditional, the header is visible only when the host is not a
    /// ViewerShellWindow and fullscreen is off. The window buttons panel is collapsed in every
    /// case. The toolbar layout is then reapplied.
    /// </summary>
    private void ApplyHostChromeButtons()
    {
        var shell = HostWindow as ViewerShellWindow;
        if (HeaderChromeBorder != null)
        {
            HeaderChromeBorder.Visibility = shell != null && !_isFullscreen
                ? Visibility.Collapsed
                : _isFullscreen
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }

        if (WindowButtonsPanel != null)
        {
            WindowButtonsPanel.Visibility = Visibility.Collapsed;
        }

        ApplySessionToolbarLayout();
    }

    /// <summary>
    /// Session statistics show only when the panel is expanded and a quality status has been
    /// received, meaning a timestamp other than MinValue and non-blank text. If the brush resource
    /// is missing, the button background stays as it was. The chevron turns 180 degrees when the
    /// panel is expanded.
    /// </summary>
    private void ApplyQualityStatusChrome()
    {
        if (StatusTextBlock != null)
        {
            var hasStats = _lastQualityStatusUtc != DateTime.MinValue
                           && !string.IsNullOrWhiteSpace(_lastQualityStatusText);
            StatusTextBlock.Visibility = _qualityStatusExpanded && hasStats
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (QualityStatsToggleButton != null)
        {
            QualityStatsToggleButton.ToolTip = _qualityStatusExpanded
                ? "Скрыть статистику сеанса"
                : "Показать статистику сеанса";
            var brushKey = _qualityStatusExpanded ? "AccentPressedBrush" : "AccentBrush";
            if (TryFindResource(brushKey) is Brush accentBrush)
            {
                QualityStatsToggleButton.Background = accentBrush;
            }
        }

        if (QualityChevronRotate != null)
        {
            QualityChevronRotate.Angle = _qualityStatusExpanded ? 180 : 0;
        }
    }

    /// <summary>
    /// A shell host never shows this control's own header and gets the flag through
    /// SetCustomChromeVisible instead. The method ends by reapplying the chrome buttons and the
    /// toolbar layout.
    /// </summary>
    private void SetCustomWindowChromeVisible(bool visible)
    {
        var hostIsShell = HostWindow is ViewerShellWindow;
        if (HeaderChromeBorder != null)
        {
            HeaderChromeBorder.Visibility = visible && !hostIsShell ? Visibility.Visible : Visibility.Collapsed;
        }

        if (HostWindow is ViewerShellWindow shell)
        {
            shell.SetCustomChromeVisible(visible);
        }

        ApplyHostChromeButtons();
    }

    private void RaiseSessionChromeChanged()
    {
        SessionChromeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With no stored placement the toolbar is centered, 16 from the top, and left holds -1 as the
    /// "centered" value. A negative stored left also forces centering: a stored left of -5 with
    /// centered false loads as centered with left -1.
    /// </summary>
    private void LoadToolbarPlacement()
    {
        if (!WpfWindowPlacementStore.TryReadToolbar(out var left, out var top, out var centered))
        {
            _toolbarCentered = true;
            _toolbarLeft = -1d;
            _toolbarTop = 16d;
            return;
        }

        _toolbarCentered = centered || left < 0d;
        _toolbarLeft = _toolbarCentered ? -1d : left;
        _toolbarTop = top;
    }

    /// <summary>
    /// Writes -1 as the left value when centered, so the stored pair follows the same rule
    /// LoadToolbarPlacement reads back.
    /// </summary>
    private void SaveToolbarPlacement()
    {
        WpfWindowPlacementStore.SaveToolbar(_toolbarCentered ? -1d : _toolbarLeft, _toolbarTop, _toolbarCentered);
    }

    private void VideoRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplySessionToolbarLayout();
    }

    /// <summary>
    /// This is a reentrancy guard. The update calls UpdateLayout and changes the toolbar's size and
    /// visibility, which can raise SessionToolbar_SizeChanged and call back in here. The nested
    /// call returns at once, and finally resets the flag even if the update throws.
    /// </summary>
    private void ApplySessionToolbarLayout()
    {
        if (_applyingToolbarLayout)
        {
            return;
        }

        _applyingToolbarLayout = true;
        try
        {
            UpdateSessionToolbarLayout();
        }
        finally
        {
            _applyingToolbarLayout = false;
        }
    }

    private void SessionToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplySessionToolbarLayout();
    }

    /// <summary>
    /// Computes visibility for the toolbar, the pull tab and the snap guide, then places the bar
    /// clamped inside VideoRoot and writes the clamped position back to the placement fields.
    /// </summary>
    private void UpdateSessionToolbarLayout()
    {
        if (VideoRoot == null || SessionToolbarBorder == null)
        {
            return;
        }

        var w = VideoRoot.ActualWidth;
        var h = VideoRoot.ActualHeight;
        // "Too small" applies only once a width is known. A width of 0 before the first layout
        // never counts, while 1024×100 does because its height is under 120. The event and the
        // shell are notified only when the value changes.
        var tooSmall = w > 0d && (w < 800d || h < 120d);
        if (tooSmall != _toolbarTooSmall)
        {
            _toolbarTooSmall = tooSmall;
            ToolbarTooSmallChanged?.Invoke(this, EventArgs.Empty);
            if (HostWindow is ViewerShellWindow shell)
            {
                shell.SetToolbarTooSmall(tooSmall);
            }
        }

        var overlaysOpen = HostWindow is ViewerShellWindow viewerHostShell && viewerHostShell.OverlaysOpen;
        var passwordOverlayOpen = SessionPasswordCard != null && SessionPasswordCard.Visibility == Visibility.Visible;
        // In fullscreen the bar shows only while peeking; otherwise it shows only when open. The
        // pull tab is always hidden in fullscreen.
        var hidden = tooSmall || overlaysOpen || passwordOverlayOpen || (_isFullscreen ? !_fullscreenPeek : !_toolbarOpen);
        var tabHidden = _isFullscreen || tooSmall || overlaysOpen || passwordOverlayOpen;
        var capInset = CaptionOverlayInset();

        if (ToolbarPullTab != null)
        {
            ToolbarPullTab.Visibility = tabHidden ? Visibility.Collapsed : Visibility.Visible;
            ToolbarPullTab.ToolTip = _toolbarOpen ? "Скрыть меню сеанса" : "Показать меню сеанса";
            if (ToolbarPullChevron != null)
            {
                ToolbarPullChevron.Data = Geometry.Parse(_toolbarOpen ? "M6,15 L12,9 L18,15" : "M6,9 L12,15 L18,9");
            }

            if (!tabHidden)
            {
                // The tab is centered horizontally, and its left edge is clamped to 0 when the
                // host is narrower than the tab.
                Canvas.SetLeft(ToolbarPullTab, Math.Max(0d, (w - ToolbarPullTab.Width) / 2d));
                Canvas.SetTop(ToolbarPullTab, capInset);
            }
        }

        if (ToolbarSnapGuide != null)
        {
            ToolbarSnapGuide.Visibility = _toolbarSnapGuide && !hidden
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (_toolbarSnapGuide)
            {
                Canvas.SetLeft(ToolbarSnapGuide, Math.Max(0d, w / 2d - 13d));
                Canvas.SetTop(ToolbarSnapGuide, 0d);
                ToolbarSnapGuide.Height = Math.Max(0d, h);
                if (ToolbarSnapLine != null)
                {
                    ToolbarSnapLine.Height = Math.Max(0d, h);
                }
            }
        }

        SessionToolbarBorder.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        // A hidden bar has its magnification reset without animation and the resolution popup
        // closed, so nothing stays scaled or open behind it.
        if (hidden)
        {
            UpdateSessionToolbarDockScale(null, animate: false);
            if (ResolutionPopup != null)
            {
                ResolutionPopup.IsOpen = false;
            }

            return;
        }

        // UpdateLayout forces a measure so ActualWidth reflects the current items. Before the
        // first layout the sizes are 0, so the 760×53 fallbacks are used.
        SessionToolbarBorder.UpdateLayout();
        var barW = SessionToolbarBorder.ActualWidth;
        var barH = SessionToolbarBorder.ActualHeight;
        if (barW < 1d)
        {
            barW = 760d;
        }

        if (barH < 1d)
        {
            barH = 53d;
        }

        // packedW excludes the padding that magnification adds, so centering does not drift while
        // items grow. With w 1280, barW 800 and padding 20 per side: packedW is 760, desiredLeft
        // is 260, and pos.X stays 260. outerPos.X is then 240, so the padded bar is still
        // centered.
        var pad = SessionToolbarContentBorder.Padding;
        var packedW = barW - pad.Left - pad.Right;
        var desiredLeft = _toolbarCentered
            ? Math.Round((w - packedW) / 2d)
            : _toolbarLeft;
        // A fullscreen peek always sits 16 from the top, ignoring the stored top.
        var desiredTop = _isFullscreen && _fullscreenPeek
            ? 16
            : (_toolbarTop + capInset);
        var pos = ClampToolbar(desiredLeft, desiredTop, w, h, packedW, barH, capInset);
        var outerPos = ClampToolbar(pos.X - pad.Left, desiredTop, w, h, barW, barH, capInset);
        // The clamped values are written back, so a shrink that pushes the bar inward stays in
        // effect. Top is not written during a peek, so the fixed peek position never replaces the
        // stored top.
        if (!_toolbarCentered)
        {
            _toolbarLeft = pos.X;
        }

        if (!_isFullscreen || !_fullscreenPeek)
        {
            _toolbarTop = outerPos.Y - capInset;
        }

        Canvas.SetLeft(SessionToolbarBorder, outerPos.X);
        Canvas.SetTop(SessionToolbarBorder, outerPos.Y);
        ClipSessionToolbar();
        ApplyToolbarSnapChrome();
        SessionToolbarFrost?.RefreshMap();
    }

    /// <summary>
    /// Every caller adds or subtracts this value. With 0, toolbar tops are measured straight from
    /// VideoRoot's top edge.
    /// </summary>
    private double CaptionOverlayInset()
    {
        return 0d;
    }

    /// <summary>
    /// Keeps an 8-pixel margin on all sides, and minTop can raise the top limit above 8. When the
    /// host is narrower than the bar, maxLeft falls back to 8 and the bar pins there. For example,
    /// hostW 700 and barW 760 give max(8, -68) = 8.
    /// </summary>
    private static Point ClampToolbar(double left, double top, double hostW, double hostH, double barW, double barH, double minTop = 8)
    {
        var safeTop = Math.Max(8d, minTop);
        var maxLeft = Math.Max(8d, hostW - barW - 8d);
        var maxTop = Math.Max(safeTop, hostH - barH - 8d);
        return new Point(
            Math.Max(8d, Math.Min(left, maxLeft)),
            Math.Max(safeTop, Math.Min(top, maxTop)));
    }

    private void SessionToolbar_MouseMove(object sender, MouseEventArgs e)
    {
        if (SessionToolbarItems == null)
        {
            return;
        }

        // The pointer is taken relative to SessionToolbarItems, the same space as the layout slots
        // used to find each item's center.
        ApplySessionToolbarDockScale(e.GetPosition(SessionToolbarItems));
    }

    private void SessionToolbar_MouseLeave(object sender, MouseEventArgs e)
    {
        ApplySessionToolbarDockScale(null);
    }

    /// <summary>
    /// Forces every Image anywhere under the toolbar items to a 36×36 uniform, centered box.
    /// </summary>
    private void FitToolbarIcons()
    {
        if (SessionToolbarItems == null)
        {
            return;
        }

        foreach (var image in FindVisualChildren<Image>(SessionToolbarItems))
        {
            image.Width = 36d;
            image.Height = 36d;
            image.Stretch = Stretch.Uniform;
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// A lazy, depth-first, pre-order walk. The parent itself is never yielded, and a null parent
    /// gives an empty sequence.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null)
        {
            yield break;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Removes any clip on the outer border and rounds the backdrop's corners with a radius of
    /// min(26, height/2). A height of 53 gives 26, and a height of 40 gives 20, a full pill. A zero
    /// size leaves the existing backdrop clip untouched.
    /// </summary>
    private void ClipSessionToolbar()
    {
        if (SessionToolbarBorder == null)
        {
            return;
        }

        SessionToolbarBorder.Clip = null;

        var clipW = SessionToolbarBackdropClip.ActualWidth;
        var clipH = SessionToolbarBackdropClip.ActualHeight;
        if (clipW > 0 && clipH > 0)
        {
            var radius = Math.Min(26d, clipH / 2);
            SessionToolbarBackdropClip.Clip = new RectangleGeometry(new Rect(0, 0, clipW, clipH), radius, radius);
        }
    }

    private void SessionToolbarBackdrop_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClipSessionToolbar();
    }

    private void ApplySessionToolbarDockScale(Point? pointer)
    {
        // While dragging, pointer-driven magnification is ignored, but a null pointer, which
        // resets the scale, still passes.
        if (_toolbarDragging && pointer.HasValue)
        {
            return;
        }

        UpdateSessionToolbarDockScale(pointer, animate: true);
    }

    private void UpdateSessionToolbarDockScale(Point? pointer, bool animate)
    {
        if (SessionToolbarItems == null)
        {
            return;
        }

        // The grip, hidden items and items that have not been laid out are left out of
        // magnification.
        var items = SessionToolbarItems.Children
            .OfType<FrameworkElement>()
            .Where(element => element.Name != "ToolbarGrip" && element.Visibility == Visibility.Visible && element.ActualWidth > 0)
            .ToArray();
        var widths = new double[items.Length];
        var targets = new double[items.Length];
        for (var index = 0; index < items.Length; index++)
        {
            var element = items[index];
            var target = 1d;
            if (pointer.HasValue)
            {
                var slot = LayoutInformation.GetLayoutSlot(element);
                var center = slot.X + element.Margin.Left + element.ActualWidth / 2d;
                var distance = Math.Abs(pointer.Value.X - center);
                // Within 96 pixels the scale is 1 + 0.5·cos²(d/96·π/2): 1.5 at d=0, 1.25 at d=48,
                // and 1 from 96 onward. widths[] holds each item's extra width, so a 40-pixel item
                // at 1.5 adds 20.
                if (distance < 96d)
                {
                    var falloff = Math.Cos(distance / 96d * Math.PI / 2d);
                    target += 0.5 * falloff * falloff;
                }
            }

            targets[index] = target;
            widths[index] = element.ActualWidth * (target - 1d);
        }

        // Half of the total extra width goes to each side as padding so the bar grows
        // symmetrically. The grip moves left by the same half, keeping it at the grown content's
        // left edge.
        var halfCompensation = widths.Sum() / 2d;
        var padding = new Thickness(halfCompensation, 0d, halfCompensation, 0d);
        if (animate)
        {
            SessionToolbarContentBorder.BeginAnimation(
                Border.PaddingProperty,
                new ThicknessAnimation(padding, TimeSpan.FromMilliseconds(120d))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }
        else
        {
            // An active animation would override a locally set value, so it is removed before
            // Padding is set directly.
            SessionToolbarContentBorder.BeginAnimation(Border.PaddingProperty, null);
            SessionToolbarContentBorder.Padding = padding;
        }

        var gripTransform = ToolbarGrip.RenderTransform as TranslateTransform;
        if (gripTransform == null)
        {
            gripTransform = new TranslateTransform();
            ToolbarGrip.RenderTransform = gripTransform;
        }
        AnimateToolbarValue(gripTransform, TranslateTransform.XProperty, -halfCompensation, animate);
        var nextLeft = -halfCompensation;
        for (var index = 0; index < items.Length; index++)
        {
            var element = items[index];
            // An existing transform is reused only if it is a two-child group. The casts below
            // rely on the order Scale then Translate.
            if (!(element.RenderTransform is TransformGroup transform) || transform.Children.Count != 2)
            {
                transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform());
                transform.Children.Add(new TranslateTransform());
                element.RenderTransform = transform;
            }

            element.RenderTransformOrigin = new Point(0.5, 1);
            var scale = (ScaleTransform)transform.Children[0];
            var translate = (TranslateTransform)transform.Children[1];
            AnimateToolbarValue(scale, ScaleTransform.ScaleXProperty, targets[index], animate);
            AnimateToolbarValue(scale, ScaleTransform.ScaleYProperty, targets[index], animate);
            // Each scaled item grows about its bottom center and is shifted so that neighbors stay
            // edge to edge. For two 40-pixel items at 1.5 and 1.25 (widths 20 and 10, half 15),
            // the shifts are -5 and +10. The row then spans -15 to +15, which matches the padding.
            AnimateToolbarValue(translate, TranslateTransform.XProperty, nextLeft + widths[index] / 2d, animate);
            nextLeft += widths[index];
            // The Z index is 100 at rest and up to 150 when magnified, so larger items draw over
            // their neighbors.
            Panel.SetZIndex(element, (int)Math.Round(targets[index] * 100d));
        }
    }

    /// <summary>
    /// Without animation, any running animation is cleared before the value is set, or it would
    /// mask the new value. With animation, the value eases out over 120 ms from its current value.
    /// </summary>
    private static void AnimateToolbarValue(Animatable target, DependencyProperty property, double value, bool animate = true)
    {
        if (!animate)
        {
            target.BeginAnimation(property, null);
            target.SetValue(property, value);
            return;
        }

        target.BeginAnimation(property, new DoubleAnimation(
            value,
            TimeSpan.FromMilliseconds(120d))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Each call makes the bar visible and fully opaque. Filled clears the local Fill so the style
    /// or default fill applies again. Unfilled draws a transparent fill with a fixed-color 1.3
    /// outline.
    /// </summary>
    private static void PaintQualityBar(Path? bar, bool filled)
    {
        if (bar == null)
        {
            return;
        }

        bar.Visibility = Visibility.Visible;
        bar.Opacity = 1.0;
        if (filled)
        {
            bar.ClearValue(Shape.FillProperty);
            bar.Stroke = Brushes.Transparent;
            bar.StrokeThickness = 0;
        }
        else
        {
            bar.Fill = Brushes.Transparent;
            bar.Stroke = new SolidColorBrush(Color.FromRgb(0x6B, 0x57, 0xE0));
            bar.StrokeThickness = 1.3;
        }
    }

    private void ToolbarPullTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled so routing stops here. When the area is too small the tab
        // only closes the toolbar and never opens it.
        e.Handled = true;
        if (_toolbarTooSmall)
        {
            _toolbarOpen = false;
            ApplySessionToolbarLayout();
            return;
        }

        _toolbarOpen = !_toolbarOpen;
        ApplySessionToolbarLayout();
    }

    private void ToolbarGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Magnification is reset without animation first, so padding is 0 and the measured width
        // matches packedW, the width the layout centers with.
        UpdateSessionToolbarDockScale(null, animate: false);
        _toolbarDragging = true;
        _toolbarGlued = _toolbarCentered;
        _toolbarSnapGuide = _toolbarCentered;
        SessionToolbarBorder.UpdateLayout();
        var barW = SessionToolbarBorder.ActualWidth > 0 ? SessionToolbarBorder.ActualWidth : 760;
        var hostW = VideoRoot.ActualWidth;
        // A centered toolbar stores left as -1, so its start left is recomputed from the centering
        // formula. A NaN Canvas position falls back to 8 and 16.
        _toolbarDragStartLeft = _toolbarCentered ? Math.Round((hostW - barW) / 2d) : Canvas.GetLeft(SessionToolbarBorder);
        _toolbarDragStartTop = Canvas.GetTop(SessionToolbarBorder);
        if (double.IsNaN(_toolbarDragStartLeft))
        {
            _toolbarDragStartLeft = 8;
        }

        if (double.IsNaN(_toolbarDragStartTop))
        {
            _toolbarDragStartTop = 16;
        }

        _toolbarDragOrigin = e.GetPosition(VideoRoot);
        AttachToolbarDragHooks();
        // Capture with SubTree on VideoRoot keeps move and release events arriving when the
        // pointer leaves the grip.
        Mouse.Capture(VideoRoot ?? (IInputElement)this, CaptureMode.SubTree);
        if (ToolbarGrip != null)
        {
            ToolbarGrip.Cursor = Cursors.SizeAll;
        }

        ApplySessionToolbarLayout();
    }

    /// <summary>
    /// A flag makes attaching idempotent, and DetachToolbarDragHooks mirrors it. Preview handlers
    /// on both VideoRoot and the host window see moves and the release before child elements do.
    /// </summary>
    private void AttachToolbarDragHooks()
    {
        if (_toolbarDragHooked)
        {
            return;
        }

        _toolbarDragHooked = true;
        if (VideoRoot != null)
        {
            VideoRoot.PreviewMouseMove += ToolbarDrag_PreviewMouseMove;
            VideoRoot.PreviewMouseLeftButtonUp += ToolbarDrag_PreviewMouseLeftButtonUp;
        }

        if (HostWindow != null)
        {
            HostWindow.PreviewMouseMove += ToolbarDrag_PreviewMouseMove;
            HostWindow.PreviewMouseLeftButtonUp += ToolbarDrag_PreviewMouseLeftButtonUp;
        }
    }

    private void DetachToolbarDragHooks()
    {
        if (!_toolbarDragHooked)
        {
            return;
        }

        _toolbarDragHooked = false;
        if (VideoRoot != null)
        {
            VideoRoot.PreviewMouseMove -= ToolbarDrag_PreviewMouseMove;
            VideoRoot.PreviewMouseLeftButtonUp -= ToolbarDrag_PreviewMouseLeftButtonUp;
        }

        if (HostWindow != null)
        {
            HostWindow.PreviewMouseMove -= ToolbarDrag_PreviewMouseMove;
            HostWindow.PreviewMouseLeftButtonUp -= ToolbarDrag_PreviewMouseLeftButtonUp;
        }
    }

    private void ToolbarDrag_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        ToolbarGrip_MouseMove(sender, e);
    }

    private void ToolbarDrag_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ToolbarGrip_MouseLeftButtonUp(sender, e);
    }

    /// <summary>
    /// Converts pointer travel since the press into a clamped left and top. The bar snaps to the
    /// center with hysteresis: it glues within 8 pixels and stays glued up to 14. At an offset of
    /// 10, a free bar stays free and a glued one stays glued.
    /// </summary>
    private void ToolbarGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_toolbarDragging)
        {
            return;
        }

        var pos = e.GetPosition(VideoRoot!);
        var dx = pos.X - _toolbarDragOrigin.X;
        var dy = pos.Y - _toolbarDragOrigin.Y;
        var barW = SessionToolbarBorder.ActualWidth > 0 ? SessionToolbarBorder.ActualWidth : 760;
        var barH = SessionToolbarBorder.ActualHeight > 0 ? SessionToolbarBorder.ActualHeight : 53;
        var hostW = VideoRoot.ActualWidth;
        var hostH = VideoRoot.ActualHeight;
        var toolbarCenter = _toolbarDragStartLeft + dx + barW / 2d;
        var mainCenter = hostW / 2d;
        var distance = Math.Abs(toolbarCenter - mainCenter);
        _toolbarGlued = _toolbarGlued ? distance <= 14 : distance <= 8;
        _toolbarSnapGuide = _toolbarGlued;
        _toolbarCentered = _toolbarGlued;
        var capInset = CaptionOverlayInset();
        var clamped = ClampToolbar(
            _toolbarGlued ? Math.Round((hostW - barW) / 2d) : _toolbarDragStartLeft + dx,
            _toolbarDragStartTop + dy,
            hostW,
            hostH,
            barW,
            barH,
            capInset);
        // A glued bar stores -1 as its left, matching the centered rule. Top is stored without the
        // caption inset so it can be added back in the layout.
        _toolbarLeft = _toolbarGlued ? -1 : clamped.X;
        _toolbarTop = clamped.Y - capInset;

        ApplySessionToolbarLayout();
    }

    /// <summary>
    /// Ends the drag: hides the guide, removes the hooks, releases capture, saves the placement and
    /// lays out once more.
    /// </summary>
    private void ToolbarGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_toolbarDragging)
        {
            return;
        }

        _toolbarDragging = false;
        _toolbarSnapGuide = false;
        DetachToolbarDragHooks();
        if (Mouse.Captured != null)
        {
            Mouse.Capture(null);
        }

        SaveToolbarPlacement();
        ApplySessionToolbarLayout();
    }
}
