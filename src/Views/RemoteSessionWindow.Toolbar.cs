/*
 * Builds and refreshes the remote-session window's toolbar state: codec marks, view-style and
 * resolution controls, the monitor badge, elevation and command-line buttons, and the direct/relay
 * transport badge. The resolution popup works on a snapshot list, `_activeResolutionOptions`,
 * which `PrepareResolutionPopup` must fill before the slider, ticks or the apply step read it. The
 * list merges display-reported modes, the current and original display size, any pending request,
 * the decoded frame size, peer options and, for Windows peers, a fallback table capped at the
 * display size. It is deduplicated and sorted by pixel count. A successful apply stores
 * `_pendingRemoteWidth`/`_pendingRemoteHeight`, which then take first priority in labels, index
 * lookup and the "already current" check. Relay badge text prefers a server-given friendly name
 * and otherwise shortens the endpoint host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views;

public partial class RemoteSessionWindow
{
    /// <summary>
    /// Returns a size-by-size path stretched uniformly with a fixed fill, whose geometry depends on
    /// the codec. Only the four cases below get their own shape. Any other value, including "h265"
    /// or null, gets the default shape.
    /// </summary>
    private static System.Windows.FrameworkElement CreateCodecMark(string codec, double size)
    {
        var path = new System.Windows.Shapes.Path
        {
            Width = size,
            Height = size,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 87, 224))
        };

        // Matching is ordinal and case-sensitive, so "AV1" or "H264" take the default branch.
        switch (codec)
        {
            case "av1":
                path.Data = System.Windows.Media.Geometry.Parse("M8,2 L14,14 L2,14 Z");
                break;
            case "h264":
                path.Data = System.Windows.Media.Geometry.Parse("M3,3 H13 V13 H3 Z");
                break;
            case "vp9":
                path.Data = System.Windows.Media.Geometry.Parse("M8,2 L14,8 L8,14 L2,8 Z");
                break;
            case "vp8":
                path.Data = System.Windows.Media.Geometry.Parse("M8,3 A5,5 0 1 1 8,13 A5,5 0 1 1 8,3 Z");
                break;
            default:
                path.Data = System.Windows.Media.Geometry.Parse("M8,1 L14,4.5 L14,11.5 L8,15 L2,11.5 L2,4.5 Z");
                break;
        }

        return path;
    }

    /// <summary>
    /// Only the exact value "stretch" selects the stretch label, tooltip and icon. Any other
    /// `ViewStyle`, including null, shows the fit variant. The early return lets the method be
    /// called while the named elements are still null.
    /// </summary>
    private void UpdateResolutionModeButton()
    {
        if (ResolutionModeTextBlock == null)
        {
            return;
        }

        if (_viewModel.ViewStyle == "stretch")
        {
            ResolutionModeTextBlock.Text = "Растянуть";
            ResolutionModeButton.ToolTip = "Масштаб: растянуть";
            ResolutionModeIconPath.Data = Geometry.Parse(
                "M3,3 L8,3 L8,5 L6.4,5 L9,7.6 L7.6,9 L5,6.4 L5,8 L3,8 Z " +
                "M12,3 L17,3 L17,8 L15,8 L15,6.4 L12.4,9 L11,7.6 L13.6,5 L12,5 Z " +
                "M3,12 L5,12 L5,13.6 L7.6,11 L9,12.4 L6.4,15 L8,15 L8,17 L3,17 Z " +
                "M15,12 L17,12 L17,17 L12,17 L12,15 L13.6,15 L11,12.4 L12.4,11 L15,13.6 Z");
        }
        else
        {
            ResolutionModeTextBlock.Text = "Вписать";
            ResolutionModeButton.ToolTip = "Масштаб: вписать в окно";
            ResolutionModeIconPath.Data = Geometry.Parse(
                "M12.2,3.6 L16.4,3.6 L16.4,7.8 M16.4,3.6 L11,9 M7.8,16.4 L3.6,16.4 L3.6,12.2 M3.6,16.4 L9,11");
        }
    }

    private void UpdateResolutionChangeButton()
    {
        if (ResolutionChangeButton == null)
        {
            return;
        }

        // Options are rebuilt on every call rather than read from the popup snapshot, so the
        // enabled state follows the latest display and frame data.
        var resolutions = GetCurrentResolutionOptions();
        // Needs a session, an interactive session, a non-negative display index and at least two
        // options. With a single option there is nothing to switch to.
        var canChange = _session != null
            && IsInteractiveSession
            && _viewModel.CurrentDisplayIndex >= 0
            && resolutions.Count > 1;

        ResolutionChangeButton.IsEnabled = canChange;
        // A disabled button stays visible but dimmed, and its tooltip explains that changing is
        // unavailable.
        ResolutionChangeButton.Opacity = canChange ? 1.0 : 0.45;
        ResolutionChangeButton.ToolTip = canChange
            ? "Разрешение удалённого экрана: " + GetCurrentResolutionLabel()
            : "Смена разрешения недоступна для текущего экрана";
    }

    private bool PrepareResolutionPopup()
    {
        // Snapshots the options so slider indexes stay stable while the popup is open, even if
        // display data changes meanwhile.
        _activeResolutionOptions = GetCurrentResolutionOptions();
        // Returning false tells the caller not to open the popup when there is no session or at
        // most one option.
        if (_session == null || _activeResolutionOptions.Count <= 1)
        {
            return false;
        }

        var currentIndex = FindCurrentResolutionIndex(_activeResolutionOptions);
        // The flag is raised while range and value are written programmatically, so slider-change
        // handling that honours it does not mistake these writes for a user choice. The finally
        // block clears it even if a write throws.
        _suppressResolutionSliderChange = true;
        try
        {
            ResolutionSlider.Minimum = 0d;
            // Slider positions map one-to-one onto list indexes. For example, five options give a
            // range of 0 to 4 with step 1.
            ResolutionSlider.Maximum = _activeResolutionOptions.Count - 1;
            ResolutionSlider.TickFrequency = 1d;
            ResolutionSlider.Value = currentIndex;
        }
        finally
        {
            _suppressResolutionSliderChange = false;
        }

        UpdateResolutionPopupValue();
        return true;
    }

    private void UpdateResolutionPopupValue()
    {
        var selected = GetSelectedResolutionOption();
        // Ticks are rebuilt before the null check, so the canvas is cleared or redrawn even when
        // there is nothing to select.
        RebuildResolutionTicks();
        if (selected == null)
        {
            ResolutionPopupValueTextBlock.Text = "Нет доступных режимов";
            ResolutionApplyButton.IsEnabled = false;
            return;
        }

        ResolutionPopupValueTextBlock.Text = selected.Label;
        ResolutionApplyButton.Content = "Применить";
        // Apply is enabled only with a live session and a selection whose width and height are
        // both positive.
        ResolutionApplyButton.IsEnabled = _session != null && selected.Width > 0 && selected.Height > 0;
    }

    private void RebuildResolutionTicks()
    {
        if (ResolutionTickCanvas == null)
        {
            return;
        }

        ResolutionTickCanvas.Children.Clear();
        var count = _activeResolutionOptions == null ? 0 : _activeResolutionOptions.Count;
        var width = ResolutionTickCanvas.ActualWidth;
        // Draws nothing for fewer than two options, or before the canvas has a measured width.
        // `OnResolutionTickCanvasSizeChanged` redraws once layout provides one.
        if (count < 2 || width <= 0.0)
        {
            return;
        }

        // Rounding matches `GetSelectedResolutionOption`, so the highlighted ticks agree with the
        // selected option.
        var selectedIndex = (int)Math.Round(ResolutionSlider.Value);
        for (var index = 0; index < count; index++)
        {
            var tick = new System.Windows.Shapes.Ellipse
            {
                Width = 2d,
                Height = 2d
            };
            // Resource references keep the brushes in step with theme resources. Ticks up to and
            // including the selected index use the "on" brush.
            tick.SetResourceReference(
                System.Windows.Shapes.Shape.FillProperty,
                index <= selectedIndex ? "ViewerMenuTickOnFillBrush" : "TextTertiaryBrush");
            // Spaces the dots evenly across the width and subtracts 1 to centre each 2-pixel dot.
            // For width 200 and count 5, the left edges are -1, 49, 99, 149 and 199.
            System.Windows.Controls.Canvas.SetLeft(
                tick,
                index * width / (count - 1) - 1d);
            ResolutionTickCanvas.Children.Add(tick);
        }
    }

    private void OnResolutionTickCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RebuildResolutionTicks();
    }

    private void OnResolutionPopupOpened(object sender, EventArgs e)
    {
        // While the popup is open, the button ignores hit testing and takes selected-state brushes
        // through resource references.
        ResolutionChangeButton.IsHitTestVisible = false;
        ResolutionChangeButton.SetResourceReference(Control.BackgroundProperty, "ViewerTabSelectedBrush");
        ResolutionChangeButton.SetResourceReference(Control.BorderBrushProperty, "ViewerToolbarStrokeBrush");
        ResolutionChangeButton.SetResourceReference(Control.ForegroundProperty, "ToolbarIconHoverBrush");
    }

    private void OnResolutionPopupClosed(object sender, EventArgs e)
    {
        // `ClearValue` drops the local values set on open, so the style's own values apply again
        // instead of fixed replacements.
        ResolutionChangeButton.ClearValue(UIElement.IsHitTestVisibleProperty);
        ResolutionChangeButton.ClearValue(Control.BackgroundProperty);
        ResolutionChangeButton.ClearValue(Control.BorderBrushProperty);
        ResolutionChangeButton.ClearValue(Control.ForegroundProperty);
    }

    private void ApplySelectedRemoteResolution()
    {
        var selected = GetSelectedResolutionOption();
        // With no session or no selection, the popup just closes and no request is sent.
        if (_session == null || selected == null)
        {
            ResolutionPopup.IsOpen = false;
            return;
        }

        // Choosing the size already pending, or the display's current size, closes the popup
        // without calling the bridge.
        if (IsRequestedOrCurrentRemoteResolution(selected.Width, selected.Height))
        {
            ResolutionPopup.IsOpen = false;
            return;
        }

        // On failure the popup stays open and the pending size is left unchanged, so the user can
        // pick again.
        if (!_bridge.ChangeResolution(_session.Id, _viewModel.CurrentDisplayIndex, selected.Width, selected.Height))
        {
            ShowToolbarActionFailure(
                "Разрешение",
                "Не удалось изменить разрешение удалённого экрана.");
            return;
        }

        // Recording the request makes later option lists include it, puts the slider on it, and
        // makes a repeat apply of the same size a no-op.
        _pendingRemoteWidth = selected.Width;
        _pendingRemoteHeight = selected.Height;
        ResolutionPopup.IsOpen = false;
        // This tooltip holds until the next `UpdateResolutionChangeButton`, which shows the
        // pending size as the current label.
        ResolutionChangeButton.ToolTip = "Запрошено разрешение: " + selected.Label;
    }

    private void ResetVideoSurfaceAfterRemoteGeometryChange()
    {
        // Clears every per-frame counter, buffer, size and recovery timer, so the next frame after
        // a geometry change is handled as a first frame. `DateTime.MinValue` marks the timers as
        // never set.
        _hasRenderedFrame = false;
        _lastRenderedFrameSequence = 0;
        _lastRustFrameSequence = 0;
        _frameCopyBuffer = null;
        _videoBitmap = null;
        _frameWidth = 0;
        _frameHeight = 0;
        _lastFrameReceivedUtc = DateTime.MinValue;
        _lastVideoRefreshRequestUtc = DateTime.MinValue;
        _lastVideoReconnectRequestUtc = DateTime.MinValue;
        _lastVideoRecoverLimitLogUtc = DateTime.MinValue;
        _videoRefreshRequestsSinceFrame = 0;
        _videoReconnectAttemptsSinceFrame = 0;
        // Drops the old image and shows the placeholder until a frame at the new size arrives.
        RemoteImage.Source = null;
        ApplyViewStyle();
        PlaceholderPanel.Visibility = Visibility.Visible;
        // Invalidates measure and arrange on both elements, then forces a synchronous layout so
        // sizes based on the old frame are not kept.
        VideoRoot.InvalidateMeasure();
        VideoRoot.InvalidateArrange();
        RemoteImage.InvalidateMeasure();
        RemoteImage.InvalidateArrange();
        RemoteImage.UpdateLayout();
    }

    private void RequestGeometryChangeVideoRefresh()
    {
        // Does nothing without a session or a video surface.
        if (_session == null || !HasVideoSurface)
        {
            return;
        }

        var displayIndex = _viewModel.CurrentDisplayIndex;
        // The decoder reset is requested before the refresh, and both results are only logged. A
        // false from either call does not stop the other or change state.
        var decoderReset = _bridge.ResetDecoder(_session.Id, displayIndex);
        var refreshRequested = _bridge.RefreshVideo(_session.Id, displayIndex);
        // The refresh time is stamped even when the bridge reports failure.
        _lastVideoRefreshRequestUtc = DateTime.UtcNow;
        WpfClientLog.Info(
            "WPF geometry-change video refresh. display=" + displayIndex +
            ", resetDecoder=" + decoderReset +
            ", refresh=" + refreshRequested);
    }

    private RemoteResolutionModel GetSelectedResolutionOption()
    {
        if (_activeResolutionOptions == null || _activeResolutionOptions.Count == 0)
        {
            return null;
        }

        // `Math.Round` rounds half to even, so 0.5 gives 0 and 1.5 gives 2. The clamp keeps any
        // slider value inside the list. For example, three options with a value of 2.6 round to 3
        // and are clamped to 2.
        var index = (int)Math.Round(ResolutionSlider.Value);
        index = Math.Max(0, Math.Min(_activeResolutionOptions.Count - 1, index));
        return _activeResolutionOptions[index];
    }

    private List<RemoteResolutionModel> GetCurrentResolutionOptions()
    {
        // Sources are added in any order, since the final sort decides positions.
        // `ContainsResolution` keeps each width/height pair only once.
        var result = new List<RemoteResolutionModel>();
        var display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
        if (display != null)
        {
            foreach (var resolution in display.Resolutions)
            {
                // Display modes with a null entry or a non-positive side are skipped.
                if (resolution == null || resolution.Width <= 0 || resolution.Height <= 0)
                {
                    continue;
                }

                if (!ContainsResolution(result, resolution.Width, resolution.Height))
                {
                    result.Add(new RemoteResolutionModel
                    {
                        Width = resolution.Width,
                        Height = resolution.Height
                    });
                }
            }

            if (display.Width > 0 && display.Height > 0
                && !ContainsResolution(result, display.Width, display.Height))
            {
                result.Add(new RemoteResolutionModel { Width = display.Width, Height = display.Height });
            }

            if (display.OriginalWidth > 0 && display.OriginalHeight > 0
                && !ContainsResolution(result, display.OriginalWidth, display.OriginalHeight))
            {
                result.Add(new RemoteResolutionModel
                {
                    Width = display.OriginalWidth,
                    Height = display.OriginalHeight
                });
            }
        }

        // A pending request is listed even if the display does not report it, so the slider can
        // show it.
        if (_pendingRemoteWidth > 0 && _pendingRemoteHeight > 0
            && !ContainsResolution(result, _pendingRemoteWidth, _pendingRemoteHeight))
        {
            result.Add(new RemoteResolutionModel { Width = _pendingRemoteWidth, Height = _pendingRemoteHeight });
        }

        // The decoded frame size is unsigned and is cast to int for comparison and storage.
        if (_frameWidth > 0 && _frameHeight > 0
            && !ContainsResolution(result, (int)_frameWidth, (int)_frameHeight))
        {
            result.Add(new RemoteResolutionModel { Width = (int)_frameWidth, Height = (int)_frameHeight });
        }

        AddResolutions(result, _peerResolutionOptions);
        if (IsRemoteWindows)
        {
            // Fallbacks are added only for a Windows peer and are capped by the display size.
            AddWindowsResolutionFallbacks(result, display);
        }

        result.Sort(CompareResolution);
        return result;
    }

    /// <summary>
    /// Adds each fallback pair that fits inside the cap and is not already listed.
    /// </summary>
    private void AddWindowsResolutionFallbacks(
        List<RemoteResolutionModel> result,
        RemoteDisplayModel display)
    {
        if (result == null)
        {
            return;
        }

        // Each bound is chosen separately: the original size first, then the current display size,
        // then the decoded frame size. For example, with an original size of 1920x1080, a pair of
        // 1280x720 would be added but 2560x1440 would not.
        var maxWidth = display != null && display.OriginalWidth > 0
            ? display.OriginalWidth
            : display != null && display.Width > 0
                ? display.Width
                : (int)_frameWidth;
        var maxHeight = display != null && display.OriginalHeight > 0
            ? display.OriginalHeight
            : display != null && display.Height > 0
                ? display.Height
                : (int)_frameHeight;
        // Without a positive cap on both sides, no fallbacks are added.
        if (maxWidth <= 0 || maxHeight <= 0)
        {
            return;
        }

        for (var index = 0; index < WindowsResolutionFallbacks.GetLength(0); index++)
        {
            var width = WindowsResolutionFallbacks[index, 0];
            var height = WindowsResolutionFallbacks[index, 1];
            if (width <= maxWidth
                && height <= maxHeight
                && !ContainsResolution(result, width, height))
            {
                result.Add(new RemoteResolutionModel { Width = width, Height = height });
            }
        }
    }

    private RemoteDisplayModel GetDisplayModel(int displayIndex)
    {
        // Matches on `DisplayIndex`, not on list position. Returns null when no display has that
        // index.
        return _viewModel.Displays.FirstOrDefault(x => x.DisplayIndex == displayIndex);
    }

    /// <summary>
    /// Picks the slider start in priority order: the pending request, then the display's current
    /// size, then the decoded frame size, then the existing slider value if it is in range, and
    /// finally 0.
    /// </summary>
    private int FindCurrentResolutionIndex(List<RemoteResolutionModel> resolutions)
    {
        if (resolutions == null || resolutions.Count == 0)
        {
            return 0;
        }

        var pendingIndex = IndexOfResolution(resolutions, _pendingRemoteWidth, _pendingRemoteHeight);
        if (pendingIndex >= 0)
        {
            return pendingIndex;
        }

        var display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
        if (display != null)
        {
            var displayIndex = IndexOfResolution(resolutions, display.Width, display.Height);
            if (displayIndex >= 0)
            {
                return displayIndex;
            }
        }

        var frameIndex = IndexOfResolution(resolutions, (int)_frameWidth, (int)_frameHeight);
        if (frameIndex >= 0)
        {
            return frameIndex;
        }

        // A null slider yields -1, which falls through to 0.
        var currentSlider = ResolutionSlider == null ? -1 : (int)Math.Round(ResolutionSlider.Value);
        if (currentSlider >= 0 && currentSlider < resolutions.Count)
        {
            return currentSlider;
        }

        return 0;
    }

    /// <summary>
    /// Non-positive sizes never count as current. Otherwise a match with the pending request or the
    /// display's current size returns true, and the decoded frame size is not consulted.
    /// </summary>
    private bool IsRequestedOrCurrentRemoteResolution(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        if (_pendingRemoteWidth == width && _pendingRemoteHeight == height)
        {
            return true;
        }

        var display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
        return display != null && display.Width == width && display.Height == height;
    }

    /// <summary>
    /// Uses the same priority as `FindCurrentResolutionIndex`: pending, then display, then frame,
    /// then an "unknown" text.
    /// </summary>
    private string GetCurrentResolutionLabel()
    {
        if (_pendingRemoteWidth > 0 && _pendingRemoteHeight > 0)
        {
            return FormatResolutionLabel(_pendingRemoteWidth, _pendingRemoteHeight);
        }

        var display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
        if (display != null && display.Width > 0 && display.Height > 0)
        {
            return FormatResolutionLabel(display.Width, display.Height);
        }

        if (_frameWidth > 0 && _frameHeight > 0)
        {
            return FormatResolutionLabel((int)_frameWidth, (int)_frameHeight);
        }

        return "неизвестно";
    }

    private static string FormatResolutionLabel(int width, int height)
    {
        // Invariant culture keeps the numbers free of locale formatting, giving text such as "1920
        // x 1080".
        return width.ToString(CultureInfo.InvariantCulture)
            + " x "
            + height.ToString(CultureInfo.InvariantCulture);
    }

    private static int IndexOfResolution(List<RemoteResolutionModel> resolutions, int width, int height)
    {
        // Non-positive sizes always return -1, so empty pending or frame values never match an
        // entry.
        if (resolutions == null || width <= 0 || height <= 0)
        {
            return -1;
        }

        for (var index = 0; index < resolutions.Count; index++)
        {
            var resolution = resolutions[index];
            if (resolution != null && resolution.Width == width && resolution.Height == height)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool ContainsResolution(List<RemoteResolutionModel> resolutions, int width, int height)
    {
        if (resolutions == null)
        {
            return false;
        }

        foreach (var resolution in resolutions)
        {
            if (resolution != null && resolution.Width == width && resolution.Height == height)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null entries sort first. Otherwise entries are ordered by pixel count, then width, then
    /// height.
    /// </summary>
    private static int CompareResolution(RemoteResolutionModel left, RemoteResolutionModel right)
    {
        if (object.ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left == null)
        {
            return -1;
        }

        if (right == null)
        {
            return 1;
        }

        // Multiplying as long keeps large sizes from overflowing int. For example, 1280x1024
        // (1,310,720 pixels) sorts before 1600x900 (1,440,000 pixels).
        var leftPixels = (long)left.Width * left.Height;
        var rightPixels = (long)right.Width * right.Height;
        var result = leftPixels.CompareTo(rightPixels);
        if (result != 0)
        {
            return result;
        }

        // Equal pixel counts fall back to width. For example, 1440x1000 sorts before 1600x900.
        result = left.Width.CompareTo(right.Width);
        if (result != 0)
        {
            return result;
        }

        return left.Height.CompareTo(right.Height);
    }

    private void UpdateMonitorButton()
    {
        if (MonitorIndexTextBlock == null)
        {
            return;
        }

        // Taking the larger of the remembered count and the current list size keeps the total from
        // dropping when the display list is shorter.
        var displayCount = Math.Max(_lastKnownDisplayCount, _viewModel.Displays.Count);
        // Display indexes are zero-based, so index 0 is shown as screen 1.
        var currentDisplayNumber = _viewModel.CurrentDisplayIndex + 1;
        MonitorIndexTextBlock.Text = currentDisplayNumber.ToString(CultureInfo.InvariantCulture);
        if (MonitorBadgeChrome != null)
        {
            // The badge shows only when there is more than one display.
            MonitorBadgeChrome.Visibility = displayCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        MonitorButton.ToolTip = "Экран "
            + currentDisplayNumber.ToString(CultureInfo.InvariantCulture)
            + " из "
            + displayCount.ToString(CultureInfo.InvariantCulture);
        // The button is always enabled, and any local border brush is removed.
        MonitorButton.IsEnabled = true;
        MonitorButton.ClearValue(Control.BorderBrushProperty);
        RebuildMonitorChips(displayCount);
    }

    private void RebuildMonitorChips(int displayCount)
    {
        if (MonitorChipPanel == null)
        {
            return;
        }

        // Removes any chips and collapses the panel. The count passed in does not change this
        // result.
        MonitorChipPanel.Children.Clear();
        MonitorChipPanel.Visibility = Visibility.Collapsed;
    }

    private void MarkRemoteElevationActive(string reason)
    {
        // Only the first switch to elevated is logged. Later calls just refresh the button.
        if (!_peerSasEnabled)
        {
            _peerSasEnabled = true;
            WpfClientLog.Info("WPF remote SAS enabled. reason=" + (reason ?? string.Empty));
        }

        UpdateElevationButton();
    }

    private void UpdateElevationButton()
    {
        if (ElevationShieldImage == null || ElevationShieldElevatedImage == null)
        {
            return;
        }

        // Exactly one of the two shield images is visible, depending on the elevated flag.
        ElevationShieldImage.Visibility = _peerSasEnabled ? Visibility.Collapsed : Visibility.Visible;
        ElevationShieldElevatedImage.Visibility = _peerSasEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (ElevationLabelTextBlock != null)
        {
            ElevationLabelTextBlock.Text = _peerSasEnabled ? "Права повышены" : "UAC";
        }
        // The tooltip has three states: elevated, waiting for UAC confirmation, or offering to
        // request elevation.
        ElevationButton.ToolTip = _peerSasEnabled
            ? "Удалённый DalraVio запущен от администратора"
            : _elevationRequestPending
                ? "Ожидание подтверждения UAC"
                : "Запросить повышение прав";
        // The button stays active after elevation even when a new request is not allowed.
        var elevationActionAllowed = CanRequestElevation || _peerSasEnabled;
        ElevationButton.IsEnabled = elevationActionAllowed;
        ElevationButton.IsHitTestVisible = elevationActionAllowed;
        ElevationButton.Cursor = elevationActionAllowed ? Cursors.Hand : Cursors.Arrow;
        // The notice card is hidden when not elevated and left as it is when elevated.
        if (ElevationNoticeCard != null && !_peerSasEnabled)
        {
            ElevationNoticeCard.Visibility = Visibility.Collapsed;
        }

        // Elevation changes also drive the toolbar chrome and the command-line button, so both are
        // refreshed here.
        ApplyElevatedToolbarChrome();
        UpdateCommandLineButton();
    }

    private void UpdateCommandLineButton()
    {
        if (CommandLineButton == null)
        {
            return;
        }

        // The command-line button is shown and enabled only for an elevated, interactive session.
        var visible = _peerSasEnabled && _session != null && IsInteractiveSession;
        CommandLineButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        CommandLineButton.IsEnabled = visible;
    }

    private void ShowPendingTransportBadge()
    {
        if (TransportModeTextBlock == null)
        {
            return;
        }

        // Neutral placeholder styling shows while the transport type is not yet known.
        TransportModeTextBlock.Text = "…";
        TransportModeTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(138, 148, 166));
        TransportModeBorder.Background = new SolidColorBrush(Color.FromArgb(0x20, 138, 148, 166));
        TransportModeBorder.BorderBrush = Brushes.Transparent;
        TransportModeBorder.ToolTip = "Тип соединения определяется";
    }

    private void UpdateTransportModeBadge(bool direct, string relayServer = null, string relayName = null)
    {
        if (TransportModeTextBlock == null)
        {
            return;
        }

        // A direct connection forgets the remembered relay server and name.
        _transportDirect = direct;
        if (direct)
        {
            _lastRelayServer = string.Empty;
            _lastRelayName = string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(relayServer))
        {
            _lastRelayServer = relayServer.Trim();
        }

        if (!direct && !string.IsNullOrWhiteSpace(relayName))
        {
            _lastRelayName = relayName.Trim();
        }

        var relayBadge = GetRelayBadgeText(_lastRelayServer, _lastRelayName);
        // Falls back to a generic "Relay" label when no badge text can be derived.
        TransportModeTextBlock.Text = direct
            ? "Direct P2P"
            : (string.IsNullOrWhiteSpace(relayBadge) ? "Relay" : relayBadge);
        var color = direct
            ? Color.FromRgb(47, 191, 107)
            : Color.FromRgb(225, 184, 71);
        TransportModeTextBlock.Foreground = new SolidColorBrush(color);
        TransportModeBorder.Background = new SolidColorBrush(
            direct
                ? Color.FromArgb(0x26, 47, 191, 107)
                : Color.FromArgb(0x26, 225, 184, 71));
        TransportModeBorder.BorderBrush = Brushes.Transparent;
        TransportModeBorder.ToolTip = direct
            ? "Прямое соединение P2P"
            : BuildRelayTooltip(_lastRelayServer, _lastRelayName);
        // Notifies listeners that session chrome changed after the badge is updated.
        RaiseSessionChromeChanged();
    }

    private string GetRelayBadgeText(string relayServer, string relayName)
    {
        // A usable server-given name wins. Otherwise the endpoint host is shortened into a compact
        // code.
        var serverRelayName = NormalizeServerRelayName(relayName);
        if (!string.IsNullOrWhiteSpace(serverRelayName))
        {
            return serverRelayName;
        }

        return CompactRelayName(NormalizeRelayEndpoint(relayServer));
    }

    /// <summary>
    /// Combines the friendly name and the raw trimmed endpoint when both exist, and otherwise uses
    /// whichever is present or a generic text.
    /// </summary>
    private static string BuildRelayTooltip(string relayServer, string relayName)
    {
        var serverRelayName = NormalizeServerRelayName(relayName);
        var endpoint = (relayServer ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(serverRelayName) && !string.IsNullOrWhiteSpace(endpoint))
        {
            return "Соединение через релей: " + serverRelayName + " (" + endpoint + ")";
        }

        if (!string.IsNullOrWhiteSpace(serverRelayName))
        {
            return "Соединение через релей: " + serverRelayName;
        }

        return string.IsNullOrWhiteSpace(endpoint)
            ? "Соединение через релей"
            : "Соединение через релей: " + endpoint;
    }

    private static string NormalizeServerRelayName(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Rejects values that look like a host or URL (containing "://", '.', ':' or '/'), generic
        // product labels, and "hub"/"relay" followed by digits. An empty result makes callers fall
        // back to the endpoint. For example, "hub3" is rejected while "Edge West" is kept.
        if (text.IndexOf("://", StringComparison.Ordinal) >= 0
            || text.IndexOf('.') >= 0
            || text.IndexOf(':') >= 0
            || text.IndexOf('/') >= 0
            || string.Equals(text, "DalraVio Hub", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "DalraVio Relay", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "HUB", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "Relay", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(RelayNumericSuffix(text, "hub"))
            || !string.IsNullOrWhiteSpace(RelayNumericSuffix(text, "relay")))
        {
            return string.Empty;
        }

        return text;
    }

    private static string CompactRelayName(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Keeps only the text before the first dot. A leading dot (index 0) is not cut.
        var dot = text.IndexOf('.');
        if (dot > 0)
        {
            text = text.Substring(0, dot);
        }

        var numberedName = RelayNumericSuffix(text, "hub");
        if (string.IsNullOrWhiteSpace(numberedName))
        {
            numberedName = RelayNumericSuffix(text, "relay");
        }

        // Numbered hosts become "R" plus the digits. For example, a first label of "hub07" yields
        // "R07".
        if (!string.IsNullOrWhiteSpace(numberedName))
        {
            return "R" + numberedName;
        }

        // Other names are cut to eight characters and upper-cased. For example, "frontgate-east"
        // becomes "FRONTGAT".
        if (text.Length > 8)
        {
            text = text.Substring(0, 8);
        }

        return text.ToUpperInvariant();
    }

    private static string RelayNumericSuffix(string value, string prefix)
    {
        // Requires at least one character after the prefix. The prefix match ignores case, so
        // "Relay5" yields "5" and a bare "hub" yields empty.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length <= prefix.Length
            || !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var suffix = value.Substring(prefix.Length);
        for (var i = 0; i < suffix.Length; i++)
        {
            // `char.IsDigit` accepts any Unicode decimal digit. A single non-digit rejects the
            // whole suffix.
            if (!char.IsDigit(suffix[i]))
            {
                return string.Empty;
            }
        }

        return suffix;
    }

    private static string NormalizeRelayEndpoint(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        text = text.Replace('\\', '/');
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            text = text.Substring(schemeEnd + 3);
        }

        var pathStart = text.IndexOf('/');
        if (pathStart >= 0)
        {
            text = text.Substring(0, pathStart);
        }

        // Only the text after the last '@' is kept. A trailing '@' leaves the text unchanged.
        var userInfoEnd = text.LastIndexOf('@');
        if (userInfoEnd >= 0 && userInfoEnd + 1 < text.Length)
        {
            text = text.Substring(userInfoEnd + 1);
        }

        // For a bracketed host, the text between the brackets is kept. Otherwise everything from
        // the first colon onward is dropped as a port.
        if (text.StartsWith("[", StringComparison.Ordinal))
        {
            var bracketEnd = text.IndexOf(']');
            if (bracketEnd > 0)
            {
                text = text.Substring(1, bracketEnd - 1);
            }
        }
        else
        {
            var colon = text.IndexOf(':');
            if (colon > 0)
            {
                text = text.Substring(0, colon);
            }
        }

        return text.Trim().Trim('.').ToLowerInvariant();
    }

    private RemoteDisplayModel GetNextOnlineDisplay()
    {
        if (_viewModel.Displays.Count == 0)
        {
            return null;
        }

        // Falls back to list position 0 when the current index is not in the list.
        var currentIndex = 0;
        for (var i = 0; i < _viewModel.Displays.Count; i++)
        {
            if (_viewModel.Displays[i].DisplayIndex == _viewModel.CurrentDisplayIndex)
            {
                currentIndex = i;
                break;
            }
        }

        // Walks forward with wraparound, checking the current display last, and returns the first
        // online one. For example, with three displays, the current at position 2 and position 0
        // offline, it returns position 1.
        for (var offset = 1; offset <= _viewModel.Displays.Count; offset++)
        {
            var index = (currentIndex + offset) % _viewModel.Displays.Count;
            var display = _viewModel.Displays[index];
            if (display.Online)
            {
                return display;
            }
        }

        // When none are online, it returns the first display.
        return _viewModel.Displays[0];
    }

    private RemoteDisplayModel GetPreviousOnlineDisplay()
    {
        if (_viewModel.Displays.Count == 0)
        {
            return null;
        }

        var currentIndex = 0;
        for (var i = 0; i < _viewModel.Displays.Count; i++)
        {
            if (_viewModel.Displays[i].DisplayIndex == _viewModel.CurrentDisplayIndex)
            {
                currentIndex = i;
                break;
            }
        }

        for (var offset = 1; offset <= _viewModel.Displays.Count; offset++)
        {
            // Adding `Count` keeps the modulo non-negative while walking backward. For example,
            // position 0 minus 1 with three displays gives position 2.
            var index = (currentIndex - offset + _viewModel.Displays.Count) % _viewModel.Displays.Count;
            var display = _viewModel.Displays[index];
            if (display.Online)
            {
                return display;
            }
        }

        return _viewModel.Displays[0];
    }

    private void ApplyCurrentDisplayGeometryFromModel()
    {
        var display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
        if (display == null)
        {
            return;
        }

        // The display origin is always updated.
        _displayOriginX = display.X;
        _displayOriginY = display.Y;
        // The frame size is seeded from the display only before any frame has rendered, so decoded
        // sizes win afterwards. The positive check keeps the uint cast from wrapping negative
        // values.
        if (display.Width > 0 && display.Height > 0 && !_hasRenderedFrame)
        {
            _frameWidth = (uint)display.Width;
            _frameHeight = (uint)display.Height;
        }
    }

    private string BuildMonitorTooltip(int displayCount)
    {
        var text = new System.Text.StringBuilder();
        text.Append("Переключить монитор");
        text.AppendLine();
        text.Append("Текущий: ");
        text.Append(_viewModel.CurrentDisplayIndex + 1);
        text.Append(" из ");
        text.Append(displayCount);

        // Adds one line per display and marks the current one with an asterisk.
        foreach (var display in _viewModel.Displays)
        {
            text.AppendLine();
            text.Append(display.IsCurrent ? "* " : "  ");
            text.Append(display.ToolTip);
        }

        return text.ToString();
    }

    private static string GetNextCycleValue(string[] values, string current)
    {
        if (values == null || values.Length == 0)
        {
            return string.Empty;
        }

        for (var i = 0; i < values.Length; i++)
        {
            // The match ignores case and wraps from the last value to the first. A null or unknown
            // current value returns the first entry.
            if (string.Equals(values[i], current, StringComparison.OrdinalIgnoreCase))
            {
                return values[(i + 1) % values.Length];
            }
        }

        return values[0];
    }

    private string GetWheelCodecPreference()
    {
        return NormalizeCodecPreference(_codecPreference);
    }

    private string GetCheckedCodec()
    {
        // The first checked item in the fixed order h265, h264, vp9, vp8, av1 wins. With none
        // checked, it uses the normalized stored preference.
        if (CodecH265MenuItem.IsChecked)
        {
            return "h265";
        }

        if (CodecH264MenuItem.IsChecked)
        {
            return "h264";
        }

        if (CodecVp9MenuItem.IsChecked)
        {
            return "vp9";
        }

        if (CodecVp8MenuItem.IsChecked)
        {
            return "vp8";
        }

        if (CodecAv1MenuItem.IsChecked)
        {
            return "av1";
        }

        return NormalizeCodecPreference(_codecPreference);
    }

    private string GetPreviousAvailableCodec(string current)
    {
        var currentIndex = Array.IndexOf(CodecCycle, NormalizeCodecPreference(current));
        for (var step = 1; step <= CodecCycle.Length; step++)
        {
            // Adding twice the length keeps the index non-negative even when the current codec is
            // not in the cycle (index -1). Steps 1 through `Length` visit every entry once. For
            // example, with five codecs and a current index of 0, the first candidate is index 4.
            var index = (currentIndex - step + CodecCycle.Length * 2) % CodecCycle.Length;
            var codec = CodecCycle[index];
            if (IsCodecMenuItemEnabled(codec))
            {
                return codec;
            }
        }

        // Returns an empty string when no codec menu item is enabled.
        return string.Empty;
    }

}
