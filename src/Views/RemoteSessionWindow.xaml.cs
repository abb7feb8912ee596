/*
 * Holds the tuning constants, per-session state and construction paths of a WPF user control that
 * shows a remote session. Its fields track video frames, coalesced mouse input, toolbar dragging,
 * markers, elevation and signal-loss recovery. Every constructor reaches, through chained
 * this(...) calls, the constructor that takes id, mode, password, arguments, relay flag and relay
 * reason. The shorter public overloads fill in an empty password, null arguments and no relay. The
 * managed overloads also demand a desktop factory and build a DalraVioSessionBridge from the
 * option and video-directory callbacks. Two helpers queue UI work from any thread and publish
 * connection status, and two user32 imports expose keyboard layout and virtual-key mapping.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Controls;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;
using DalraVio.Client.Wpf.Views;
using DalraVio.Session;
using DalraVio.Settings;
using Point = System.Windows.Point;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow : UserControl
    {
        private const int RequiredSessionContractVersion = 97;

        /// <summary>Codec order of the toolbar codec wheel and the codec cycle.</summary>
        private static readonly string[] CodecCycle = { "vp8", "vp9", "av1", "h264", "h265" };

        /// <summary>
        /// Only two entries, "shrink" and "stretch", so stepping one position through this order
        /// and wrapping simply alternates between them.
        /// </summary>
        private static readonly string[] ViewStyleCycle = { "shrink", "stretch" };

        /// <summary>
        /// Common Windows display modes offered when the peer lists none (width, height).
        /// </summary>
        private static readonly int[,] WindowsResolutionFallbacks =
        {
            { 1024, 768 }, { 1280, 720 }, { 1280, 800 }, { 1280, 1024 }, { 1366, 768 }, { 1440, 900 },
            { 1600, 900 }, { 1680, 1050 }, { 1920, 1080 }, { 1920, 1200 }, { 2560, 1440 }, { 3840, 2160 },
        };

        /// <summary>
        /// Capture refreshes after a UAC prompt, all inside its 3 s recovery window.
        /// </summary>
        private static readonly int[] UacElevationCaptureRefreshDelaysMilliseconds = { 300, 1000, 2500 };

        /// <summary>
        /// A failed Direct route under the portable service is retried automatically.
        /// </summary>
        private const bool PortableServiceAutomaticDirectRetryEnabled = true;

        /// <summary>
        /// Remote input is not blocked automatically while the portable service runs: its start and
        /// reconnects already suppress the automatic block.
        /// </summary>
        private const bool AutomaticBlockInputAfterPortableServiceEnabled = false;

        internal bool ShowActivated { get; set; }

        /// <summary>
        /// Exposes the task stored in _managedRetirement without adding logic, so every reader
        /// awaits the same task instance that field holds at the time of the read.
        /// </summary>
        internal Task ManagedRetirement => _managedRetirement;

        internal event EventHandler HostCloseRequested;
        internal event EventHandler SessionChromeChanged;
        internal event EventHandler ToolbarTooSmallChanged;

        private Window _hostWindow;
        private bool _hostSelectsSession;
        /// <summary>
        /// Only the managed constructors set this, and they reject null with ArgumentNullException.
        /// The delegate takes a flag, a CancellationToken and an optional timeout, and yields the
        /// desktop configuration asynchronously.
        /// </summary>
        private Func<bool, CancellationToken, TimeSpan?, Task<ManagedDesktopWindowConfiguration>> _managedDesktopFactory;
        /// <summary>Relay-override сессии, выбранный до создания окна; null — в окне действует обычное решение.</summary>
        private bool? _managedForceRelay;
        private int _clipboardErrorPosted;
        /// <summary>
        /// Each video phase pairs a stall threshold with an equal refresh throttle: initial 6/6 s,
        /// early live 2/2 s, active 6/6 s, portable service 8/8 s and secure attention 8/8 s. Keep
        /// a pair in step when tuning one of its values.
        /// </summary>
        private const double InitialVideoStallSeconds = 6.0;
        private const double InitialVideoRefreshThrottleSeconds = 6.0;
        private const double EarlyLiveVideoRecoveryWindowSeconds = 15.0;
        private const double EarlyLiveVideoStallSeconds = 2.0;
        private const double EarlyLiveVideoRefreshThrottleSeconds = 2.0;
        private const double ActiveVideoStallSeconds = 6.0;
        private const double ActiveVideoRefreshThrottleSeconds = 6.0;
        private const double PortableServiceVideoStallSeconds = 8.0;
        private const double PortableServiceVideoRefreshThrottleSeconds = 8.0;
        private const double PortableServiceDecoderResetSeconds = 12.0;
        /// <summary>
        /// Every signal-loss value here is in seconds except SignalLossHardSessionRestartLimit,
        /// which is a count of 3. The fast hard restart (8 s) is far below the normal one (45 s),
        /// and both sit under a 20 s restart throttle.
        /// </summary>
        private const double SignalLossOverlaySeconds = 4.0;
        private const double SignalLossRecoveryRefreshIntervalSeconds = 5.0;
        private const double SignalLossRecoveryDecoderResetSeconds = 10.0;
        private const double SignalLossFreshQualityStatusSeconds = 6.0;
        private const double SignalLossZeroQualityOverlaySeconds = 3.0;
        private const double SignalLossNoQualityOverlaySeconds = 18.0;
        private const double SignalLossReconnectAfterSeconds = 2.0;
        private const double SignalLossInputRestoreSuppressSeconds = 12.0;
        private const double SignalLossReconnectInFlightSeconds = 3.0;
        private const double SignalLossReconnectEstablishedHoldSeconds = 2.0;
        private const double SignalLossControlRestoreSuppressSeconds = 3.0;
        private const double SignalLossHardSessionRestartAfterSeconds = 45.0;
        private const double SignalLossFastHardSessionRestartAfterSeconds = 8.0;
        private const double SignalLossHardSessionRestartThrottleSeconds = 20.0;
        private const double SignalLossProgressStaleHardRestartSeconds = 20.0;
        private const double SignalLossPostHardRestartReconnectGraceSeconds = 6.0;
        private const int SignalLossHardSessionRestartLimit = 3;
        /// <summary>
        /// At 30 s this defer is five times the 6 s active-video stall threshold above.
        /// </summary>
        private const double LiveQualityVideoRefreshDeferSeconds = 30.0;
        private const double InitialAutoBlockInputSuppressSeconds = 2.0;
        private const double LocalQualitySampleSeconds = 0.4;
        private const double QualityStatusRenderedFpsHoldSeconds = 10.0;
        private const double SignalLossReconnectThrottleSeconds = 5.0;
        private const double RetryableSignalLossMessageDebounceSeconds = 1.5;
        private const double AutoBlockInputFreshFrameSeconds = 1.5;
        private const double StaleBlockInputAckIgnoreSeconds = 10.0;
        private const double ForcedRemoteInputUnblockRetrySeconds = 1.0;
        private const double ForcedRemoteInputUnblockWindowSeconds = 8.0;
        private const double SecureAttentionVideoStallSeconds = 8.0;
        private const double SecureAttentionVideoRefreshThrottleSeconds = 8.0;
        private const double SecureAttentionAutoBlockPostExitPauseSeconds = 5.0;
        private const double PortableServiceAutoBlockSuppressSeconds = 2.0;
        /// <summary>
        /// This value is frames per second, not a duration. The exit hold beside it is 3000 ms, the
        /// same 3 s as SecureAttentionExitRefreshDebounceSeconds, expressed in milliseconds.
        /// </summary>
        private const int SecureAttentionRecoveryFps = 30;
        private const int SecureAttentionExitFpsHoldMilliseconds = 3000;
        private const double SecureAttentionExitRefreshDebounceSeconds = 3.0;
        private const double ToolbarMouseInputSuppressSeconds = 1.5;
        private const double UacElevationRecoverySeconds = 3.0;
        private const double ElevationRequestTimeoutSeconds = 30.0;

        /// <summary>
        /// Not-ready throttles (0.5, 0.1 and 0.25 s, with a 3 s fast phase) are much shorter than
        /// the regular reconnect throttles of 1 s first and retry, capped at 3 s. The punch
        /// timeouts of 1.0, 1.2 and 2.0 s all fall well inside the 60 s overall reconnect timeout.
        /// </summary>
        private const double HostElevationReconnectNotReadyThrottleSeconds = 0.5;
        private const double HostElevationReconnectNotReadyRetryThrottleSeconds = 0.1;
        private const double HostElevationReconnectNotReadySlowRetryThrottleSeconds = 0.25;
        private const double HostElevationNotReadyFastSeconds = 3.0;
        private const double HostElevationReconnectFirstThrottleSeconds = 1.0;
        private const double HostElevationReconnectRetryThrottleSeconds = 1.0;
        private const double HostElevationReconnectMaxThrottleSeconds = 3.0;
        private const double HostElevationNotReadyPunchTimeoutSeconds = 1.0;
        private const double HostElevationNotReadyRetryPunchTimeoutSeconds = 1.2;
        private const double HostElevationPunchTimeoutSeconds = 2.0;
        private const double HostElevationReconnectTimeoutSeconds = 60.0;
        /// <summary>
        /// These user-facing strings are in Russian. The elevation wait text names a chip that
        /// turns green with the label «Права повышены», so that label and this text must stay in
        /// agreement.
        /// </summary>
        private const string ClosedTransportUserMessage = "Не удалось подключиться. Соединение уже закрыто.";
        private const string HostElevationWaitTitle = "Повышение прав";
        private const string HostElevationWaitText = "Удалённый клиент подтвердил запрос. Ожидание UAC и переподключения — чип станет зелёным «Права повышены».";
        private const string OutgoingConnectWaitTitle = "Подключение...";
        private const string OutgoingConnectWaitText = "Вход после пароля или принятия.";
        private const string HostElevationReconnectTimeoutMessage = "Не удалось переподключиться после повышения прав.";
        /// <summary>
        /// Units differ within this group: the throttle is 3 s while the delay is 500 ms, so
        /// copying a value between them without converting gives a factor of 1000 error.
        /// PortableServiceDirectRetryLimit is a count of 2.
        /// </summary>
        private const double PortableServiceDirectRetryThrottleSeconds = 3.0;
        private const int PortableServiceDirectRetryLimit = 2;
        private const int PortableServiceDirectRetryDelayMilliseconds = 500;
        /// <summary>
        /// Both of these thresholds are exactly 0.0 seconds.
        /// </summary>
        private const double PortableServiceDirectRetryRequiredIdleSeconds = 0.0;
        private const double PortableServiceDirectRetryMaxInputDeferSeconds = 0.0;
        private const double PortableServiceDirectRetryEarlySessionWindowSeconds = 20.0;
        private const double LocalFirewallRepairThrottleSeconds = 60.0;
        /// <summary>
        /// Only a run of the same Unicode code unit is treated as accidental duplication;
        /// the window is short enough not to block rapid intentional repeated text.
        /// </summary>
        private const int LocalTextInputDuplicateSuppressMilliseconds = 120;
        private const int MaxRemoteCursorSize = 32;
        /// <summary>
        /// A 16 ms interval allows about 62 moves per second (1000 / 16). The 33 ms portable
        /// interval allows about 30. Drags under the portable service go back to 16 ms.
        /// </summary>
        private const int MouseMoveCoalesceIntervalMilliseconds = 16;
        private const int PortableMouseMoveCoalesceIntervalMilliseconds = 33;
        private const int PortableMouseDragCoalesceIntervalMilliseconds = 16;
        /// <summary>
        /// 120 is the standard Windows wheel delta per notch, so a raw delta of 240 works out to 2
        /// notches and a delta of 60 to half a notch.
        /// </summary>
        private const int MouseWheelDeltaPerNotch = 120;
        /// <summary>
        /// A 250 ms interval is four maintenance passes per second.
        /// </summary>
        private const int LocalViewerInputMaintenanceIntervalMilliseconds = 250;
        private const int MarkerClearDelayMilliseconds = 2000;
        /// <summary>
        /// Both relay-related delays are 4000 ms, that is 4 s, in milliseconds unlike the
        /// second-based constants above.
        /// </summary>
        private const int InitialRelayFallbackDelayMilliseconds = 4000;
        private const int RecentRelayFallbackHintDelayMilliseconds = 4000;
        /// <summary>
        /// Packed as 0xAARRGGBB, so the leading 0xFF byte makes the marker colour fully opaque.
        /// </summary>
        private const uint MarkerArgb = 0xFFFF3B37u;
        private const double MarkerStrokeThickness = 4.0;
        /// <summary>
        /// Four distinct consecutive codes, 0 to 3, for begin, point, end and clear; any code that
        /// compares against them relies on the values staying distinct.
        /// </summary>
        private const int MarkerActionBegin = 0;
        private const int MarkerActionPoint = 1;
        private const int MarkerActionEnd = 2;
        private const int MarkerActionClear = 3;
        /// <summary>
        /// WPF path markup of four closed figures, each opened with M and closed with Z.
        /// Coordinates span about 2.5 to 18.6 horizontally and 1.5 to 17.5 vertically, with the
        /// first figure starting at the lower-left point 2.5,17.5.
        /// </summary>
        private const string MarkerCursorGeometryData =
            "M2.5,17.5 L4.1,13.2 L6.7,15.8 Z " +
            "M4.1,13.2 L6.3,11 L9,13.7 L6.7,15.8 Z " +
            "M6.3,11 L13.8,3.5 L16.5,6.2 L9,13.7 Z " +
            "M13.8,3.5 L15.2,2.1 C15.8,1.5 16.8,1.5 17.4,2.1 L18,2.7 C18.6,3.3 18.6,4.3 18,4.9 L16.5,6.2 Z";
        private const double AutoBlockInputRetrySeconds = 20.0;
        /// <summary>
        /// This default is an int number of seconds, 5, while the neighbouring retry (20 s) and
        /// error-suppress (5 s) values are doubles.
        /// </summary>
        private const int DefaultAutoBlockInputReleaseIdleSeconds = 5;
        private const double AutoBlockInputErrorSuppressSeconds = 5.0;
        private const string AutoBlockInputIdleOptionKey = "wpf-auto-block-input-idle-seconds";
        /// <summary>
        /// Readonly, so only a constructor can assign it. The managed constructor builds it from
        /// the option and video-directory callbacks after its chained constructor has returned.
        /// </summary>
        private readonly DalraVioSessionBridge _bridge;
        private readonly string _sessionMode;
        private readonly string _sessionPassword;
        /// <summary>
        /// Starts as an empty string rather than null, so reads before any password is queued see
        /// an empty value.
        /// </summary>
        private string _queuedSessionPassword = string.Empty;
        private bool _queuedRememberPassword;
        private bool _outgoingPasswordSubmitted;
        private readonly string[] _sessionArgs;
        private readonly bool _forceRelay;
        private readonly string _forceRelayReason;
        private DalraVioSessionBridge.SessionHandle _session;
        private DalraVioVideoBridge _videoBridge;
        /// <summary>
        /// Marked volatile so a write on one thread becomes visible to readers on another without a
        /// lock. This gives visibility only, not atomic read-modify-write sequences.
        /// </summary>
        private volatile bool _externalVideoEngineEnabled;
        private int _externalFrameRenderPending;
        private long _externalFrameQueuedAt;
        private long _bitmapBusySince;
        private bool _externalFrameRetryNeeded;
        private int _externalVideoFailurePending;
        private int _externalVideoSessionGeneration;
        private ulong _lastExternalFrameGeneration;
        private ulong _lastExternalFrameSequence;
        private ulong _lastRustFrameSequence;
        private readonly Action _externalFrameRenderAction;
        private OutgoingSessionWakeLockService _outgoingWakeLock;
        private RemoteSessionViewModel _viewModel;
        private bool _hasRenderedFrame;
        private uint _frameWidth;
        private uint _frameHeight;
        private string _currentDialogType;
        private bool _currentDialogRetry;
        private WindowStyle _normalWindowStyle;
        private ResizeMode _normalResizeMode;
        private WindowState _normalWindowState;
        private Rect _normalWindowBounds;
        private bool _isFullscreen;
        private bool _fullscreenPeek;
        /// <summary>
        /// Measured in device-independent pixels of 1/96 inch, so at 150% display scaling 56 DIP
        /// covers 84 physical pixels.
        /// </summary>
        private const double FullscreenToolbarPeekDip = 56.0;
        private bool _suppressViewStyleSelectionChanged;
        private bool _suppressImageQualitySelectionChanged;
        private bool _suppressKeyboardModeSelectionChanged;
        private bool _isRemoteInputBlocked;
        private bool _autoRemoteInputBlockActive;
        private bool _autoRemoteInputBlockRequested;
        private bool _qualityStatusExpanded;
        // Draggable toolbar state. The toolbar can be pulled out of the fixed rail and
        // left anywhere inside the session surface; releasing near the rail glues it
        // back (with a snap guide while dragging).
        private bool _toolbarDragging;
        private bool _applyingToolbarLayout;
        private bool _toolbarSnapGuide;
        private bool _toolbarTooSmall;
        private bool _toolbarGlued;
        private bool _toolbarDragHooked;
        /// <summary>
        /// Point resolves to System.Windows.Point through the using alias, so drag coordinates are
        /// doubles in device-independent units, not integer pixels.
        /// </summary>
        private Point _toolbarDragOrigin;
        private double _toolbarDragStartLeft;
        private double _toolbarDragStartTop;
        private int _qualityPresentedFrames;
        private int _lastLocalQualityDelayMs;
        private bool _peerSasEnabled;
        private bool _portableServiceRunning;
        private int _portableServiceDirectRetryAttempts;
        private bool _portableServiceDirectRetryScheduled;
        private bool _portableServiceDirectRetryRelayFallbackHandled;
        private bool _localFirewallRepairInProgress;
        private bool _localFirewallRepairSucceeded;
        private bool _localFirewallRepairDirectRetryPending;
        private bool _directRetryPendingUntilSessionReady;
        private bool _autoRemoteInputBlockDenied;
        private bool _autoRemoteInputBlockPending;
        private bool _autoRemoteInputBlockQueued;
        private bool _closeAfterAutoBlockRelease;
        private bool _isClosingSession;
        private bool _clipboardTransferDialog;
        private bool _elevationRequestPending;
        private SessionStageTrace _elevationStageJournal;
        private SessionStageTrace _connectionStageJournal;
        private bool _elevationAcknowledgedInJournal;
        private bool _waitingHostElevationTakeover;
        private bool _hostElevationSessionRestarted;
        private bool _elevationReconnectPasswordUiSuppressed;
        private bool _hostElevationReconnectScheduled;
        private bool _hostElevationReconnectPending;
        private bool _hostElevationConnectBusy;
        private bool _hostElevationSkipDirectRetry;
        private ulong _elevationRequestSessionId;
        private int _hostElevationReconnectAttempts;
        private bool _isRecording;
        private int _recordingToastRevision;
        private SessionRecordingController _recordingController;
        private TerminalWindow _terminalWindow;
        private TerminalEventInbox _terminalInbox;
        private ScreenshotOwner _screenshotOwner;
        private DispatcherTimer _screenshotWait;
        private DispatcherTimer _screenshotNotice;
        private AudioPlaybackOwner _audioPlayback;
        private VoiceCaptureOwner _voiceCapture;
        private ViewerKeyReceipts _viewerKeys;
        private ViewerMouseReceipts _viewerMouse;
        /// <summary>
        /// Each access performs a fresh Volatile.Read of _viewerMouse, so a swap of that reference
        /// on another thread is seen. A null reference yields an empty mask of 0, and two
        /// successive accesses may read different owners.
        /// </summary>
        private int _remoteMouseButtonsDownMask => Volatile.Read(ref _viewerMouse)?.HeldMask ?? 0;
        private bool _terminalAutoOpened;
        private int _sessionEventGeneration;
        /// <summary>
        /// Volatile, like _externalVideoEngineEnabled, so a close recorded on one thread is seen by
        /// reads on another.
        /// </summary>
        private volatile bool _sessionWindowClosed;
        private bool _hasConnectionType;
        private bool _managedTransportStarted;
        private int _remoteCursorX;
        private int _remoteCursorY;
        private int _windowsSessionCount;
        private int _displayOriginX;
        private int _displayOriginY;

        /// <summary>
        /// A double in milliseconds: 400 ms, that is 0.4 s, the same span as
        /// LocalQualitySampleSeconds.
        /// </summary>
        private const double DisplaySwitchCoalesceMilliseconds = 400.0;
        private double _remoteCursorHotX;
        private double _remoteCursorHotY;
        private int _remoteCursorWidth;
        private int _remoteCursorHeight;
        private bool _remoteCursorImageReady;
        private bool _remoteCursorEmbedded;
        private bool _showRemoteCursor;
        private int _pendingRemoteWidth;
        private int _pendingRemoteHeight;
        private bool _markerModeEnabled;
        private bool _markerDrawing;
        private Cursor _markerCursor;
        private System.IO.MemoryStream _markerCursorStream;

        private bool _initialRelayFallbackRequested;
        private ulong _currentMarkerStrokeId;
        private Polyline _currentMarkerStroke;
        private long _lastMouseMoveSentTicks;
        private bool _pendingMouseMove;
        private long _pendingMouseMoveSinceTicks;
        private bool _pendingMouseMoveDrag;
        private long _lastDragMoveSentTicks;
        private int _dragMovesSinceLog;
        private int _dragGapsSinceLog;
        private long _dragGapTicksSinceLog;
        private long _dragGapMaxTicksSinceLog;
        private int _dragGapsOver40SinceLog;
        private long _dragPendingMaxTicksSinceLog;
        private int _toolbarPeekTogglesSinceLog;
        private int _mouseCaptureLostHeldSinceLog;
        /// <summary>
        /// Same type as _viewerMouse and _viewerKeys' namespace. The full qualification changes
        /// nothing because DalraVio.Client.Wpf.Services is already imported.
        /// </summary>
        private DalraVio.Client.Wpf.Services.ViewerMouseReceipts _pendingMouseOwner;
        private int _pendingMouseMoveMask;
        private int _pendingMouseMoveX;
        private int _pendingMouseMoveY;
        // Modifier state captured with the coalesced position, so the
        // flush and the next mask change replay one fully described snapshot.
        private bool _pendingMouseMoveAlt;
        private bool _pendingMouseMoveCtrl;
        private bool _pendingMouseMoveShift;
        private bool _pendingMouseMoveCommand;
        private int _mouseMovesSentSinceLog;
        private int _mouseMovesCoalescedSinceLog;
        private ulong _lastRenderedFrameSequence;
        private byte[] _frameCopyBuffer;
        private WriteableBitmap _videoBitmap;
        private int _renderedFrameCountSinceLog;
        private int _videoRefreshRequestsSinceFrame;
        private int _videoReconnectAttemptsSinceFrame;
        private int _signalLossRecoveryAttempts;
        private int _signalLossReconnectAttempts;
        private int _signalLossHardSessionRestartAttempts;
        private int _signalLossConnectionProgressGeneration;
        private bool _signalLossFastHardRestartAllowed;

        private int _lastMeasuredRenderedFps;
        private int _lastDisplayedFps;
        private bool _signalLossOverlayVisible;
        private bool _portableSignalLossReconnectArmed;
        private bool _restoreInputAfterSignalLossFrame;
        private bool _restoreInputAfterReconnectProgress;

        private bool _disableAutoRemoteInputBlockAfterReconnect;
        private int _forceRemoteInputUnblockAttempts;
        private bool _hasConnected;

        private bool _suppressResolutionSliderChange;

        /// <summary>
        /// Queues work from any thread at the priority DispatcherTimer ticks use.
        /// </summary>
        private void RunInTimerPriority(Action action)
        {
            // Once dispatcher shutdown has begun the action is dropped without running and without
            // an error, so callers must not rely on it completing.
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            // BeginInvoke returns at once and the action runs later on the dispatcher thread.
            // Background is the priority a default DispatcherTimer ticks at, below Input and
            // Render, so pending input and rendering run first.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }

        /// <summary>Shows the connection state as the caption's tooltip and logs it.</summary>
        private void SetConnectionStatus(string status)
        {
            // A null status is logged as an empty string, while the tooltip below receives the
            // null itself, which leaves the caption with no tooltip.
            WpfClientLog.Info("WPF viewer connection status: " + (status ?? string.Empty));
            // When SessionCaptionTextBlock is null the status is only logged; the log line above
            // is written either way.
            if (SessionCaptionTextBlock != null)
            {
                SessionCaptionTextBlock.ToolTip = status;
            }
        }

        /// <summary>
        /// CharSet.Unicode selects the wide Win32 entry point. The caller's StringBuilder needs
        /// room for the 8-character layout identifier plus its terminator, 9 characters. The result
        /// is true on success.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyboardLayoutName", CharSet = CharSet.Unicode)]
        private static extern bool GetKeyboardLayoutName(StringBuilder pwszKLID);

        /// <summary>
        /// Win32 translates a virtual-key code, scan code or character according to uMapType, and
        /// returns 0 when no translation exists, so callers must treat 0 as "no mapping".
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        /// <summary>
        /// Defaults the mode to "connect". The chain runs through (remoteId, sessionMode), then the
        /// five-argument overload with an empty password, null arguments and no relay, then the
        /// six-argument one with an empty relay reason.
        /// </summary>
        public RemoteSessionWindow(string remoteId)
            : this(remoteId, "connect")
        {
        }

        /// <summary>
        /// Managed overload for the default "connect" mode without relay; it forwards false and an
        /// empty reason into the managed constructor that does the validation and bridge setup.
        /// </summary>
        internal RemoteSessionWindow(
            string remoteId,
            Func<bool, CancellationToken, TimeSpan?, Task<ManagedDesktopWindowConfiguration>> factory,
            Func<string, string> globalOption,
            Func<string> videoDirectory)
            : this(remoteId, "connect", factory, globalOption, videoDirectory, false, string.Empty)
        {
        }

        /// <summary>
        /// Same as the overload above but passes the caller's relay flag and reason through
        /// unchanged.
        /// </summary>
        internal RemoteSessionWindow(
            string remoteId,
            Func<bool, CancellationToken, TimeSpan?, Task<ManagedDesktopWindowConfiguration>> factory,
            Func<string, string> globalOption,
            Func<string> videoDirectory,
            bool forceRelay,
            string forceRelayReason)
            : this(remoteId, "connect", factory, globalOption, videoDirectory, forceRelay, forceRelayReason)
        {
        }

        /// <summary>
        /// Managed overload with an explicit mode; like the others without relay arguments it
        /// forwards false and an empty reason.
        /// </summary>
        internal RemoteSessionWindow(
            string remoteId,
            string sessionMode,
            Func<bool, CancellationToken, TimeSpan?, Task<ManagedDesktopWindowConfiguration>> factory,
            Func<string, string> globalOption,
            Func<string> videoDirectory)
            : this(remoteId, sessionMode, factory, globalOption, videoDirectory, false, string.Empty)
        {
        }

        /// <summary>
        /// Every managed overload ends here. The chained call passes an empty password and null
        /// arguments, then this body runs only after that constructor has finished.
        /// </summary>
        internal RemoteSessionWindow(
            string remoteId,
            string sessionMode,
            Func<bool, CancellationToken, TimeSpan?, Task<ManagedDesktopWindowConfiguration>> factory,
            Func<string, string> globalOption,
            Func<string> videoDirectory,
            bool forceRelay,
            string forceRelayReason)
            : this(remoteId, sessionMode, string.Empty, null, forceRelay, forceRelayReason)
        {
            // The null check runs after the chained constructor, so a null factory throws only
            // once that earlier work has already run.
            _managedDesktopFactory = factory ?? throw new ArgumentNullException(nameof(factory));
            // Both callbacks are handed straight to the bridge constructor; this body does not
            // inspect or wrap them.
            _bridge = new DalraVioSessionBridge(globalOption, videoDirectory);
        }

        /// <summary>
        /// Passes an empty password, null arguments and no relay, so a caller of this overload can
        /// supply only an id and a mode.
        /// </summary>
        public RemoteSessionWindow(string remoteId, string sessionMode)
            : this(remoteId, sessionMode, string.Empty, null, false)
        {
        }

        /// <summary>
        /// Fills in only the relay reason, as an empty string, before reaching the six-argument
        /// constructor.
        /// </summary>
        public RemoteSessionWindow(string remoteId, string sessionMode, string sessionPassword, string[] sessionArgs, bool forceRelay)
            : this(remoteId, sessionMode, sessionPassword, sessionArgs, forceRelay, string.Empty)
        {
        }
    }
}
