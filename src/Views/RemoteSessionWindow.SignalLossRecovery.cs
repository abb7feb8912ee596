/*
 * Keeps a remote viewer session alive when video stops or the connection drops, and restores the
 * viewer's input control afterwards. TryRecoverSignalLoss escalates step by step: first a video
 * refresh and an occasional decoder reset, then a reconnect through TryRequestSignalLossReconnect,
 * then a full bridge rebuild through TryHardRestartSignalLossSession. These steps share timestamp
 * and counter fields, and DateTime.MinValue means "not set yet" for every timestamp. They use
 * those fields to throttle each other and to wait while a new connection is still making progress.
 * The restore helpers do two jobs: they release held keys and buttons through the receipt objects,
 * and they ask the host to unblock input, with a second delayed pass. ShowSessionMsgBox sorts host
 * message boxes into dialogs, suppressed messages, elevation handling or closing the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;

namespace DalraVio.Client.Wpf.Views {
    public partial class RemoteSessionWindow : UserControl {
        /// <summary>
        /// Matches by case-insensitive substring, so a null reason becomes empty and returns false.
        /// "signal-loss-delayed" or "video-stall-reconnect" match, while "elevation" does not.
        /// </summary>
        private static bool IsReconnectControlRestoreReason(string reason) {
            string value = reason ?? string.Empty;
            return value.IndexOf("signal-loss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("connection-type", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only writes a log line. No block-input flag is changed here, so the existing block stays
        /// in force until the normal automatic logic toggles it.
        /// </summary>
        private void LogAutoRemoteInputBlockKeptForRecoveredSession(string reason) {
            // Keep automatic remote-input blocking after reconnect/tunnel recovery;
            // the ordinary automatic block/unblock logic remains responsible for
            // toggling it when the viewer has focused remote control again.
            WpfClientLog.Info("WPF automatic block-input kept enabled for recovered session. reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Re-sends the pointer's current spot so the host cursor lines up with the viewer after a
        /// restore. It does nothing unless there is a session, a rendered frame, an interactive
        /// session and the pointer is over the image. Coordinates are mapped to the remote image,
        /// then shifted by the display origin: a point mapped to (100, 50) on a display with origin
        /// (1920, 0) is sent as (2020, 50).
        /// </summary>
        private void SendViewerMousePositionProbe(string reason) {
            if (_session == null || !_hasRenderedFrame || !IsInteractiveSession || !RemoteImage.IsMouseOver) {
                return;
            }

            WpfPoint viewerPoint = Mouse.GetPosition(RemoteImage);
            int x;
            int y;
            // The mapping can fail, for example when the point falls outside the image. In that
            // case no probe is sent and nothing is logged.
            if (!TryGetRemotePoint(viewerPoint, out x, out y)) {
                return;
            }

            // The field is read once into a local, so the null check and Send act on the same
            // instance even if RetireViewerKeys clears the field meanwhile.
            ViewerMouseReceipts mouse = Volatile.Read(ref _viewerMouse);
            // The four modifier flags come from the live local keyboard state, with either left or
            // right key counting as held. The host therefore sees the same Alt/Ctrl/Shift/Win
            // state as the viewer.
            bool sent = mouse != null && mouse.Send(
                0,
                x + _displayOriginX,
                y + _displayOriginY,
                Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
                Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
                Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
                Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin),
                DalraVioSessionBridge.GetMouseContext(_session.Id)
            );
            // A false result covers two cases: no mouse receipts object existed, or Send itself
            // returned false.
            if (sent) {
                WpfClientLog.Info("WPF viewer mouse position probe sent. reason=" + (reason ?? string.Empty));
            } else {
                WpfClientLog.Info("WPF viewer mouse position probe failed. reason=" + (reason ?? string.Empty));
            }
        }

        /// <summary>
        /// Default pass: 900 ms delay, a rendered frame is required, and automatic block-input is
        /// suppressed.
        /// </summary>
        private void QueueDelayedViewerControlRestore(string reason) {
            QueueDelayedViewerControlRestore(reason, 900, true, true);
        }

        private void QueueDelayedViewerControlRestore(string reason, int delayMilliseconds, bool requireRenderedFrame) {
            QueueDelayedViewerControlRestore(reason, delayMilliseconds, requireRenderedFrame, true);
        }

        /// <summary>
        /// The session Id is captured now. After the delay, the work runs only if the same session
        /// is still attached and the window is open, so a restore queued for a replaced session is
        /// dropped.
        /// </summary>
        private void QueueDelayedViewerControlRestore(string reason, int delayMilliseconds, bool requireRenderedFrame, bool suppressAutoBlockInput) {
            if (_session == null) {
                return;
            }

            ulong sessionId = _session.Id;

            // A host-side elevation prompt can freeze the remote process after it sees the input-block
            // request. Once the prompt is accepted, the first restore pass is premature; another local
            // viewer-state reset after the remote process stabilizes brings mouse/keyboard control back.
            Task.Run(async delegate {
                // The delay runs on a thread-pool task so the caller is not held up. All state
                // changes happen inside RunInTimerPriority rather than on the pool thread.
                await Task.Delay(delayMilliseconds);
                RunInTimerPriority(delegate {
                    if (_session == null || _session.Id != sessionId || _sessionWindowClosed) {
                        return;
                    }

                    // When a frame is required but none has rendered, the delayed pass is skipped
                    // entirely, including the status update.
                    if (requireRenderedFrame && !_hasRenderedFrame) {
                        return;
                    }

                    if (suppressAutoBlockInput) {
                        // The "-delayed" suffix keeps the original text, so a reason such as
                        // "signal-loss" becomes "signal-loss-delayed". It still counts as a
                        // reconnect reason in ReleaseStaleRemoteInputBlock. Suppression is set
                        // first so the release does not immediately trigger a new automatic block.
                        SuppressAutomaticBlockInput(reason + "-delayed", 5d);
                        ReleaseStaleRemoteInputBlock(reason + "-delayed");
                    }
                    SetConnectionStatus("готово");
                    // Resetting to MinValue marks the quality status as never updated, so the next
                    // quality check is not held back by an old timestamp.
                    _lastQualityStatusUtc = DateTime.MinValue;
                    // Restore runs before the mouse probe, so the probe is sent after the viewer's
                    // own control state has been reset.
                    RestoreViewerControlState(reason + "-delayed", true, false);
                    SendViewerMousePositionProbe(reason + "-delayed");
                });
            });
        }

        /// <summary>
        /// Asks the host to unblock input when a block may have survived a reconnect or elevation.
        /// Nothing happens without a session or block-input permission. For other reasons it also
        /// does nothing when every local block flag is already clear.
        /// </summary>
        private void ReleaseStaleRemoteInputBlock(string reason) {
            if (_session == null || !_blockInputPermission) {
                return;
            }

            string reasonText = reason ?? string.Empty;
            bool reconnectCandidate =
                reasonText.IndexOf("signal-loss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reasonText.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reasonText.IndexOf("connection-type", StringComparison.OrdinalIgnoreCase) >= 0;

            // Non-reconnect reasons act only if a block is known or pending locally. Reconnect
            // reasons always send unblock, because the local flags cannot show the host's real
            // state after a reconnect.
            if (!reconnectCandidate && !_isRemoteInputBlocked && !_autoRemoteInputBlockActive &&
                !_autoRemoteInputBlockRequested && !_autoRemoteInputBlockPending) {
                return;
            }

            // On reconnect/elevation recovery the viewer cannot reliably know whether the host
            // still has input blocked, but the remote input can remain stuck even while the video
            // image continues updating. Sending unblock-input here lets the host restore
            // keyboard/mouse; the flags below are reset locally.
            SuppressAutoBlockInputError(AutoBlockInputErrorSuppressSeconds);
            bool sent = _bridge.ToggleOption(_session.Id, "unblock-input");
            // All six flags are cleared even when sent is false, so the local state reads "not
            // blocked" regardless of the bridge result.
            _isRemoteInputBlocked = false;
            _autoRemoteInputBlockActive = false;
            _autoRemoteInputBlockRequested = false;
            _autoRemoteInputBlockPending = false;
            _autoRemoteInputBlockDenied = false;
            _autoRemoteInputBlockQueued = false;
            UpdateBlockInputMenu();
            WpfClientLog.Info("WPF stale remote input block release requested during control restore. reason=" + reasonText + ", sent=" + sent);
            // Only reconnect reasons start the forced-unblock window, with the reason given a
            // "-forced" suffix.
            if (reconnectCandidate) {
                BeginForcedRemoteInputUnblock(reasonText + "-forced", ForcedRemoteInputUnblockWindowSeconds);
            }
        }

        private void ReleaseRemoteButtonsAndModifiers(string reason) {
            ReleaseRemoteInputState(reason, true);
        }

        /// <summary>
        /// Keeps a drag in progress intact. If a local button is still down and the remote side
        /// holds buttons (a non-zero mask), only modifiers are released. Otherwise both buttons and
        /// modifiers are released.
        /// </summary>
        private void ReleaseRemoteButtonsAndModifiersPreservingActiveLocalMouse(string reason) {
            if (IsLocalMouseButtonPressed && _remoteMouseButtonsDownMask != 0) {
                ReleaseRemoteKeyboardModifiers(reason);
                WpfClientLog.Info("WPF skipped remote mouse button release because local mouse button is still pressed. reason=" + (reason ?? string.Empty) + ", buttons=" + _remoteMouseButtonsDownMask);
                return;
            }

            ReleaseRemoteButtonsAndModifiers(reason);
        }

        private void ReleaseRemoteKeyboardModifiers(string reason) {
            ReleaseRemoteInputState(reason, false);
        }

        /// <summary>
        /// Returns early without a session. Keys are always released modifiers-only here. The
        /// logged count is the sum of release intents that the mouse and key queues accepted.
        /// </summary>
        private void ReleaseRemoteInputState(string reason, bool releaseMouseButtons) {
            if (_session == null) return;
            int sent = 0;
            if (releaseMouseButtons) {
                sent += ReleaseViewerMouse(reason);
            }
            sent += ReleaseViewerKeys(reason, true);
            WpfClientLog.Info("WPF queued remote release intents for " + (releaseMouseButtons ? "buttons and modifiers" : "modifiers") + ". reason=" + (reason ?? string.Empty) + ", sent=" + sent);
        }

        /// <summary>
        /// Returns the number of release intents the key queue accepted, or 0 when no receipts
        /// object exists. As the log says, acceptance into the queue does not mean the host applied
        /// them.
        /// </summary>
        private int ReleaseViewerKeys(string reason, bool modifiersOnly) {
            ViewerKeyReceipts keys = Volatile.Read(ref _viewerKeys);
            if (keys == null) {
                return 0;
            }

            int released = keys.Release(modifiersOnly);
            WpfClientLog.Info("WPF viewer key release queue receipts. reason=" + reason + ", accepted=" + released + ", remaining=" + keys.Count + "; host/Windows acceptance is not implied.");
            return released;
        }

        private int ReleaseViewerMouse(string reason) {
            ViewerMouseReceipts mouse = Volatile.Read(ref _viewerMouse);
            if (mouse == null) {
                return 0;
            }

            // HeldMask after Release shows which buttons are still recorded as held, which helps
            // when a release was only partly accepted.
            int released = mouse.Release();
            WpfClientLog.Info("WPF viewer button release queue receipts. reason=" + reason + ", accepted=" + released + ", remainingMask=" + mouse.HeldMask + "; host/Windows acceptance is not implied.");
            return released;
        }

        /// <summary>
        /// Receipts count as current only if they are the exact instance in the field and their
        /// route still matches the session Id, the event generation and the bridge's input epoch. A
        /// change in any of these makes older receipts stale.
        /// </summary>
        private bool IsCurrentViewerMouse(ViewerMouseReceipts mouse) {
            return _session != null && mouse != null &&
                   ReferenceEquals(mouse, Volatile.Read(ref _viewerMouse)) &&
                   mouse.MatchesRoute(
                       _session.Id,
                       _sessionEventGeneration,
                       DalraVioSessionBridge.GetInputEpoch(_session.Id));
        }

        private bool IsCurrentViewerKeys(ViewerKeyReceipts keys) {
            return _session != null && keys != null &&
                   ReferenceEquals(keys, Volatile.Read(ref _viewerKeys)) &&
                   keys.MatchesRoute(
                       _session.Id,
                       _sessionEventGeneration,
                       DalraVioSessionBridge.GetInputEpoch(_session.Id));
        }

        /// <summary>
        /// Interlocked.Exchange nulls each field and returns the old value in one step. Each
        /// instance is therefore retired by at most one caller. Both key and mouse receipts are
        /// retired here.
        /// </summary>
        private void RetireViewerKeys() {
            Interlocked.Exchange(ref _viewerKeys, null)?.Retire();
            Interlocked.Exchange(ref _viewerMouse, null)?.Retire();
        }

        /// <summary>
        /// Managed-desktop sessions are not reconnected in place. The relay choice is stored and
        /// the bridge session is restarted, and the method reports true without checking a result.
        /// </summary>
        private bool ReconnectViewer(bool forceRelay) {
            if (_session == null) {
                return false;
            }

            if (DalraVioSessionBridge.IsManagedDesktop(_session.Id)) {
                _managedForceRelay = forceRelay;
                RestartBridgeSession(true);
                return true;
            }

            // Release pending receipts before reconnecting and retire them once the
            // reconnect request has been accepted.
            ReleaseViewerMouse("before-reconnect");
            ReleaseViewerKeys("before-reconnect", false);
            bool reconnected = _bridge.Reconnect(_session.Id, forceRelay);
            // Receipts are retired only after an accepted reconnect. If the reconnect fails, the
            // existing receipts stay in use for the current connection.
            if (reconnected) {
                RetireViewerKeys();
            }
            return reconnected;
        }

        /// <summary>
        /// The elapsed time counts from the last recovery attempt, else from when the overlay was
        /// shown, else from now, which gives zero seconds.
        /// </summary>
        private void UpdateSignalLossOverlayText(DateTime now) {
            if (!_signalLossOverlayVisible) {
                return;
            }

            DateTime startedAt = _lastSignalLossRecoveryUtc != DateTime.MinValue
                ? _lastSignalLossRecoveryUtc
                : (_signalLossOverlayShownUtc != DateTime.MinValue ? _signalLossOverlayShownUtc : now);
            double seconds = Math.Max(0, (now - startedAt).TotalSeconds);
            // Cycle 0..3 dots without Unicode ellipsis glyphs.
            int dotCount = Math.Min(3, (int)Math.Floor(seconds) % 5);
            string dots = new string('.', dotCount);
            // Shows the larger of the recovery and reconnect counters, never below 1. For example,
            // 3 recovery attempts and 1 reconnect display "3".
            int displayAttempt = Math.Max(1, Math.Max(_signalLossRecoveryAttempts, _signalLossReconnectAttempts));
            SignalLossTextBlock.Text = "Пропал сигнал. Идёт переподключение" + dots + "\nПопытка " + displayAttempt.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs one escalation step, throttled so that recovery attempts are at least
        /// SignalLossRecoveryRefreshIntervalSeconds apart. The order is: refresh (plus an optional
        /// decoder reset), then a reconnect once the stall is long enough, then a hard restart
        /// whose own checks decide whether it happens.
        /// </summary>
        private void TryRecoverSignalLoss(DateTime now, double secondsSinceFrame) {
            if (_lastSignalLossRecoveryUtc != DateTime.MinValue) {
                double throttleAge = (now - _lastSignalLossRecoveryUtc).TotalSeconds;
                if (throttleAge < SignalLossRecoveryRefreshIntervalSeconds) {
                    return;
                }
            }

            // The timestamp and attempt counter are updated before any bridge call, so a failing
            // call still counts as an attempt and still throttles the next one.
            _lastSignalLossRecoveryUtc = now;
            int attempt = _signalLossRecoveryAttempts + 1;
            _signalLossRecoveryAttempts = attempt;

            // Long stuck frames indicate decoder state loss; recreate the decoder only when needed.
            bool resetDecoder = false;
            // The decoder is reset only on a long stall and only on attempts 1, 5, 10, 15 and so
            // on, so a stuck decoder is rebuilt now and then rather than on every pass.
            if (secondsSinceFrame >= SignalLossRecoveryDecoderResetSeconds && (attempt == 1 || (attempt % 5) == 0)) {
                resetDecoder = _bridge.ResetDecoder(_session.Id, _viewModel.CurrentDisplayIndex);
            }

            bool refreshRequested = _bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex);
            // Successful refresh requests are counted per frame, which lets the caller's stall
            // logic see how many refreshes went unanswered.
            if (refreshRequested) {
                _lastVideoRefreshRequestUtc = now;
                _videoRefreshRequestsSinceFrame++;
            } else {
                // A refresh request can fail after the Portable service has already been
                // signaled. Keep an armed reconnect available instead of leaving the overlay
                // blocked until the hard-restart threshold.
                _portableSignalLossReconnectArmed = true;
                TryRequestSignalLossReconnect(now, "refresh-failed");
            }

            // Ask the running host for a new connection, but keep the existing visible
            // session alive. If that also stops producing frames, schedule an in-place
            // bridge restart below instead of closing the window.
            if (secondsSinceFrame >= SignalLossReconnectAfterSeconds) {
                // The progress age is -1 when no progress was ever recorded, which does not reach
                // a positive threshold. This branch therefore restarts only when progress was seen
                // and has since gone stale. If the restart is refused, the code falls back to a
                // plain reconnect request.
                if (GetSignalLossConnectionProgressAgeSeconds(now) >= SignalLossProgressStaleHardRestartSeconds &&
                    TryHardRestartSignalLossSession(now, secondsSinceFrame, "signal-loss-progress-stale-no-frame")) {
                    return;
                }
                TryRequestSignalLossReconnect(now, "signal-loss-stale-video");
            }

            WpfClientLog.Info("WPF signal loss video recovery requested. refresh=" + refreshRequested + ", resetDecoder=" + resetDecoder + ", seconds since frame=" + ((int)secondsSinceFrame).ToString() + ", attempt=" + attempt + ", portableService=" + _portableServiceRunning);

            // Called on every pass, even after a reconnect request. The overlay age, progress,
            // throttle and limit checks inside decide whether a rebuild really happens.
            TryHardRestartSignalLossSession(now, secondsSinceFrame, "signal-loss-video-still-stale");
        }

        /// <summary>
        /// Checks run in this order: a session exists; the portable service is absent or the reason
        /// is allowlisted; the reconnect throttle has passed; no earlier reconnect is still in
        /// flight; the post-hard-restart grace has passed; no fresh connection progress is seen.
        /// The first failed check returns false without reconnecting.
        /// </summary>
        private bool TryRequestSignalLossReconnect(DateTime now, string reason) {
            if (_session == null) {
                return false;
            }
            if (_portableServiceRunning && !CanReconnectWhilePortableService(reason)) {
                // This log is throttled to once per 5 s. It shares its timestamp with the
                // video-stall limit logs, so one message can hold back the others.
                if ((now - _lastVideoRecoverLimitLogUtc).TotalSeconds >= 5.0) {
                    _lastVideoRecoverLimitLogUtc = now;
                    WpfClientLog.Info("WPF signal loss reconnect skipped while portable service is active. reason=" + (reason ?? string.Empty));
                }
                return false;
            }
            if (_lastSignalLossReconnectUtc != DateTime.MinValue) {
                if ((now - _lastSignalLossReconnectUtc).TotalSeconds < SignalLossReconnectThrottleSeconds) {
                    return false;
                }
            }

            if (_signalLossReconnectWaitUntilUtc != DateTime.MinValue && now < _signalLossReconnectWaitUntilUtc) {
                return false;
            }

            if (_lastSignalLossHardSessionRestartUtc != DateTime.MinValue &&
                (now - _lastSignalLossHardSessionRestartUtc).TotalSeconds < SignalLossPostHardRestartReconnectGraceSeconds) {
                WpfClientLog.Info("WPF signal loss reconnect request postponed after hard restart. reason=" + (reason ?? string.Empty) + ", age=" + (now - _lastSignalLossHardSessionRestartUtc).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                return false;
            }

            // If the host/bridge is still proving forward progress (registered route, connect/password/auth),
            // do not start another reconnect yet. Starting a second reconnect loop can duplicate/cancel the
            // connection that is about to establish.
            double progressAge = GetSignalLossConnectionProgressAgeSeconds(now);
            // A progress age of -1 (never seen) does not postpone. Only progress that is recent
            // but not yet stale holds the reconnect back.
            if (progressAge >= 0 && progressAge < SignalLossProgressStaleHardRestartSeconds) {
                WpfClientLog.Info("WPF signal loss reconnect request postponed while new connection is progressing. reason=" + (reason ?? string.Empty) + ", progressAge=" + progressAge.ToString("0.0", CultureInfo.InvariantCulture));
                return false;
            }

            // Always a non-relay reconnect.
            if (!ReconnectViewer(false)) {
                WpfClientLog.Info("WPF signal loss reconnect request failed locally. reason=" + (reason ?? string.Empty));
                return false;
            }
            ResetAutoRemoteInputBlockTracking("signal-loss-reconnect", true);
            _lastSignalLossReconnectUtc = now;
            // Until this deadline, further requests return false at the in-flight check, so
            // overlapping reconnect loops are not started.
            _signalLossReconnectWaitUntilUtc = now.AddSeconds(SignalLossReconnectInFlightSeconds);
            _signalLossReconnectAttempts += 1;

            // Reconnect replaces the host-side connection object. Re-arm the
            // post-handshake input unblock request when that new connection
            // reaches ready/authenticated.
            _restoreInputAfterReconnectProgress = true;
            // Clearing the quality timestamp lets the status refresh promptly for the new
            // connection.
            _lastQualityStatusUtc = DateTime.MinValue;

            WpfClientLog.Info("WPF signal loss reconnect requested. reason=" + (reason ?? string.Empty) + ", attempt=" + _signalLossReconnectAttempts + ", sequence=" + _lastRenderedFrameSequence);
            return true;
        }

        /// <summary>
        /// Allowlist of reasons that may reconnect or hard-restart while the portable service runs.
        /// Of this file's own reasons, "refresh-failed" and "signal-loss-stale-video" pass.
        /// "signal-loss-progress-stale-no-frame" and "signal-loss-video-still-stale" do not, so
        /// those hard restarts need the armed flag.
        /// </summary>
        private static bool CanReconnectWhilePortableService(string reason) {
            string value = reason ?? string.Empty;
            return value.IndexOf("retryable-connection-error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("input-send-failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("refresh-failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("signal-loss-stale-video", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns -1 when no progress was ever recorded. Otherwise it returns the age in seconds,
        /// clamped to 0 if now is earlier than the recorded time.
        /// </summary>
        private double GetSignalLossConnectionProgressAgeSeconds(DateTime now) {
            if (_lastSignalLossConnectionProgressUtc == DateTime.MinValue) {
                return -1.0;
            }
            return Math.Max(0.0, (now - _lastSignalLossConnectionProgressUtc).TotalSeconds);
        }

        /// <summary>
        /// Rebuilds the whole bridge session while keeping the window open. It refuses unless the
        /// overlay is visible, the portable-service rule allows it, the attempt limit has not been
        /// reached, the overlay is old enough, connection progress is not recent and the restart
        /// throttle has passed.
        /// </summary>
        private bool TryHardRestartSignalLossSession(DateTime now, double secondsSinceFrame, string reason) {
            if (_session == null || !_signalLossOverlayVisible) {
                return false;
            }
            // While a Portable service is running, keep the same session attached to it
            // unless a reconnect has been armed or the reason allows it.
            if (_portableServiceRunning && !_portableSignalLossReconnectArmed && !CanReconnectWhilePortableService(reason)) {
                return false;
            }
            if (_signalLossHardSessionRestartAttempts >= SignalLossHardSessionRestartLimit) {
                return false;
            }

            // If the overlay's show time was never set, the stall length stands in for its age.
            // For example, if the fast threshold applies and the overlay was shown 20 s ago,
            // restartAfter is the fast constant and is compared against 20.
            double overlayAge = _signalLossOverlayShownUtc == DateTime.MinValue ? secondsSinceFrame : (now - _signalLossOverlayShownUtc).TotalSeconds;
            double restartAfter = _signalLossFastHardRestartAllowed ? SignalLossFastHardSessionRestartAfterSeconds : SignalLossHardSessionRestartAfterSeconds;
            if (overlayAge < restartAfter) {
                return false;
            }

            // If a connection attempt was observed recently, prefer reconnect progress first.
            // Tear down the whole bridge only after the overlay has been visible for a while
            // and the active connection has gone stale.
            double progressAge = GetSignalLossConnectionProgressAgeSeconds(now);
            // Recent progress means a reconnect is likely about to succeed, so tearing down the
            // bridge now could cancel it.
            if (progressAge >= 0 && progressAge < SignalLossProgressStaleHardRestartSeconds) {
                return false;
            }

            if (_lastSignalLossHardSessionRestartUtc != DateTime.MinValue &&
                (now - _lastSignalLossHardSessionRestartUtc).TotalSeconds < SignalLossHardSessionRestartThrottleSeconds) {
                return false;
            }

            // Rarely, a host can stay silent enough that reconnect never produces
            // any intermediate progress. Give it at least two reconnect attempts
            // before falling back to a full bridge rebuild.
            if (!_signalLossFastHardRestartAllowed && _lastSignalLossConnectionProgressUtc == DateTime.MinValue && _signalLossReconnectAttempts < 2) {
                return false;
            }

            // The timestamp and counter are set before the restart call. They feed both the
            // hard-restart throttle and the post-restart reconnect grace in
            // TryRequestSignalLossReconnect.
            _lastSignalLossHardSessionRestartUtc = now;
            _signalLossHardSessionRestartAttempts += 1;
            WpfClientLog.Info("WPF signal loss hard session restart requested. reason=" + (reason ?? string.Empty) + ", hardAttempt=" + _signalLossHardSessionRestartAttempts + ", reconnectAttempts=" + _signalLossReconnectAttempts + ", overlayAge=" + ((int)overlayAge).ToString() + ", restartAfter=" + ((int)restartAfter).ToString() + ", secondsSinceFrame=" + ((int)secondsSinceFrame).ToString() + ", progressAge=" + (progressAge < 0 ? "none" : progressAge.ToString("0.0", CultureInfo.InvariantCulture)) + ", fast=" + _signalLossFastHardRestartAllowed.ToString() + ", progressSeen=" + (_lastSignalLossConnectionProgressUtc != DateTime.MinValue).ToString());
            RestartBridgeSession(true);
            return true;
        }

        /// <summary>
        /// Reconnects when video has stalled outside signal-loss recovery. Nothing happens while
        /// the portable service runs. At most two reconnects are made per frame sequence, since
        /// this counter is not reset here, and requests are spaced at least 12 s apart. Limit logs
        /// are throttled to once per 10 s.
        /// </summary>
        private void TryReconnectStalledVideo(DateTime now, DateTime lastFrameOrStart) {
            if (_portableServiceRunning) {
                if ((now - _lastVideoRecoverLimitLogUtc).TotalSeconds >= 10.0) {
                    _lastVideoRecoverLimitLogUtc = now;
                    WpfClientLog.Info("WPF video stall reconnect skipped while portable service is running.");
                }
                return;
            }
            if (_videoReconnectAttemptsSinceFrame >= 2) {
                if ((now - _lastVideoRecoverLimitLogUtc).TotalSeconds >= 10.0) {
                    _lastVideoRecoverLimitLogUtc = now;
                    WpfClientLog.Info("WPF video stall reconnect limit reached for current frame sequence.");
                }
                return;
            }

            if (_lastVideoReconnectRequestUtc != DateTime.MinValue && (now - _lastVideoReconnectRequestUtc).TotalSeconds < 12.0) {
                return;
            }

            // If the reconnect is not accepted, no counters change, so the next call may try again
            // without waiting the 12 s.
            if (!ReconnectViewer(forceRelay: false)) {
                return;
            }
            ResetAutoRemoteInputBlockTracking("video-stall-reconnect", true);
            int attempt = _videoReconnectAttemptsSinceFrame + 1;
            _videoReconnectAttemptsSinceFrame = attempt;
            _lastVideoReconnectRequestUtc = now;
            // Connection and frame tracking are cleared so the first frame of the new connection
            // is handled as a fresh start, with the refresh counters beginning again at zero.
            _hasConnected = false;
            _hasRenderedFrame = false;
            _lastRenderedFrameSequence = 0;
            _lastRustFrameSequence = 0;
            _lastFrameReceivedUtc = DateTime.MinValue;
            _lastVideoRefreshRequestUtc = DateTime.MinValue;
            _videoRefreshRequestsSinceFrame = 0;

            // Treat secondsSinceFrame as a stall age from this reconnect, not as time
            // since the viewer was opened.
            _sessionStartedUtc = now;
            WpfClientLog.Info(
                "WPF video stall reconnect requested. seconds since frame="
                + ((int)(now - lastFrameOrStart).TotalSeconds).ToString()
                + ", attempt=" + attempt);
            // Tells the user that the video stopped and a reconnect is running; the final false is
            // passed to ShowDialog.
            ShowDialog("connecting", OutgoingConnectWaitTitle, "Видеопоток остановился, выполняется переподключение.", false);
        }

        /// <summary>
        /// Routes a host message box. The order matters: empty types hide the dialog; then come
        /// block-input error suppression, signal-loss handling, password and login prompts,
        /// elevation outcomes, host-elevation reconnect waits and terminal failures; anything left
        /// is shown as a dialog. The first branch that handles the message returns.
        /// </summary>
        private void ShowSessionMsgBox(MsgBoxPayload message) {
            // Any host message stops the initial relay-fallback timer, including messages that are
            // later suppressed.
            _initialRelayFallbackTimer.Stop();
            if (string.IsNullOrWhiteSpace(message.Type)) {
                HideDialog();
                return;
            }

            // Treats the block-input failure as a denial and clears the block flags. Setting the
            // window to MinValue makes the suppression one-shot: the next matching message is
            // shown, because UtcNow is always later.
            if (ShouldSuppressAutoBlockInputError(message)) {
                _autoRemoteInputBlockDenied = true;
                _autoRemoteInputBlockActive = false;
                _autoRemoteInputBlockPending = false;
                _isRemoteInputBlocked = false;
                _suppressAutoBlockInputErrorUntilUtc = DateTime.MinValue;
                UpdateBlockInputMenu();
                WpfClientLog.Info("WPF suppressed automatic block-input failure dialog.");
                return;
            }

            if (TryHandleSignalLossMessage(message)) {
                return;
            }

            if (ShouldSuppressSignalLossDialog(message)) {
                WpfClientLog.Info("WPF suppressed signal-loss dialog while keeping the existing session. type=" + message.Type + ", title=" + (message.Title ?? string.Empty));
                return;
            }

            // A first password prompt is skipped while an elevation wait is kept or a queued
            // password can be submitted. An already visible card is left alone so typed text is
            // not lost.
            if (message.Type == "input-password") {
                if (KeepElevationWaitInsteadOfPasswordPrompt()) {
                    return;
                }

                if (TrySubmitQueuedPassword()) {
                    return;
                }

                // Already showing the password card — do not reset the password box.
                if (SessionPasswordCard.Visibility == Visibility.Visible) {
                    return;
                }

                _outgoingPasswordSubmitted = false;
                ShowPasswordDialog("input-password", "Авторизация сеанса", "Введите одноразовый или постоянный пароль:", true);
                return;
            }

            // If no password was submitted, this is treated as a first prompt with no error text.
            // After a submission it means rejection: the submitted flag and queued password are
            // cleared and the host's text, or a default, is shown as the error.
            if (message.Type == "re-input-password") {
                if (KeepElevationWaitInsteadOfPasswordPrompt()) {
                    return;
                }

                if (!_outgoingPasswordSubmitted) {
                    if (SessionPasswordCard.Visibility != Visibility.Visible) {
                        ShowPasswordDialog("input-password", "Авторизация сеанса", "Введите одноразовый или постоянный пароль:", true);
                    }
                    return;
                }

                _outgoingPasswordSubmitted = false;
                _queuedSessionPassword = null;
                ShowPasswordDialog("input-password", "Авторизация сеанса", "Введите одноразовый или постоянный пароль:", true);
                string retryText = Translate(message.Text);
                SessionPasswordError.Text = string.IsNullOrWhiteSpace(retryText) ? "Неверный пароль." : retryText;
                return;
            }

            if (message.Type == "input-2fa") {
                Show2faDialog("input-2fa", Translate(message.Title), "Введите код подтверждения.");
                return;
            }

            if (message.Type == "session-login") {
                ShowOsLoginDialog("session-login", Translate(message.Title), "Введите имя пользователя и пароль ОС.", false);
                return;
            }

            if (message.Type == "session-re-login") {
                ShowDialog("session-re-login", Translate(message.Title), Translate(message.Text), message.Retry);
                return;
            }

            if (message.Type == "session-login-password") {
                ShowOsLoginDialog("session-login-password", Translate(message.Title), "Введите имя пользователя ОС, пароль ОС и пароль DalraVio.", true);
                return;
            }

            if (message.Type == "session-login-re-password") {
                ShowDialog("session-login-re-password", Translate(message.Title), Translate(message.Text), message.Retry);
                return;
            }

            if (message.Type == "custom-os-password") {
                ShowPasswordDialog("custom-os-password", Translate(message.Title), "Введите пароль ОС.", false);
                return;
            }

            // Title and text are translated only after the type-specific prompts. The elevation
            // checks below test both raw and translated text so either language matches.
            string title = Translate(message.Title);
            string text = Translate(message.Text);

            // The pending elevation request is failed before the dialog appears. Blank title or
            // text get default wording.
            if (string.Equals(message.Type, "elevation-error", StringComparison.OrdinalIgnoreCase) || IsElevationRejectedMessage(message.Title, message.Text) || IsElevationRejectedMessage(title, text)) {
                FailElevationRequest("elevation-rejected");
                if (string.IsNullOrWhiteSpace(title)) title = "Ошибка повышения прав";
                if (string.IsNullOrWhiteSpace(text)) text = "Удалённый пользователь отклонил запрос.";
                ShowDialog("elevation-error", title, text, false);
                return;
            }

            // A UAC/foreground prompt is shown by the host first. Keep the viewer session
            // connected while the user clears that prompt.
            if (IsForegroundElevationPrompt(message.Type, title, text)) {
                WpfClientLog.Info("WPF suppressed foreground elevation prompt overlay.");
                return;
            }

            // On success with no pending request, control is restored at once and again after 900
            // ms. The delayed pass passes false, so it does not suppress automatic block-input.
            if (IsElevationSuccessMessage(message.Type, title, text)) {
                MarkRemoteElevationActive("success-message");
                if (_elevationRequestPending) {
                    CompleteElevationRequest("success-message", false);
                } else {
                    HideDialog();
                    RestoreViewerControlState("portable-service-elevation-success", false, true);
                    QueueDelayedViewerControlRestore("portable-service-elevation-success", 900, true, false);
                }
                // Only when the portable service runs over a transport not known to be direct.
                // Automatic block-input is paused and the local firewall route is re-checked.
                if (_portableServiceRunning && !IsKnownDirectTransport()) {
                    // Do not block remote mouse/keyboard again right after the elevated path
                    // has taken over.
                    SuppressAutomaticBlockInput("portable-service-elevation-success", PortableServiceAutoBlockSuppressSeconds);
                    // Re-assert local route permission after the transport has become ready again.
                    EnsureLocalFirewallForP2P("portable-service-elevation-success", true);
                }
                WpfClientLog.Info("WPF suppressed blocking elevation success dialog and restored viewer control.");
                return;
            }

            // During a host elevation takeover, connection errors become a wait dialog. The
            // not-ready flag records whether the host reported it was not ready yet.
            if (ShouldRetryHostElevationReconnect() && IsConnectionErrorMessage(message.Type, title, text)) {
                _hostElevationReconnectNotReady = IsHostNotReadyElevationMessage(title, text);
                WpfClientLog.Info("WPF suppressed connection error during host elevation takeover. notReady=" + _hostElevationReconnectNotReady);
                ShowHostElevationWaitDialog();
                return;
            }

            // Disposed-transport wording is replaced with the standard connection-error title and
            // message. That title also lets ShouldCloseShellForTerminalFailure match it.
            if (IsDisposedTransportMessage(title) || IsDisposedTransportMessage(text)) {
                title = "Ошибка подключения";
                text = ClosedTransportUserMessage;
            }

            if (ShouldCloseShellForTerminalFailure(message, title, text)) {
                CloseShellForTerminalFailure(title, text);
                return;
            }

            ShowDialog(message.Type, title, text, message.Retry);
        }

        /// <summary>
        /// Closes the shell only before any frame has rendered, for a non-retry "error" message
        /// while the window is open and no elevation takeover is running. The text must also
        /// mention a missing license, or the title must exactly equal the connection-error title.
        /// Example: a disposed-transport message rewritten earlier in ShowSessionMsgBox closes the
        /// shell.
        /// </summary>
        private bool ShouldCloseShellForTerminalFailure(MsgBoxPayload message, string title, string text) {
            if (_hasRenderedFrame || message == null || message.Retry || _sessionWindowClosed) {
                return false;
            }
            // Keep processing host elevation takeover messages. The peer may close
            // and recreate the session host while UAC is pending; that is not a
            // terminal viewer failure.
            if (IsHostElevationTakeoverActive() || ShouldRetryHostElevationReconnect()) {
                return false;
            }
            if (!string.Equals(message.Type, "error", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            string combined = ((title ?? string.Empty) + " " + (text ?? string.Empty));
            return combined.IndexOf("Лицензия отсутствует", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(title, "Ошибка подключения", StringComparison.Ordinal);
        }

        /// <summary>
        /// Asks the host to close, then brings the first MainWindow found back from the tray and
        /// uses it as owner. Offline peers get a dedicated notice window; other failures get a
        /// warning box, owned when a main window exists. Blank text falls back to the title.
        /// </summary>
        private void CloseShellForTerminalFailure(string title, string text) {
            bool peerOffline = IsPeerOfflineMessage(title, text);
            string offlineLabel = peerOffline ? OfflinePeerLabel() : string.Empty;
            string failText = string.IsNullOrWhiteSpace(text) ? title : text;
            string window_title = string.IsNullOrWhiteSpace(title) ? "Ошибка подключения" : title;
            WpfClientLog.Info("WPF closing session shell after terminal connect failure. offline=" + peerOffline);
            RequestHostClose();
            Window owner = null;
            WpfApplication application = WpfApplication.Current;
            if (application != null) {
                foreach (Window window in application.Windows) {
                    MainWindow mainWindow = window as MainWindow;
                    if (mainWindow != null) {
                        mainWindow.ShowFromTray();
                        owner = mainWindow;
                        break;
                    }
                }
            }
            if (peerOffline) {
                PeerOfflineNoticeWindow.Show(owner, offlineLabel);
            } else if (owner != null) {
                WpfMessageBox.Show(owner, failText ?? string.Empty, window_title, MessageBoxButton.OK, MessageBoxImage.Warning);
            } else {
                WpfMessageBox.Show(failText ?? string.Empty, window_title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Starts the external video engine for the current event generation. It does nothing if
        /// the engine is already enabled, there is no session, the window is closed or there is no
        /// video surface.
        /// </summary>
        private void EnsureExternalVideoEngine() {
            if (_externalVideoEngineEnabled || _session == null || _sessionWindowClosed || !HasVideoSurface) {
                return;
            }

            StartExternalVideoEngine(_sessionEventGeneration);
        }

        /// <summary>
        /// Has effect only when this control is hosted in a ViewerShellWindow; any other host is
        /// ignored.
        /// </summary>
        private void ApplyViewerRoutePlacement() {
            ViewerShellWindow viewerWindow = Window.GetWindow(this) as ViewerShellWindow;
            if (viewerWindow != null) {
                viewerWindow.ApplyRoutePlacement();
            }
        }

        /// <summary>
        /// Only the two success message types qualify. A message that also reads as a rejection is
        /// refused first, then known success phrases are searched in the lowercased text.
        /// </summary>
        private static bool IsElevationSuccessMessage(string type, string title, string text) {
            string value = type ?? string.Empty;
            if (!string.Equals(value, "custom-nocancel-success", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "success", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            string textLower = (text ?? string.Empty).ToLowerInvariant();
            string titleLower = (title ?? string.Empty).ToLowerInvariant();
            if (IsElevationRejectedMessage(titleLower, textLower)) {
                return false;
            }
            // && binds tighter than ||, so the last clause needs both the text fragment and the
            // title fragment together.
            return textLower.Contains("elevate successfully") ||
                   textLower.Contains("elevation successfully") ||
                   textLower.Contains("повышение прав") ||
                   textLower.Contains("повыш") && titleLower.Contains("усп");
        }

        /// <summary>
        /// Outside the suppression window this returns false straight away. Inside it, any block or
        /// unblock phrase in the combined lowercased title and text marks the message for
        /// suppression.
        /// </summary>
        private bool ShouldSuppressAutoBlockInputError(MsgBoxPayload message) {
            if (DateTime.UtcNow > _suppressAutoBlockInputErrorUntilUtc) {
                return false;
            }

            string title = message == null ? string.Empty : (message.Title ?? string.Empty);
            string text = message == null ? string.Empty : (message.Text ?? string.Empty);
            string combined = (title + " " + text).ToLowerInvariant();
            return combined.Contains("block user input") ||
                   combined.Contains("unblock user input") ||
                   combined.Contains("блокировать ввод") ||
                   combined.Contains("заблокировать ввод") ||
                   combined.Contains("разблокировать ввод");
        }

        /// <summary>
        /// The window is only ever extended, never shortened. With 10 s left, a call for 3 s leaves
        /// it unchanged, and zero or negative values are ignored.
        /// </summary>
        private void SuppressAutoBlockInputError(double seconds) {
            if (seconds <= 0) {
                return;
            }

            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            if (until > _suppressAutoBlockInputErrorUntilUtc) {
                _suppressAutoBlockInputErrorUntilUtc = until;
            }
        }

        /// <summary>
        /// Applies only while the signal-loss overlay is visible. Password prompts are hidden only
        /// when a saved reconnect password exists. Retryable messages whose type contains "error"
        /// are always hidden. Other messages are hidden when they carry common connection-failure
        /// phrases.
        /// </summary>
        private bool ShouldSuppressSignalLossDialog(MsgBoxPayload message) {
            if (!_signalLossOverlayVisible || message == null) {
                return false;
            }

            string type = message.Type ?? string.Empty;
            if (string.Equals(type, "input-password", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "re-input-password", StringComparison.OrdinalIgnoreCase)) {
                // Password prompts can briefly bubble up while the connection is being rebuilt.
                // Keep the signal-loss wait overlay when a saved session password is available.
                return !string.IsNullOrWhiteSpace(GetSignalLossReconnectPassword());
            }

            if (type.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 && message.Retry) {
                return true;
            }

            string title = message.Title ?? string.Empty;
            string text = message.Text ?? string.Empty;
            string combined = (title + " " + text).ToLowerInvariant();
            return combined.Contains("failed to connect") ||
                   combined.Contains("timeout") ||
                   combined.Contains("rendezvous") ||
                   combined.Contains("dalravio server") ||
                   combined.Contains("dalravio relay server") ||
                   combined.Contains("connection error") ||
                   combined.Contains("ошибка подключения");
        }
    }
}
