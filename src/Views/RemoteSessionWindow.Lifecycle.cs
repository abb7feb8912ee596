/*
 * Hosts one remote desktop session as a WPF control: it builds the session's view model and its
 * timers, attaches to a host window or tab host, starts the bridge session on first load and tears
 * everything down once when the session closes. Control flows from construction to Loaded, which
 * starts the session, then to the Closing handler, which can defer the close, and finally to the
 * Closed handler, which disposes resources. Bridge events enter through OnSessionEvent, which may
 * run off the UI thread. It tags each event with _sessionEventGeneration, sends audio, voice,
 * screenshot, terminal and clipboard traffic to their own inboxes, and marshals the rest to the
 * Dispatcher. A generation bump or the _sessionWindowClosed flag makes events already in flight
 * harmless.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views;

public partial class RemoteSessionWindow : UserControl
{
    /// <summary>
    /// Starts true so that a host which does not select sessions still counts as selected;
    /// SetSelectedInHost only acts when this value actually changes.
    /// </summary>
    private bool _isSelectedInHost = true;
    private readonly WpfSessionHost _wpfSessionHost = new();
    private string _lastDalraVioPassword = string.Empty;
    private readonly VideoStageTiming _externalQueueTiming = new();
    private readonly VideoStageTiming _externalCopyTiming = new();
    private readonly VideoStageTiming _externalBitmapBusyTiming = new();
    /// <summary>
    /// Cancelled once in RemoteSessionWindow_Closed, so any token taken from it ends when the
    /// window closes.
    /// </summary>
    private readonly CancellationTokenSource _managedWindowLifetime = new();
    private Task _managedRetirement = Task.CompletedTask;
    private int _lastExternalFrameDisplay = -1;
    /// <summary>
    /// The engine name and reason the window reports until the C#/FFmpeg engine has been
    /// initialized.
    /// </summary>
    private string _videoEngineName = "rust-fallback";
    private string _videoEngineFallbackReason = "C#/FFmpeg engine is not initialized";
    private string _lastSentKeyboardLayout = string.Empty;
    private string _lastCodecAvailabilityJson = string.Empty;
    private string _codecPreference = "h265";
    private string _activeCodec = string.Empty;
    private string _lastQualityStatusText = string.Empty;
    private bool _transportDirect = true;
    private bool _toolbarCentered = true;
    private double _toolbarLeft = -1;
    private double _toolbarTop = 16;
    private bool _toolbarOpen = true;
    /// <summary>
    /// Timestamps start at DateTime.MinValue to mean "never happened"; HasLiveQualityStatus, for
    /// example, treats MinValue in _lastQualityStatusUtc as no live status.
    /// </summary>
    private DateTime _lastLocalQualitySampleUtc = DateTime.MinValue;
    private string _peerPlatform = string.Empty;
    private string _localFirewallRepairDirectRetryReason = string.Empty;
    private string _directRetryPendingUntilSessionReadyReason = string.Empty;
    private DateTime _lastAutoBlockInputRequestUtc = DateTime.MinValue;
    private DateTime _suppressAutoBlockInputErrorUntilUtc = DateTime.MinValue;
    private DateTime _lastClipboardPasteUtc = DateTime.MinValue;
    private DateTime _lastSecureAttentionExitRefreshUtc = DateTime.MinValue;
    private DateTime _secureAttentionRecoveryUntilUtc = DateTime.MinValue;
    private DateTime _uacElevationRecoveryUntilUtc = DateTime.MinValue;
    private DateTime _elevationRequestStartedUtc = DateTime.MinValue;
    private DateTime _hostElevationReconnectDeadlineUtc = DateTime.MinValue;
    private DateTime _hostElevationCloseSuccessUtc = DateTime.MinValue;
    private DateTime _lastHostElevationReconnectUtc = DateTime.MinValue;
    private bool _hostElevationReconnectNotReady = true;
    /// <summary>
    /// Starts from the HostElevationPunchTimeoutSeconds constant and is held per instance so it can
    /// differ from that default.
    /// </summary>
    private double _hostElevationPunchTimeoutSeconds = HostElevationPunchTimeoutSeconds;
    private DateTime _lastPortableServiceDirectRetryUtc = DateTime.MinValue;
    private DateTime _portableServiceDirectRetryFirstScheduledUtc = DateTime.MinValue;
    private DateTime _lastLocalFirewallRepairRequestUtc = DateTime.MinValue;
    private DateTime _suppressAutoBlockInputUntilUtc = DateTime.MinValue;
    private DateTime _suppressRemoteMouseInputUntilUtc = DateTime.MinValue;
    private bool _keyboardPermission = true;
    private bool _clipboardPermission = true;
    private bool _audioPermission = true;
    private bool _filePermission = true;
    private bool _blockInputPermission = true;
    private bool _recordingPermission = true;
    private string _voiceCallState = "idle";
    private string _lastLoggedFrameShape = string.Empty;
    private DateTime _lastQualityStatusLogUtc = DateTime.MinValue;
    private DateTime _lastQualityStatusUtc = DateTime.MinValue;
    private DateTime _lastZeroQualityStatusUtc = DateTime.MinValue;
    private string _connectionSummary = string.Empty;
    private bool _lastTransportDirect = true;
    private string _lastRelayServer = string.Empty;
    private string _lastRelayName = string.Empty;
    private string _peerFingerprint = string.Empty;
    private string _platformAdditions = string.Empty;
    /// <summary>
    /// Read once per window instance, when the field initializers run.
    /// </summary>
    private readonly string _localPackageVersion = GetLocalPackageVersion();
    private string _peerVersion = string.Empty;
    private PeerCapabilities _peerCapabilities = PeerCapabilities.Unknown;
    private string _remoteCursorId = string.Empty;
    private DateTime _lastRemoteCursorTooltipUtc = DateTime.MinValue;
    private DateTime _lastDisplaySwitchRequestUtc = DateTime.MinValue;
    /// <summary>
    /// The static callback captures nothing from the window and only logs failures that occur while
    /// cursor resources are released.
    /// </summary>
    private readonly CursorResourceCache<RemoteCursorCacheEntry> _remoteCursorCache = new(
        static ex => WpfClientLog.Error("Failed to release remote cursor resources.", ex));
    /// <summary>
    /// All of these are DispatcherTimers, so their Tick handlers run on the UI thread; none is
    /// started in the constructor.
    /// </summary>
    private readonly DispatcherTimer _framePollTimer = new();
    private readonly DispatcherTimer _localInputIdleTimer = new();
    /// <summary>
    /// Input priority lets coalesced mouse moves be flushed ahead of the Background priority that a
    /// default DispatcherTimer uses.
    /// </summary>
    private readonly DispatcherTimer _mouseMoveFlushTimer = new(DispatcherPriority.Input);
    private readonly DispatcherTimer _markerClearTimer = new();
    private readonly DispatcherTimer _initialRelayFallbackTimer = new();
    private readonly DispatcherTimer _hostElevationReconnectWatchdog = new();
    /// <summary>
    /// Marker stroke ids start at 1.
    /// </summary>
    private ulong _nextMarkerStrokeId = 1;
    private DateTime _lastLocalViewerInputUtc = DateTime.MinValue;
    private DateTime _autoRemoteInputBlockSinceUtc = DateTime.MinValue;
    private DateTime _lastLocalViewerInputMaintenanceUtc = DateTime.MinValue;
    private DateTime _lastMouseMoveStatsLogUtc = DateTime.MinValue;
    private DateTime _lastFrameRenderLogUtc = DateTime.MinValue;
    private DateTime _sessionStartedUtc = DateTime.MinValue;
    private DateTime _lastFrameReceivedUtc = DateTime.MinValue;
    private DateTime _lastVideoRefreshRequestUtc = DateTime.MinValue;
    private DateTime _lastVideoReconnectRequestUtc = DateTime.MinValue;
    private DateTime _lastVideoRecoverLimitLogUtc = DateTime.MinValue;
    private DateTime _lastSignalLossRecoveryUtc = DateTime.MinValue;
    private DateTime _signalLossOverlayShownUtc = DateTime.MinValue;
    private DateTime _lastSignalLossReconnectUtc = DateTime.MinValue;
    private DateTime _signalLossReconnectWaitUntilUtc = DateTime.MinValue;
    private DateTime _lastSignalLossConnectionProgressUtc = DateTime.MinValue;
    private DateTime _lastSignalLossHardSessionRestartUtc = DateTime.MinValue;
    private DateTime _lastRetryableSignalLossMessageUtc = DateTime.MinValue;
    private DateTime _ignoreStaleBlockInputOnUntilUtc = DateTime.MinValue;
    private DateTime _forceRemoteInputUnblockUntilUtc = DateTime.MinValue;
    private DateTime _lastForceRemoteInputUnblockUtc = DateTime.MinValue;
    private DateTime _lastReconnectControlRestoreUtc = DateTime.MinValue;
    /// <summary>
    /// Set to the view model's display count in the constructor; 1 only holds until then.
    /// </summary>
    private int _lastKnownDisplayCount = 1;
    private List<RemoteResolutionModel> _activeResolutionOptions = new();
    private List<RemoteResolutionModel> _peerResolutionOptions = new();

    /// <summary>
    /// Normalizes its inputs: a blank mode becomes "connect", and a null password, argument array
    /// or relay reason becomes empty. It then builds the bridge and the view model, applies the
    /// initial chrome and configures the timers. No session starts here; that waits for the Loaded
    /// event.
    /// </summary>
    public RemoteSessionWindow(string remoteId, string sessionMode, string sessionPassword, string[] sessionArgs, bool forceRelay, string forceRelayReason)
    {
        InitializeComponent();
        _sessionMode = string.IsNullOrWhiteSpace(sessionMode) ? "connect" : sessionMode.Trim();
        _sessionPassword = sessionPassword ?? string.Empty;
        _sessionArgs = sessionArgs ?? Array.Empty<string>();
        _forceRelay = forceRelay;
        _forceRelayReason = forceRelayReason ?? string.Empty;
        _externalFrameRenderAction = RenderExternalFrameOnUiThread;
        // Transport is assumed direct unless relay is forced, but _hasConnectionType stays false,
        // so IsDirectTransport reports false until the real transport type is known.
        _lastTransportDirect = !forceRelay;
        _hasConnectionType = false;
        _bridge = new DalraVioSessionBridge();
        _viewModel = new RemoteSessionViewModel(remoteId);
        // Seeds the display list with null before its count is read, so _lastKnownDisplayCount
        // matches whatever SetDisplays(null) produces.
        _viewModel.SetDisplays(null);
        _lastKnownDisplayCount = _viewModel.Displays.Count;
        DataContext = _viewModel;
        SetSelectedViewStyle(_viewModel.ViewStyle);
        SetSelectedImageQuality(_viewModel.ImageQuality);
        SetSelectedKeyboardMode(_viewModel.KeyboardMode);
        UpdateProtocolBadge();
        // A forced relay is known up front and gets the relay badge at once; otherwise a pending
        // badge is shown until the transport is learned.
        if (_forceRelay)
        {
            UpdateTransportModeBadge(false);
        }
        else
        {
            ShowPendingTransportBadge();
        }
        UpdateMonitorButton();
        UpdateElevationButton();
        RefreshSessionCaption();
        ApplyViewStyle();

        // 33 ms gives about 30 frame polls per second (1000 / 33 ≈ 30.3).
        _framePollTimer.Interval = TimeSpan.FromMilliseconds(33);
        _framePollTimer.Tick += FramePollTimer_Tick;
        _localInputIdleTimer.Interval = TimeSpan.FromMilliseconds(200);
        _localInputIdleTimer.Tick += LocalInputIdleTimer_Tick;
        _mouseMoveFlushTimer.Interval = TimeSpan.FromMilliseconds(MouseMoveCoalesceIntervalMilliseconds);
        _mouseMoveFlushTimer.Tick += MouseMoveFlushTimer_Tick;
        RemoteImage.LostMouseCapture += RemoteImage_LostMouseCapture;
        _markerClearTimer.Interval = TimeSpan.FromMilliseconds(MarkerClearDelayMilliseconds);
        _markerClearTimer.Tick += MarkerClearTimer_Tick;
        _initialRelayFallbackTimer.Interval = TimeSpan.FromMilliseconds(InitialRelayFallbackDelayMilliseconds);
        _initialRelayFallbackTimer.Tick += InitialRelayFallbackTimer_Tick;
        _hostElevationReconnectWatchdog.Interval = TimeSpan.FromSeconds(1);
        _hostElevationReconnectWatchdog.Tick += HostElevationReconnectWatchdog_Tick;
        // WPF can raise Loaded more than once, for example after re-parenting; the handler guards
        // on _session so the session starts only once.
        Loaded += RemoteSessionWindow_Loaded;
    }

    internal string SessionTitle => _viewModel?.Title ?? string.Empty;

    internal string SessionRemoteId => _viewModel?.RemoteId ?? string.Empty;

    /// <summary>
    /// Picks the first non-blank of the address-book alias and the peer label, trimmed, and
    /// otherwise falls back to the formatted remote id; with no view model it returns the fixed
    /// "Сеанс" text.
    /// </summary>
    internal string SessionTabLabel
    {
        get
        {
            var alias = TryGetAddressBookAlias();
            if (!string.IsNullOrWhiteSpace(alias))
            {
                return alias.Trim();
            }

            if (_viewModel is not null && !string.IsNullOrWhiteSpace(_viewModel.PeerLabel))
            {
                return _viewModel.PeerLabel.Trim();
            }

            return _viewModel is null
                ? "Сеанс"
                : PeerSessionModel.FormatPeerId(_viewModel.RemoteId);
        }
    }

    internal bool IsLiveSession => _session is not null;

    internal bool HasKnownTransport => _hasConnectionType;

    internal bool IsDirectTransport => _hasConnectionType && _transportDirect;

    internal string QualityStatusText => _lastQualityStatusText ?? string.Empty;

    /// <summary>
    /// Live only when a quality status has been timestamped and its text is not blank.
    /// </summary>
    internal bool HasLiveQualityStatus =>
        _lastQualityStatusUtc != DateTime.MinValue
        && !string.IsNullOrWhiteSpace(_lastQualityStatusText);

    internal bool QualityStatusExpanded => _qualityStatusExpanded;

    internal bool IsToolbarTooSmall => _toolbarTooSmall;

    /// <summary>
    /// Re-applies the chrome before raising the change notification, so listeners see the new
    /// expanded state already laid out.
    /// </summary>
    internal void SetQualityStatusExpanded(bool expanded)
    {
        _qualityStatusExpanded = expanded;
        ApplyQualityStatusChrome();
        RaiseSessionChromeChanged();
    }

    /// <summary>
    /// Builds the title from the alias (or peer label) and the formatted peer id. With label L and
    /// id P the result is "L (P) — …"; with only one of them it is "P — …" or "L — …"; with neither
    /// it is the bare suffix. It then pushes the title to the view model, the caption text block
    /// and the shell window.
    /// </summary>
    private void RefreshSessionCaption()
    {
        if (_viewModel is null)
        {
            return;
        }

        var peerId = PeerSessionModel.FormatPeerId(_viewModel.RemoteId);
        var label = TryGetAddressBookAlias();
        if (string.IsNullOrWhiteSpace(label))
        {
            label = _viewModel.PeerLabel;
        }

        string title;
        if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(peerId))
        {
            title = $"{label.Trim()} ({peerId}) — Сеанс управления";
        }
        else if (!string.IsNullOrWhiteSpace(peerId))
        {
            title = $"{peerId} — Сеанс управления";
        }
        else if (!string.IsNullOrWhiteSpace(label))
        {
            title = $"{label.Trim()} — Сеанс управления";
        }
        else
        {
            title = "Сеанс управления";
        }

        _viewModel.Title = title;
        if (SessionCaptionTextBlock is not null)
        {
            SessionCaptionTextBlock.Text = title;
        }

        ViewerShellWindow.Current?.NotifySessionCaptionChanged(this);
    }

    /// <summary>
    /// Scans every open application window for a MainWindow backed by MainWindowViewModel and
    /// returns the first non-blank alias for this remote id, trimmed; it returns empty when there
    /// is no application, no view model or no alias.
    /// </summary>
    private string TryGetAddressBookAlias()
    {
        var app = Application.Current;
        if (app is null || _viewModel is null)
        {
            return string.Empty;
        }

        foreach (Window window in app.Windows)
        {
            if (window is MainWindow main
                && main.DataContext is MainWindowViewModel vm)
            {
                var alias = vm.GetAddressBookAlias(_viewModel.RemoteId);
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    return alias.Trim();
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Throws on a null host. It subscribes to Closing and Closed so that the host's own close
    /// drives the deferred-close logic and the teardown.
    /// </summary>
    internal void BindHost(Window host, bool hostSelectsSession)
    {
        _hostWindow = host ?? throw new ArgumentNullException(nameof(host));
        _hostSelectsSession = hostSelectsSession;
        host.Closing += RemoteSessionWindow_Closing;
        host.Closed += RemoteSessionWindow_Closed;
        host.Deactivated += OnViewerDeactivated;
        host.Activated += OnViewerActivated;
    }

    /// <summary>
    /// A tab host always selects sessions. Unlike BindHost it does not subscribe to Closing or
    /// Closed; instead it hooks StateChanged to keep the chrome buttons in step and applies the
    /// toolbar placement straight away.
    /// </summary>
    internal void BindTabHost(Window host)
    {
        _hostWindow = host ?? throw new ArgumentNullException(nameof(host));
        _hostSelectsSession = true;
        host.Deactivated += OnViewerDeactivated;
        host.Activated += OnViewerActivated;
        host.StateChanged += HostWindow_StateChanged;
        ApplyHostChromeButtons();
        LoadToolbarPlacement();
        ApplySessionToolbarLayout();
    }

    private void HostWindow_StateChanged(object? sender, EventArgs e)
    {
        ApplyHostChromeButtons();
    }

    /// <summary>
    /// On deselect, the resolution popup is closed and the same deactivation path as a host
    /// Deactivated event is run. On select, the remote image gets focus only if the host window is
    /// also active.
    /// </summary>
    internal void SetSelectedInHost(bool selected)
    {
        if (_isSelectedInHost == selected)
        {
            return;
        }

        _isSelectedInHost = selected;
        if (!selected)
        {
            if (ResolutionPopup is not null)
            {
                ResolutionPopup.IsOpen = false;
            }

            NotifyDeactivated();
            return;
        }

        if (IsSessionActive)
        {
            FocusRemoteImageIfActive();
        }
    }

    internal void NotifyDeactivated()
    {
        OnViewerDeactivated(this, EventArgs.Empty);
    }

    /// <summary>
    /// Before a host is bound, this falls back to whatever window currently contains the control,
    /// which may be null.
    /// </summary>
    private Window? HostWindow => _hostWindow ?? Window.GetWindow(this);

    /// <summary>
    /// Active means the host window is focused and, when the host selects sessions, this session is
    /// the selected one.
    /// </summary>
    private bool IsSessionActive =>
        HostWindow is { IsActive: true }
        && (!_hostSelectsSession || _isSelectedInHost);

    /// <summary>
    /// Runs the closing logic with a fresh CancelEventArgs. The async Closing handler sets Cancel
    /// before its first await, so a deferred close is already visible here; in that case the
    /// handler calls RequestHostClose itself after its delay.
    /// </summary>
    internal void CloseSession()
    {
        var args = new System.ComponentModel.CancelEventArgs();
        RemoteSessionWindow_Closing(this, args);
        if (!args.Cancel)
        {
            RequestHostClose();
        }
    }

    /// <summary>
    /// Runs teardown first if it has not happened yet, then hands the close to HostCloseRequested
    /// or, with no subscriber, closes the host window. If that Close raises the host's Closing and
    /// Closed events, the Closing handler returns early because of _closeAfterAutoBlockRelease, and
    /// the Closed handler returns early because of _sessionWindowClosed.
    /// </summary>
    private void RequestHostClose()
    {
        if (!_sessionWindowClosed)
        {
            RemoteSessionWindow_Closed(this, EventArgs.Empty);
        }

        var handler = HostCloseRequested;
        if (handler is not null)
        {
            handler(this, EventArgs.Empty);
        }
        else
        {
            HostWindow?.Close();
        }
    }

    private void OnViewerActivated(object? sender, EventArgs e)
    {
        if (IsSessionActive)
        {
            FocusRemoteImageIfActive();
        }
    }

    /// <summary>
    /// The chrome and toolbar layout are refreshed on every load. The wake lock is acquired and the
    /// bridge session started only on the first load, when _session is still null.
    /// </summary>
    private void RemoteSessionWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        FitToolbarIcons();
        ApplyHostChromeButtons();
        ApplyQualityStatusChrome();
        LoadToolbarPlacement();
        ApplySessionToolbarLayout();

        if (_session is not null)
        {
            return;
        }

        _outgoingWakeLock = OutgoingSessionWakeLockService.AcquireIfEnabled(_bridge);
        StartBridgeSession();
        if (IsSessionActive)
        {
            Focus();
        }
    }

    /// <summary>
    /// Async void, so the caller sees only what is set before the first await. Both paths set the
    /// closing flag and stop the idle timer. If the close was already deferred once, or no auto
    /// input block needs releasing, the close proceeds. Otherwise the close is cancelled and, after
    /// one maintenance interval to let the unblock go out, re-requested through RequestHostClose.
    /// </summary>
    private async void RemoteSessionWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _isClosingSession = true;
        _autoRemoteInputBlockQueued = false;
        _localInputIdleTimer.Stop();

        if (_closeAfterAutoBlockRelease)
        {
            return;
        }

        if (!RequestAutoRemoteInputUnblockForClose())
        {
            return;
        }

        e.Cancel = true;
        _closeAfterAutoBlockRelease = true;
        await Task.Delay(LocalViewerInputMaintenanceIntervalMilliseconds);
        RequestHostClose();
    }

    /// <summary>
    /// Runs at most once, guarded by _sessionWindowClosed. Mouse and keys are released before the
    /// flag is set and the session disposed, so release messages can still be sent. Bumping the
    /// generation makes every queued session event stale.
    /// </summary>
    private void RemoteSessionWindow_Closed(object? sender, EventArgs e)
    {
        if (_sessionWindowClosed)
        {
            return;
        }

        ReleaseViewerMouse("window-closed");
        ReleaseViewerKeys("window-closed", modifiersOnly: false);
        RetireViewerKeys();
        _sessionWindowClosed = true;
        _managedWindowLifetime.Cancel();
        Interlocked.Increment(ref _sessionEventGeneration);
        ResetRemoteCursorResources();
        ResetElevationRequestState("window-closed");
        RetireTerminalWindow();
        StopScreenshotWait();
        StopScreenshotNotice();
        // Interlocked.Exchange takes each owner out exactly once, so a concurrent reader sees
        // either the old instance or null and nothing is disposed twice.
        Interlocked.Exchange(ref _screenshotOwner, null)?.Dispose();
        Interlocked.Exchange(ref _audioPlayback, null)?.Dispose();
        Interlocked.Exchange(ref _voiceCapture, null)?.Dispose();
        if (_session is not null)
        {
            // The auto input block is released and the external engine stopped, with no fallback
            // activation, while the session still exists; the session is disposed only after that.
            ReleaseAutoRemoteInputBlock();
            StopExternalVideoEngine("session window closed", activateRustFallback: false);
            _session.Dispose();
            _session = null;
        }

        if (_outgoingWakeLock is not null)
        {
            _outgoingWakeLock.Dispose();
            _outgoingWakeLock = null;
        }

        // Each timer is stopped and its handler detached so that no tick can reach a disposed
        // session.
        _framePollTimer.Stop();
        _framePollTimer.Tick -= FramePollTimer_Tick;
        _localInputIdleTimer.Stop();
        _localInputIdleTimer.Tick -= LocalInputIdleTimer_Tick;
        _mouseMoveFlushTimer.Stop();
        _mouseMoveFlushTimer.Tick -= MouseMoveFlushTimer_Tick;
        RemoteImage.LostMouseCapture -= RemoteImage_LostMouseCapture;
        _markerClearTimer.Stop();
        _markerClearTimer.Tick -= MarkerClearTimer_Tick;
        _initialRelayFallbackTimer.Stop();
        _initialRelayFallbackTimer.Tick -= InitialRelayFallbackTimer_Tick;
        _hostElevationReconnectWatchdog.Stop();
        _hostElevationReconnectWatchdog.Tick -= HostElevationReconnectWatchdog_Tick;

        // The try/finally disposes and clears the stream even if disposing the cursor throws.
        if (_markerCursorStream is not null)
        {
            try
            {
                _markerCursor?.Dispose();
            }
            finally
            {
                _markerCursorStream.Dispose();
                _markerCursorStream = null;
                _markerCursor = null;
            }
        }
    }

    /// <summary>
    /// Re-posts itself to the UI thread when called from elsewhere, because ShowDialog touches UI
    /// elements.
    /// </summary>
    public void ShowSessionAlreadyStartedNotice()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ShowSessionAlreadyStartedNotice));
            return;
        }

        ShowDialog("notice", "Подключение уже запущено", "Подключение к этому рабочему столу уже запущено.", false);
    }

    /// <summary>
    /// Stamps the event with the generation current at the moment it is received.
    /// </summary>
    private void OnSessionEvent(string eventName, string payloadJson)
    {
        OnSessionEvent(_sessionEventGeneration, eventName, payloadJson);
    }

    /// <summary>
    /// Events are handled by kind. Voice events go only to voice capture, audio-reset goes to both
    /// voice capture and audio playback, and the other audio events go only to playback.
    /// Screenshot, terminal and clipboard events use their own inboxes. Everything else is
    /// optionally decoded here and then handled on the UI thread.
    /// </summary>
    private void OnSessionEvent(int generation, string eventName, string payloadJson)
    {
        if (_sessionWindowClosed)
        {
            return;
        }

        if (eventName is "voice-capture-start" or "voice-capture-stop" or "audio-reset")
        {
            Volatile.Read(ref _voiceCapture)?.Submit(generation, eventName, payloadJson);
            if (eventName != "audio-reset")
            {
                return;
            }
        }

        if (eventName is "audio-packet" or "audio-format" or "audio-reset" or "audio-permission")
        {
            Volatile.Read(ref _audioPlayback)?.Submit(generation, eventName, payloadJson);
            return;
        }

        if (eventName == "screenshot-packet")
        {
            var screenshotOwner = Volatile.Read(ref _screenshotOwner);
            // Accept runs on the calling thread. The UI callback then checks again that the window
            // is open, the generation is unchanged, the same screenshot owner is installed and the
            // completed id is still its current one, since any of these can change before the
            // callback runs.
            if (screenshotOwner is not null
                && screenshotOwner.Accept(generation, payloadJson, out var completedSessionId, out var screenshotError))
            {
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_sessionWindowClosed
                        || generation != _sessionEventGeneration
                        || !ReferenceEquals(screenshotOwner, _screenshotOwner)
                        || !screenshotOwner.IsCurrent(completedSessionId))
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(screenshotError))
                    {
                        SaveScreenshotToPictures();
                    }
                    else
                    {
                        StopScreenshotWait();
                        ShowDialog("notice-error", "Скриншот", screenshotError, false);
                    }
                }));
            }

            return;
        }

        if (eventName == "terminal-response")
        {
            Volatile.Read(ref _terminalInbox)?.Submit(generation, payloadJson);
            return;
        }

        // Clipboard events need the current generation and a live session with a non-zero id. The
        // inbox is given a liveness check, an apply callback bound to the captured session id and
        // a failure reporter.
        if (eventName is "clipboard-packet" or "clipboard-error")
        {
            if (generation != Volatile.Read(ref _sessionEventGeneration))
            {
                return;
            }
            var clipboardSession = Volatile.Read(ref _session);
            if (clipboardSession is null)
            {
                return;
            }

            var clipboardSessionId = clipboardSession.Id;
            if (clipboardSessionId == 0)
            {
                return;
            }
            // A clipboard-error event, or a packet the inbox refuses, is reported through
            // ReportClipboardFailure with the current generation.
            if (eventName == "clipboard-error"
                || !ClipboardInbox.Shared.Submit(
                    payloadJson,
                    () => !_sessionWindowClosed && generation == Volatile.Read(ref _sessionEventGeneration),
                    (round, packet) => _bridge.ApplyClipboard(clipboardSessionId, round, packet),
                    reason => ReportClipboardFailure(generation, reason)))
            {
                ReportClipboardFailure(generation, "Clipboard update rejected: payload limit.");
            }
            return;
        }

        // Liveness is recorded before dispatch, and only for the current generation, so a busy UI
        // queue does not delay it.
        if (generation == _sessionEventGeneration
            && string.Equals(eventName, "quality-status", StringComparison.Ordinal))
        {
            TrackQualityStatusLiveness(payloadJson, DateTime.UtcNow);
        }

        LogSessionEvent(generation, eventName, payloadJson);
        byte[]? cursorPixels = null;
        // Cursor pixels are decoded on the calling thread. Stale generations are dropped before
        // decoding, and invalid dimensions or data are logged and dropped.
        if (eventName == "cursor-data")
        {
            if (generation != _sessionEventGeneration)
            {
                return;
            }

            if (!RemoteCursorDecoder.TryDecode(
                ExtractJsonInt(payloadJson, "width", 0),
                ExtractJsonInt(payloadJson, "height", 0),
                ExtractJsonString(payloadJson, "rgbaZstd"),
                out cursorPixels))
            {
                WpfClientLog.Info("WPF remote cursor ignored: invalid compressed pixels or dimensions.");
                return;
            }
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // The generation is checked again on the UI thread because a close or reconnect
                // may have bumped it after the event was queued. Stale frame, quality-status and
                // cursor-position events are dropped without logging.
                if (_sessionWindowClosed || generation != _sessionEventGeneration)
                {
                    if (eventName != "frame"
                        && eventName != "quality-status"
                        && eventName != "cursor-position")
                    {
                        WpfClientLog.Info(
                            $"WPF ignored stale session event. event={eventName ?? string.Empty}, generation={generation}, current={_sessionEventGeneration}");
                    }
                    return;
                }

                // When dispatcher diagnostics are present, the handler runs inside a measurement
                // tagged with the event name; either way it gets the same arguments.
                var dispatcherDiagnostics = UiDispatcherDiagnostics.Current;
                if (dispatcherDiagnostics is null)
                {
                    HandleSessionEventOnUiThread(eventName, payloadJson, cursorPixels);
                }
                else
                {
                    dispatcherDiagnostics.Measure(
                        "session-event=" + eventName,
                        () => HandleSessionEventOnUiThread(eventName, payloadJson, cursorPixels));
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged here, so a failing handler never escapes the dispatcher
                // callback.
                WpfClientLog.Error("WPF session event handler failed. event=" + (eventName ?? string.Empty), ex);
            }
        }));
    }
}
