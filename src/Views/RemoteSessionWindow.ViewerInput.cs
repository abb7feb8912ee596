/*
 * Handles the viewer's local key, text and mouse input for a remote session and the state that
 * depends on it. Local activity timestamps drive an automatic block of the peer's input, with
 * helpers for releasing it after an idle span or a 5 s hard cap, and a forced unblock that can be
 * retried within a time window. Block and unblock requests go through _bridge.ToggleOption as
 * "block-input" or "unblock-input", and the UTC timestamp fields use DateTime.MinValue to mean
 * unset. Secure-attention exit and UAC elevation each open a short video-recovery window that
 * pauses automatic blocking and schedules delayed refreshes on the dispatcher. The file also
 * styles the toolbar and elevation button, runs the fullscreen toolbar peek, and draws marker
 * strokes locally while sending them to the peer.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Views;

public partial class RemoteSessionWindow : UserControl
{
	/// <summary>
	/// While the snap guide is on, a fixed brush is set directly. Otherwise the border and grip are
	/// bound with SetResourceReference, so they follow later changes to the named theme resources.
	/// </summary>
	private void ApplyToolbarSnapChrome()
	{
		if (SessionToolbarBorder != null)
		{
			if (_toolbarSnapGuide)
			{
				SessionToolbarBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(115, 107, 87, 224));
			}
			else
			{
				SessionToolbarBorder.SetResourceReference(Border.BorderBrushProperty, "ViewerToolbarStrokeBrush");
			}
			if (ToolbarGrip != null)
			{
				ToolbarGrip.SetResourceReference(Control.ForegroundProperty, _toolbarSnapGuide ? "AccentBrush" : "ToolbarGripBrush");
			}
		}
	}

	/// <summary>
	/// The elevation button gets one fixed colour set when the peer has secure attention enabled
	/// and another when it does not. It is dimmed to 0.72 opacity only while an elevation request
	/// is pending and not yet granted.
	/// </summary>
	private void ApplyElevatedToolbarChrome()
	{
		if (ElevationButton != null)
		{
			if (_peerSasEnabled)
			{
				ElevationButton.Background = new SolidColorBrush(Color.FromRgb(226, 246, 233));
				ElevationButton.BorderBrush = Brushes.Transparent;
				ElevationButton.Foreground = new SolidColorBrush(Color.FromRgb(47, 191, 107));
			}
			else
			{
				ElevationButton.Background = new SolidColorBrush(Color.FromRgb(255, 242, 204));
				ElevationButton.BorderBrush = Brushes.Transparent;
				ElevationButton.Foreground = new SolidColorBrush(Color.FromRgb(230, 157, 0));
			}
			ElevationButton.Opacity = (_elevationRequestPending && !_peerSasEnabled) ? 0.72 : 1.0;
		}
	}

	private void ShowElevationNotice()
	{
		if (ElevationNoticeCard != null)
		{
			ElevationNoticeCard.Visibility = Visibility.Visible;
		}
	}

	private void ElevationNoticeOk_Click(object sender, RoutedEventArgs e)
	{
		if (ElevationNoticeCard != null)
		{
			ElevationNoticeCard.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Besides extending the suppression deadline, this drops any queued mouse move and releases
	/// mouse capture, so an in-progress drag stops sending input at once.
	/// </summary>
	private void SuppressRemoteMouseInput(string reason, double seconds)
	{
		// The window is at least 0.1 s long, and it only ever extends, so a shorter later call never
		// cuts an earlier window short.
		DateTime until = DateTime.UtcNow.AddSeconds(Math.Max(0.1, seconds));
		if (until > _suppressRemoteMouseInputUntilUtc)
		{
			_suppressRemoteMouseInputUntilUtc = until;
		}
		DiscardPendingMouseMove();
		if (RemoteImage.IsMouseCaptured)
		{
			RemoteImage.ReleaseMouseCapture();
		}
		WpfClientLog.Info("WPF suppressed remote mouse input. reason=" + (reason ?? string.Empty) + ", seconds=" + seconds.ToString("0.###", CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// The deadline is inclusive, and the unset sentinel means input was never suppressed.
	/// </summary>
	private bool IsRemoteMouseInputSuppressed()
	{
		if (_suppressRemoteMouseInputUntilUtc != DateTime.MinValue)
		{
			return DateTime.UtcNow <= _suppressRemoteMouseInputUntilUtc;
		}
		return false;
	}

	/// <summary>
	/// Records the time of local viewer input and keeps the idle timer running. The heavier upkeep
	/// (queueing an automatic block and refreshing the cursor overlay and image cursor) runs only
	/// when a new active period starts or when LocalViewerInputMaintenanceIntervalMilliseconds have
	/// passed since it last ran. A continuous stream of mouse or key events therefore triggers at
	/// most one upkeep pass per interval.
	/// </summary>
	private void MarkLocalViewerInput()
	{
		DateTime utcNow = DateTime.UtcNow;
		// This must be computed before the timestamp is updated, because afterwards the check
		// would always report input as active.
		bool startsNewActivePeriod = !IsLocalViewerInputActiveAt(utcNow);
		_lastLocalViewerInputUtc = utcNow;
		if (!_localInputIdleTimer.IsEnabled)
		{
			_localInputIdleTimer.Start();
		}
		if (startsNewActivePeriod || _lastLocalViewerInputMaintenanceUtc == DateTime.MinValue || (utcNow - _lastLocalViewerInputMaintenanceUtc).TotalMilliseconds >= LocalViewerInputMaintenanceIntervalMilliseconds)
		{
			_lastLocalViewerInputMaintenanceUtc = utcNow;
			// Only queues the block. EnsureAutoRemoteInputBlocked is what actually sends the
			// request, and it clears this flag whether the send succeeds or fails.
			_autoRemoteInputBlockQueued = true;
			UpdateRemoteCursorOverlay();
			UpdateRemoteImageCursor();
		}
	}

	/// <summary>
	/// Clears every automatic-block flag and timestamp. _isRemoteInputBlocked is cleared only when
	/// automatic blocking had some part in it, so a block the user set by hand survives. With
	/// suppressRetry, automatic blocking is paused by setting the deadline to 12 s from now rather
	/// than extending it.
	/// </summary>
	private void ResetAutoRemoteInputBlockTracking(string reason, bool suppressRetry)
	{
		// Captured before the flags are cleared, because the unblock decision and the log line
		// both need the old state.
		bool autoBlockInvolved = _autoRemoteInputBlockActive || _autoRemoteInputBlockRequested || _autoRemoteInputBlockPending || _autoRemoteInputBlockDenied;
		_autoRemoteInputBlockActive = false;
		_autoRemoteInputBlockRequested = false;
		_autoRemoteInputBlockPending = false;
		_autoRemoteInputBlockDenied = false;
		_autoRemoteInputBlockQueued = false;
		_autoRemoteInputBlockSinceUtc = DateTime.MinValue;
		if (autoBlockInvolved)
		{
			_isRemoteInputBlocked = false;
		}
		_lastAutoBlockInputRequestUtc = DateTime.MinValue;
		_suppressAutoBlockInputErrorUntilUtc = DateTime.MinValue;
		if (suppressRetry)
		{
			_suppressAutoBlockInputUntilUtc = DateTime.UtcNow.AddSeconds(12.0);
		}
		if (autoBlockInvolved || suppressRetry)
		{
			WpfClientLog.Info("WPF reset automatic block-input tracking. reason=" + (reason ?? string.Empty) + ", suppressRetry=" + suppressRetry);
		}
		UpdateBlockInputMenu();
	}

	/// <summary>
	/// A zero or negative duration is ignored. The deadline only ever moves later, and the log line
	/// truncates the seconds to a whole number.
	/// </summary>
	private void SuppressAutomaticBlockInput(string reason, double seconds)
	{
		if (!(seconds <= 0.0))
		{
			DateTime until = DateTime.UtcNow.AddSeconds(seconds);
			if (!(until <= _suppressAutoBlockInputUntilUtc))
			{
				_suppressAutoBlockInputUntilUtc = until;
				WpfClientLog.Info("WPF suppressed automatic block-input. reason=" + (reason ?? string.Empty) + ", seconds=" + ((int)seconds).ToString());
			}
		}
	}

	private bool IsLocalViewerInputActive
	{
		get
		{
			if (_lastLocalViewerInputUtc != DateTime.MinValue)
			{
				return IsLocalViewerInputActiveAt(DateTime.UtcNow);
			}
			return false;
		}
	}

	/// <summary>
	/// Input counts as active while the time since the last input is strictly less than the release
	/// idle span. For example, with a 3 s span, input 2.5 s ago is active and input exactly 3 s ago
	/// is not. A non-positive span turns activity tracking off.
	/// </summary>
	private bool IsLocalViewerInputActiveAt(DateTime now)
	{
		if (_lastLocalViewerInputUtc == DateTime.MinValue)
		{
			return false;
		}
		double autoBlockInputReleaseIdleSeconds = GetAutoBlockInputReleaseIdleSeconds();
		if (autoBlockInputReleaseIdleSeconds <= 0.0)
		{
			return false;
		}
		return (now - _lastLocalViewerInputUtc).TotalSeconds < autoBlockInputReleaseIdleSeconds;
	}

	/// <summary>
	/// Release is allowed once the viewer has been idle for at least the release span, using &gt;=
	/// so it is the exact complement of IsLocalViewerInputActiveAt. It is refused during the
	/// automatic-block pause, while a toggle is still pending, or when nothing is blocked.
	/// </summary>
	private bool CanReleaseAutoRemoteInputBlock
	{
		get
		{
			if (DateTime.UtcNow < _suppressAutoBlockInputUntilUtc)
			{
				return false;
			}
			double autoBlockInputReleaseIdleSeconds = GetAutoBlockInputReleaseIdleSeconds();
			if ((_autoRemoteInputBlockActive || _isRemoteInputBlocked) && !_autoRemoteInputBlockPending && autoBlockInputReleaseIdleSeconds > 0.0 && _lastLocalViewerInputUtc != DateTime.MinValue)
			{
				return (DateTime.UtcNow - _lastLocalViewerInputUtc).TotalSeconds >= autoBlockInputReleaseIdleSeconds;
			}
			return false;
		}
	}

	/// <summary>
	/// Measures from the block start time, or from the last request if the start was never
	/// recorded. For example, a request at t=0 with no start time gives true from t=5.0 s on. It is
	/// false when nothing is blocked or pending.
	/// </summary>
	private bool HasAutoRemoteInputBlockHardCapElapsed(DateTime now)
	{
		if (!_autoRemoteInputBlockActive && !_isRemoteInputBlocked && !_autoRemoteInputBlockPending)
		{
			return false;
		}
		DateTime blockSince = ((_autoRemoteInputBlockSinceUtc != DateTime.MinValue) ? _autoRemoteInputBlockSinceUtc : _lastAutoBlockInputRequestUtc);
		if (blockSince != DateTime.MinValue)
		{
			return (now - blockSince).TotalSeconds >= 5.0;
		}
		return false;
	}

	/// <summary>
	/// The 10 s window is inclusive, and no recorded request means false.
	/// </summary>
	private bool HasRecentAutomaticBlockInputRequest(DateTime now)
	{
		if (_lastAutoBlockInputRequestUtc != DateTime.MinValue)
		{
			return (now - _lastAutoBlockInputRequestUtc).TotalSeconds <= 10.0;
		}
		return false;
	}

	/// <summary>
	/// Automatic blocking requires at least one rendered frame and a frame received within
	/// AutoBlockInputFreshFrameSeconds.
	/// </summary>
	private bool HasFreshVideoForAutoRemoteInputBlock(DateTime now)
	{
		if (_hasRenderedFrame && _lastFrameReceivedUtc != DateTime.MinValue)
		{
			return (now - _lastFrameReceivedUtc).TotalSeconds <= AutoBlockInputFreshFrameSeconds;
		}
		return false;
	}

	/// <summary>
	/// Opens a forced-unblock window of at least 1 s, which can only be extended, and extends the
	/// window for ignoring stale block-on reports to the same time. The attempt time and counter
	/// are reset so the first request goes out now and retries are timed from it.
	/// </summary>
	private void BeginForcedRemoteInputUnblock(string reason, double seconds)
	{
		if (_session != null && _blockInputPermission)
		{
			DateTime utcNow = DateTime.UtcNow;
			DateTime until = utcNow.AddSeconds(Math.Max(1.0, seconds));
			if (until > _forceRemoteInputUnblockUntilUtc)
			{
				_forceRemoteInputUnblockUntilUtc = until;
			}
			if (until > _ignoreStaleBlockInputOnUntilUtc)
			{
				_ignoreStaleBlockInputOnUntilUtc = until;
			}
			_lastForceRemoteInputUnblockUtc = DateTime.MinValue;
			_forceRemoteInputUnblockAttempts = 0;
			RequestForcedRemoteInputUnblock(reason);
		}
	}

	/// <summary>
	/// A retry is sent only inside the forced window and only once
	/// ForcedRemoteInputUnblockRetrySeconds have passed since the last attempt. The permission
	/// check is left to RequestForcedRemoteInputUnblock.
	/// </summary>
	private void RetryForcedRemoteInputUnblock(DateTime now)
	{
		if (_session != null && !(_forceRemoteInputUnblockUntilUtc == DateTime.MinValue) && !(now > _forceRemoteInputUnblockUntilUtc) && (_lastForceRemoteInputUnblockUtc == DateTime.MinValue || (now - _lastForceRemoteInputUnblockUtc).TotalSeconds >= ForcedRemoteInputUnblockRetrySeconds))
		{
			RequestForcedRemoteInputUnblock("retry");
		}
	}

	/// <summary>
	/// Sends an unblock request and clears all local block flags whether or not the send succeeded,
	/// so the menu shows input as unblocked at once. It also counts the attempt and moves the
	/// automatic-block error-suppression deadline forward.
	/// </summary>
	private void RequestForcedRemoteInputUnblock(string reason)
	{
		if (_session != null && _blockInputPermission)
		{
			DateTime utcNow = DateTime.UtcNow;
			_lastForceRemoteInputUnblockUtc = utcNow;
			_forceRemoteInputUnblockAttempts++;
			_suppressAutoBlockInputErrorUntilUtc = utcNow.AddSeconds(AutoBlockInputErrorSuppressSeconds);
			bool sent = _bridge.ToggleOption(_session.Id, "unblock-input");
			_isRemoteInputBlocked = false;
			_autoRemoteInputBlockActive = false;
			_autoRemoteInputBlockRequested = false;
			_autoRemoteInputBlockPending = false;
			_autoRemoteInputBlockDenied = false;
			UpdateBlockInputMenu();
			WpfClientLog.Info("WPF forced remote input unblock requested. reason=" + (reason ?? string.Empty) + ", sent=" + sent + ", attempt=" + _forceRemoteInputUnblockAttempts);
		}
	}

	/// <summary>
	/// Requests an automatic block only when every gate passes. The gates are: no active pause, not
	/// disabled after reconnect, the portable-service rule allows it, the video is fresh, and the
	/// session is active, interactive and not closing. Signal-loss and video-recovery states must
	/// be clear, permission must be granted, and nothing may already be blocked or pending.
	/// </summary>
	private void EnsureAutoRemoteInputBlocked()
	{
		DateTime utcNow = DateTime.UtcNow;
		if (!(utcNow < _suppressAutoBlockInputUntilUtc))
		{
			if (!_disableAutoRemoteInputBlockAfterReconnect && (!_portableServiceRunning || AutomaticBlockInputAfterPortableServiceEnabled) && HasFreshVideoForAutoRemoteInputBlock(utcNow) && _session != null && !_isClosingSession && IsSessionActive && IsInteractiveSession && !_signalLossOverlayVisible && !_restoreInputAfterSignalLossFrame && !IsVideoRecoveryActive(utcNow) && _blockInputPermission && !_autoRemoteInputBlockActive && !_autoRemoteInputBlockPending && !_isRemoteInputBlocked)
			{
				double autoBlockInputReleaseIdleSeconds = GetAutoBlockInputReleaseIdleSeconds();
				// After a denied request, retries wait AutoBlockInputRetrySeconds from the last
				// request, and any two requests are at least 1 s apart. For example, with a
				// request at t=0, a call at t=0.4 s is skipped.
				if (!(autoBlockInputReleaseIdleSeconds <= 0.0) && (!_autoRemoteInputBlockDenied || !(_lastAutoBlockInputRequestUtc != DateTime.MinValue) || (!((utcNow - _lastAutoBlockInputRequestUtc).TotalSeconds < AutoBlockInputRetrySeconds)))
					&& (_lastAutoBlockInputRequestUtc == DateTime.MinValue || !((utcNow - _lastAutoBlockInputRequestUtc).TotalSeconds < 1.0)))
				{
					// The request time is stamped before sending, so failed sends are throttled
					// too.
					_lastAutoBlockInputRequestUtc = utcNow;
					SuppressAutoBlockInputError(10.0);
					// On success the block is marked requested and pending, which stops both a
					// second request and a release until the pending state is cleared.
					if (_bridge.ToggleOption(_session.Id, "block-input"))
					{
						_autoRemoteInputBlockRequested = true;
						_autoRemoteInputBlockPending = true;
						_autoRemoteInputBlockQueued = false;
						WpfClientLog.Info("WPF automatic block-input requested. releaseIdleSeconds=" + autoBlockInputReleaseIdleSeconds.ToString("0.###", CultureInfo.InvariantCulture));
						UpdateBlockInputMenu();
					}
					else
					{
						// On failure the attempt is marked denied, which engages the retry delay
						// above, and the error-suppression deadline is cleared.
						_autoRemoteInputBlockRequested = false;
						_autoRemoteInputBlockDenied = true;
						_autoRemoteInputBlockActive = false;
						_autoRemoteInputBlockPending = false;
						_autoRemoteInputBlockQueued = false;
						_suppressAutoBlockInputErrorUntilUtc = DateTime.MinValue;
					}
				}
			}
		}
	}

	/// <summary>
	/// This is the one source of the idle span used by the activity, release and request checks.
	/// </summary>
	private double GetAutoBlockInputReleaseIdleSeconds()
	{
		return DefaultAutoBlockInputReleaseIdleSeconds;
	}

	private void ReleaseAutoRemoteInputBlock()
	{
		ReleaseAutoRemoteInputBlock(force: false);
	}

	/// <summary>
	/// Sends an unblock only when automatic blocking is involved, something is blocked, and no
	/// toggle is pending. Success sets pending so the request is not repeated. With force,
	/// automatic re-blocking is also paused for 5 s.
	/// </summary>
	private void ReleaseAutoRemoteInputBlock(bool force)
	{
		if (_session != null && (_isRemoteInputBlocked || _autoRemoteInputBlockActive || _autoRemoteInputBlockPending) && (_autoRemoteInputBlockActive || _autoRemoteInputBlockRequested || _autoRemoteInputBlockPending) && !_autoRemoteInputBlockPending)
		{
			_autoRemoteInputBlockRequested = false;
			_autoRemoteInputBlockQueued = false;
			SuppressAutoBlockInputError(AutoBlockInputErrorSuppressSeconds);
			if (_bridge.ToggleOption(_session.Id, "unblock-input"))
			{
				_autoRemoteInputBlockPending = true;
				if (force)
				{
					_suppressAutoBlockInputUntilUtc = DateTime.UtcNow.AddSeconds(5.0);
					WpfClientLog.Info("WPF automatic unblock-input requested after 5s cap.");
				}
				else
				{
					WpfClientLog.Info("WPF automatic unblock-input requested.");
				}
				UpdateBlockInputMenu();
			}
		}
	}

	/// <summary>
	/// Used before closing: it acts only when the remote is blocked and automatic blocking is
	/// involved, so a manual block is left alone. The state is switched to pending before sending,
	/// and the method returns whether the bridge accepted the request.
	/// </summary>
	private bool RequestAutoRemoteInputUnblockForClose()
	{
		if (_session == null || !_isRemoteInputBlocked || (!_autoRemoteInputBlockActive && !_autoRemoteInputBlockRequested && !_autoRemoteInputBlockPending))
		{
			return false;
		}
		_autoRemoteInputBlockRequested = false;
		_autoRemoteInputBlockActive = false;
		_autoRemoteInputBlockPending = true;
		_autoRemoteInputBlockQueued = false;
		SuppressAutoBlockInputError(AutoBlockInputErrorSuppressSeconds);
		bool sent = _bridge.ToggleOption(_session.Id, "unblock-input");
		WpfClientLog.Info("WPF automatic unblock-input requested before session close. sent=" + sent);
		UpdateBlockInputMenu();
		return sent;
	}

	/// <summary>
	/// A fullscreen Escape that is handled consumes the key entirely. Otherwise keys count as
	/// viewer activity only when no local dialog is open, but they are forwarded to Window_KeyDown
	/// either way.
	/// </summary>
	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (!TryHandleFullscreenEscape(e))
		{
			if (!IsLocalDialogOpen())
			{
				MarkLocalViewerInput();
			}
			Window_KeyDown(sender, e);
		}
	}

	private void OnPreviewKeyUp(object sender, KeyEventArgs e)
	{
		if (!IsLocalDialogOpen())
		{
			MarkLocalViewerInput();
		}
		Window_KeyUp(sender, e);
	}

	/// <summary>
	/// Text input only updates activity and is not forwarded from here.
	/// </summary>
	private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		if (!IsLocalDialogOpen())
		{
			MarkLocalViewerInput();
		}
	}

	/// <summary>
	/// When the host shows several sessions and this one is not selected, keys and the automatic
	/// block are released but mouse capture is kept. On a plain deactivation, capture is released
	/// too.
	/// </summary>
	private void OnViewerDeactivated(object sender, EventArgs e)
	{
		if (_hostSelectsSession && !_isSelectedInHost)
		{
			ReleaseViewerKeys("viewer-tab-inactive", false);
			ReleaseAutoRemoteInputBlock();
		}
		else
		{
			ReleaseViewerKeys("viewer-deactivated", false);
			ReleaseAutoRemoteInputBlock();
			if (RemoteImage.IsMouseCaptured)
			{
				RemoteImage.ReleaseMouseCapture();
			}
		}
	}

	private void OnFullscreenClick(object sender, RoutedEventArgs e)
	{
		FullscreenButton_Click(sender, e);
	}

	/// <summary>
	/// When secure attention is already enabled on the peer, a notice is shown instead of sending
	/// another elevation request.
	/// </summary>
	private void OnElevationClick(object sender, RoutedEventArgs e)
	{
		if (_peerSasEnabled)
		{
			ShowElevationNotice();
		}
		else
		{
			RequestElevationButton_Click(sender, e);
		}
	}

	/// <summary>
	/// A null payload is treated as empty. Only a tag containing "elevated-foreground", matched
	/// without regard to case, starts secure-attention exit recovery, and every other tag is
	/// ignored.
	/// </summary>
	private void HandleCancelMsgBox(string payloadJson)
	{
		string tag = ExtractJsonString(payloadJson ?? string.Empty, "tag");
		if (!string.IsNullOrWhiteSpace(tag) && tag.IndexOf("elevated-foreground", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			BeginSecureAttentionExitVideoRecovery("cancel-msgbox:" + tag);
		}
	}

	/// <summary>
	/// Opens a 5 s recovery window, pauses automatic blocking, and holds the recovery frame rate.
	/// Two refreshes are then scheduled: one at 100 ms tagged "-fast" that always refreshes, and
	/// one at 900 ms that is skipped if fresh frames have already arrived.
	/// </summary>
	private void BeginSecureAttentionExitVideoRecovery(string reason)
	{
		DateTime utcNow = DateTime.UtcNow;
		_lastSecureAttentionExitRefreshUtc = utcNow;
		_secureAttentionRecoveryUntilUtc = utcNow.AddSeconds(5.0);
		_suppressAutoBlockInputUntilUtc = utcNow.AddSeconds(SecureAttentionAutoBlockPostExitPauseSeconds);
		WpfClientLog.Info("WPF secure-attention exit video recovery started. reason=" + reason);
		if (_session != null)
		{
			ulong id = _session.Id;
			HoldSecureAttentionRecoveryFps(id, SecureAttentionExitFpsHoldMilliseconds, "sas-exit");
			ScheduleSecureAttentionExitVideoRefresh(id, 100, reason + "-fast", resetDecoder: false, resetSurface: false);
			ScheduleSecureAttentionExitVideoRefresh(id, 900, reason, resetDecoder: false, resetSurface: false);
		}
	}

	/// <summary>
	/// The session id check drops the refresh when the session was replaced or closed during the
	/// delay.
	/// </summary>
	private async void ScheduleSecureAttentionExitVideoRefresh(ulong sessionId, int delayMilliseconds, string reason, bool resetDecoder, bool resetSurface)
	{
		await Task.Delay(delayMilliseconds);
		if (_session != null && _session.Id == sessionId)
		{
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				RequestSecureAttentionExitVideoRefresh(reason, resetDecoder, resetSurface);
			}, Array.Empty<object>());
		}
	}

	/// <summary>
	/// The window end is inclusive, and the unset sentinel means no recovery is running.
	/// </summary>
	private bool IsSecureAttentionVideoRecoveryActive(DateTime now)
	{
		if (_secureAttentionRecoveryUntilUtc != DateTime.MinValue)
		{
			return now <= _secureAttentionRecoveryUntilUtc;
		}
		return false;
	}

	private bool IsUacElevationVideoRecoveryActive(DateTime now)
	{
		if (_uacElevationRecoveryUntilUtc != DateTime.MinValue)
		{
			return now <= _uacElevationRecoveryUntilUtc;
		}
		return false;
	}

	private bool IsVideoRecoveryActive(DateTime now)
	{
		if (!IsSecureAttentionVideoRecoveryActive(now))
		{
			return IsUacElevationVideoRecoveryActive(now);
		}
		return true;
	}

	/// <summary>
	/// Opens the UAC recovery window, pauses automatic blocking for the same span, and schedules
	/// one refresh for each delay in UacElevationCaptureRefreshDelaysMilliseconds.
	/// </summary>
	private void BeginUacElevationVideoRecovery(ulong sessionId)
	{
		DateTime utcNow = DateTime.UtcNow;
		_uacElevationRecoveryUntilUtc = utcNow.AddSeconds(UacElevationRecoverySeconds);
		SuppressAutomaticBlockInput("uac-elevation-video-recovery", UacElevationRecoverySeconds);
		WpfClientLog.Info("WPF UAC elevation video recovery started. session=" + sessionId + ", seconds=" + UacElevationRecoverySeconds.ToString("0.###", CultureInfo.InvariantCulture));
		foreach (int delayMilliseconds in UacElevationCaptureRefreshDelaysMilliseconds)
		{
			ScheduleUacElevationVideoRecovery(sessionId, delayMilliseconds, "uac-elevation-refresh");
		}
	}

	/// <summary>
	/// The refresh is not queued once dispatcher shutdown has begun. The session id and window are
	/// checked when the request runs.
	/// </summary>
	private async void ScheduleUacElevationVideoRecovery(ulong sessionId, int delayMilliseconds, string reason)
	{
		await Task.Delay(delayMilliseconds);
		if (base.Dispatcher.HasShutdownStarted || base.Dispatcher.HasShutdownFinished)
		{
			return;
		}
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			RequestUacElevationVideoRecovery(sessionId, reason);
		}, Array.Empty<object>());
	}

	/// <summary>
	/// A refresh runs only for the same session, only when a video surface exists, and only inside
	/// the window. The last-refresh time is updated only when the bridge accepts the refresh.
	/// </summary>
	private void RequestUacElevationVideoRecovery(ulong sessionId, string reason)
	{
		if (_session != null && _session.Id == sessionId && HasVideoSurface)
		{
			DateTime utcNow = DateTime.UtcNow;
			if (IsUacElevationVideoRecoveryActive(utcNow))
			{
				int currentDisplayIndex = _viewModel.CurrentDisplayIndex;
				bool refreshed = _bridge.RefreshVideo(_session.Id, currentDisplayIndex);
				_lastVideoRefreshRequestUtc = (refreshed ? utcNow : _lastVideoRefreshRequestUtc);
				WpfClientLog.Info("WPF UAC elevation video recovery requested. reason=" + (reason ?? string.Empty) + ", display=" + currentDisplayIndex + ", refresh=" + refreshed);
			}
		}
	}

	/// <summary>
	/// A temporary frame-rate hold is tried first. The plain custom frame-rate call is the fallback
	/// used only when the temporary hold is refused.
	/// </summary>
	private void HoldSecureAttentionRecoveryFps(ulong sessionId, int holdMilliseconds, string reason)
	{
		bool temporaryHeld = _bridge.SetTemporaryCustomFps(sessionId, SecureAttentionRecoveryFps, holdMilliseconds);
		bool fallbackSet = false;
		if (!temporaryHeld)
		{
			fallbackSet = _bridge.SetCustomFps(sessionId, SecureAttentionRecoveryFps, false);
		}
		WpfClientLog.Info("WPF secure-attention FPS hold requested. reason=" + reason + ", fps=" + SecureAttentionRecoveryFps + ", durationMs=" + holdMilliseconds + ", temporary=" + temporaryHeld + ", fallback=" + fallbackSet);
	}

	/// <summary>
	/// Non-fast refreshes are skipped when a frame has arrived since the exit began and is under 1
	/// s old. For example, with the exit at t=0, a frame at 0.6 s and the refresh at 0.9 s, the
	/// frame is 0.3 s old, so the refresh is skipped.
	/// </summary>
	private void RequestSecureAttentionExitVideoRefresh(string reason, bool resetDecoder, bool resetSurface)
	{
		if (_session != null && HasVideoSurface)
		{
			DateTime utcNow = DateTime.UtcNow;
			if (IsSecureAttentionVideoRecoveryActive(utcNow))
			{
				int currentDisplayIndex = _viewModel.CurrentDisplayIndex;
				if (resetSurface)
				{
					ResetVideoSurfaceAfterRemoteGeometryChange();
				}
				if (!reason.EndsWith("-fast", StringComparison.OrdinalIgnoreCase) && _lastSecureAttentionExitRefreshUtc != DateTime.MinValue && _lastFrameReceivedUtc > _lastSecureAttentionExitRefreshUtc && (utcNow - _lastFrameReceivedUtc).TotalSeconds < 1.0)
				{
					WpfClientLog.Info("WPF secure-attention exit video refresh skipped because fresh frames are already arriving. reason=" + reason + ", ms since frame=" + (int)(utcNow - _lastFrameReceivedUtc).TotalMilliseconds);
				}
				else
				{
					// The && short-circuits, so the decoder is reset only when resetDecoder is
					// requested.
					bool decoderReset = resetDecoder && _bridge.ResetDecoder(_session.Id, currentDisplayIndex);
					bool refreshed = _bridge.RefreshVideo(_session.Id, currentDisplayIndex);
					_lastVideoRefreshRequestUtc = (refreshed ? utcNow : _lastVideoRefreshRequestUtc);
					WpfClientLog.Info("WPF secure-attention exit video refresh requested. reason=" + reason + ", display=" + currentDisplayIndex + ", resetDecoder=" + decoderReset + ", resetSurface=" + resetSurface + ", refresh=" + refreshed);
				}
			}
		}
	}

	private void OnDisconnectClick(object sender, RoutedEventArgs e)
	{
		CloseSessionButton_Click(sender, e);
	}

	private void OnAudioToggleClick(object sender, RoutedEventArgs e)
	{
		ToggleSessionOptionFromHeader("disable-audio", "Звук");
	}

	private void OnRemoteCursorToggleClick(object sender, RoutedEventArgs e)
	{
		ToggleSessionOptionFromHeader("show-remote-cursor", "Курсор");
	}

	/// <summary>
	/// With no session or option name, only focus is restored. A failed toggle shows a toolbar
	/// failure under the given title, and focus returns to the remote image in every case.
	/// </summary>
	private void ToggleSessionOptionFromHeader(string optionName, string title)
	{
		if (_session == null || string.IsNullOrWhiteSpace(optionName))
		{
			FocusRemoteImageIfActive();
			return;
		}
		if (_bridge.ToggleOption(_session.Id, optionName))
		{
			RefreshSessionOptionControls();
		}
		else
		{
			ShowToolbarActionFailure(title, "Не удалось применить параметр сессии.");
		}
		FocusRemoteImageIfActive();
	}

	private void OnVideoMouseEnter(object sender, MouseEventArgs e)
	{
		UpdateRemoteImageCursor();
	}

	private void OnVideoMouseLeave(object sender, MouseEventArgs e)
	{
		UpdateRemoteCursorOverlay();
		UpdateRemoteImageCursor();
	}

	private void OnVideoRootPreviewMouseMove(object sender, MouseEventArgs e)
	{
		UpdateFullscreenToolbarPeek();
	}

	private void OnVideoRootMouseLeave(object sender, MouseEventArgs e)
	{
		if (_isFullscreen)
		{
			SetFullscreenPeek(peek: false);
		}
	}

	/// <summary>
	/// The peek is off outside fullscreen, and its state is left unchanged while a button drag
	/// holds capture. It turns on when the toolbar is hovered or when the pointer is in the top
	/// FullscreenToolbarPeekDip strip within the video width.
	/// </summary>
	private void UpdateFullscreenToolbarPeek()
	{
		if (!_isFullscreen || VideoRoot == null)
		{
			SetFullscreenPeek(peek: false);
			return;
		}
		if (RemoteImage.IsMouseCaptured && GetMouseButtonMask() != 0)
		{
			return;
		}
		Point point = Mouse.GetPosition(VideoRoot);
		bool peek = (SessionToolbarBorder != null && SessionToolbarBorder.Visibility == Visibility.Visible && SessionToolbarBorder.IsMouseOver) || (point.Y >= 0.0 && point.Y < FullscreenToolbarPeekDip && point.X >= 0.0 && point.X <= VideoRoot.ActualWidth);
		SetFullscreenPeek(peek);
	}

	/// <summary>
	/// The layout is rebuilt only when the state actually changes, and each change is counted for
	/// logging.
	/// </summary>
	private void SetFullscreenPeek(bool peek)
	{
		if (_fullscreenPeek != peek)
		{
			_fullscreenPeek = peek;
			_toolbarPeekTogglesSinceLog++;
			ApplySessionToolbarLayout();
		}
	}

	/// <summary>
	/// Marker mode consumes moves first, so moves do not reach the remote while drawing.
	/// </summary>
	private void OnVideoMouseMove(object sender, MouseEventArgs e)
	{
		UpdateFullscreenToolbarPeek();
		if (!TryHandleMarkerMouseMove(e))
		{
			RemoteImage_MouseMove(sender, e);
		}
	}

	private void OnVideoMouseDown(object sender, MouseButtonEventArgs e)
	{
		MarkLocalViewerInput();
		if (!TryHandleMarkerMouseDown(e))
		{
			RemoteImage_MouseDown(sender, e);
		}
	}

	private void OnVideoMouseUp(object sender, MouseButtonEventArgs e)
	{
		MarkLocalViewerInput();
		if (!TryHandleMarkerMouseUp(e))
		{
			RemoteImage_MouseUp(sender, e);
			UpdateFullscreenToolbarPeek();
		}
	}

	private void OnVideoMouseWheel(object sender, MouseWheelEventArgs e)
	{
		MarkLocalViewerInput();
		RemoteImage_MouseWheel(sender, e);
	}

	private void OnMarkerToggleClick(object sender, RoutedEventArgs e)
	{
		_markerModeEnabled = !_markerModeEnabled;
		if (!_markerModeEnabled)
		{
			_markerDrawing = false;
			if (_currentMarkerStrokeId != 0)
			{
				SendRemoteMarker(_currentMarkerStrokeId, 0f, 0f, MarkerActionEnd);
			}
			_currentMarkerStrokeId = 0uL;
			_currentMarkerStroke = null;
			if (RemoteImage.IsMouseCaptured)
			{
				RemoteImage.ReleaseMouseCapture();
			}
			ClearMarkerOverlayAndRemote("marker-toggle-off");
		}
		else
		{
			PrewarmRemoteMarkerOverlay();
		}
		UpdateMarkerButton();
		UpdateRemoteImageCursor();
		FocusRemoteImageIfActive();
	}

	/// <summary>
	/// In marker mode every press is marked handled, so no click reaches the remote, even when it
	/// is ignored for not being a left press or for falling outside the picture. A valid left press
	/// starts a new stroke with the next id, sends the begin point, and captures the mouse so moves
	/// outside the image still extend the stroke.
	/// </summary>
	private bool TryHandleMarkerMouseDown(MouseButtonEventArgs e)
	{
		if (!_markerModeEnabled)
		{
			return false;
		}
		e.Handled = true;
		if (e.ChangedButton != MouseButton.Left || !TryGetMarkerPoint(e, out var overlay) || !TryGetMarkerRemotePoint(e, out var remoteX, out var remoteY))
		{
			return true;
		}
		_markerClearTimer.Stop();
		_markerDrawing = true;
		_currentMarkerStrokeId = _nextMarkerStrokeId++;
		_currentMarkerStroke = new Polyline
		{
			Stroke = new SolidColorBrush(Color.FromRgb(240, 38, 55)),
			StrokeThickness = MarkerStrokeThickness,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			StrokeLineJoin = PenLineJoin.Round,
			SnapsToDevicePixels = true
		};
		_currentMarkerStroke.Points.Add(overlay);
		MarkerOverlay.Children.Add(_currentMarkerStroke);
		UpdateMarkerOverlayClip();
		SendRemoteMarker(_currentMarkerStrokeId, remoteX, remoteY, MarkerActionBegin);
		if (!RemoteImage.IsMouseCaptured)
		{
			RemoteImage.CaptureMouse();
		}
		return true;
	}

	/// <summary>
	/// A point is added only when it moves at least 1 DIP on some axis. For example, after (10,10),
	/// the point (10.4,10.6) is dropped and (11,10) is added. The remote gets a point only when a
	/// local point is added.
	/// </summary>
	private bool TryHandleMarkerMouseMove(MouseEventArgs e)
	{
		if (!_markerModeEnabled)
		{
			return false;
		}
		e.Handled = true;
		if (!_markerDrawing || _currentMarkerStroke == null || !TryGetMarkerPoint(e, out var overlay))
		{
			return true;
		}
		PointCollection points = _currentMarkerStroke.Points;
		if (points.Count == 0 || Math.Abs(points[points.Count - 1].X - overlay.X) >= 1.0 || Math.Abs(points[points.Count - 1].Y - overlay.Y) >= 1.0)
		{
			points.Add(overlay);
			if (_currentMarkerStrokeId != 0 && TryGetMarkerRemotePoint(e, out var remoteX, out var remoteY))
			{
				SendRemoteMarker(_currentMarkerStrokeId, remoteX, remoteY, MarkerActionPoint);
			}
		}
		return true;
	}

	/// <summary>
	/// Ends the stroke with the release point, or with (0,0) if that point does not map into the
	/// picture. Stroke state and capture are cleared only for the left button.
	/// </summary>
	private bool TryHandleMarkerMouseUp(MouseButtonEventArgs e)
	{
		if (!_markerModeEnabled)
		{
			return false;
		}
		e.Handled = true;
		if (e.ChangedButton == MouseButton.Left)
		{
			if (_currentMarkerStrokeId != 0)
			{
				if (TryGetMarkerRemotePoint(e, out var remoteX, out var remoteY))
				{
					SendRemoteMarker(_currentMarkerStrokeId, remoteX, remoteY, MarkerActionEnd);
				}
				else
				{
					SendRemoteMarker(_currentMarkerStrokeId, 0f, 0f, MarkerActionEnd);
				}
			}
			_markerDrawing = false;
			_currentMarkerStrokeId = 0uL;
			_currentMarkerStroke = null;
			if (RemoteImage.IsMouseCaptured)
			{
				RemoteImage.ReleaseMouseCapture();
			}
		}
		return true;
	}

	/// <summary>
	/// Maps the image-relative position to remote coordinates and offsets it by the display origin.
	/// For example, remote (100,50) on a display at origin (1920,0) becomes (2020,50).
	/// </summary>
	private bool TryGetMarkerRemotePoint(MouseEventArgs e, out float remoteX, out float remoteY)
	{
		remoteX = 0f;
		remoteY = 0f;
		Point position = e.GetPosition(RemoteImage);
		if (!TryGetRemotePoint(position, out var x, out var y))
		{
			return false;
		}
		remoteX = x + _displayOriginX;
		remoteY = y + _displayOriginY;
		return true;
	}
}
