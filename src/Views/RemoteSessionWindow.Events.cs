/*
 * Keeps the session window in step with events that arrive during a remote session: block-input
 * acknowledgements, permission changes, recording state, codec availability and quality
 * statistics. Quality figures come from two sources. One is the status payloads passed to
 * UpdateQualityStatus. The other is local frame and byte counters, which PublishLocalQualityStatus
 * turns into a synthetic payload and feeds through the same parser, so both share one set of
 * liveness timestamps. The selection setters normalize a value, store it on the view model, mirror
 * it into menus and combo boxes, and persist it through the bridge only when asked.
 */
using System;
using System.Globalization;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Applies a block-input acknowledgement payload. An "on" acknowledgement is dropped while
        /// signal-loss recovery is in progress and restarts the forced unblock instead. Any other
        /// acknowledgement becomes the new blocked state, and the automatic-block bookkeeping is
        /// brought into line with it.
        /// </summary>
        private void UpdateBlockInputState(string json)
        {
            DateTime now = DateTime.UtcNow;
            bool enabled = ExtractJsonBool(json, "on");
            // Any one of the four recovery conditions is enough to drop the acknowledgement. An
            // "off" acknowledgement never takes this branch, so unblocking is always recorded.
            if (enabled &&
                (_signalLossOverlayVisible ||
                 _restoreInputAfterSignalLossFrame ||
                 now < _ignoreStaleBlockInputOnUntilUtc ||
                 now < _forceRemoteInputUnblockUntilUtc))
            {
                Services.WpfClientLog.Info(
                    "WPF ignored stale block-input on acknowledgement during reconnect recovery. forceUntil=" +
                    _forceRemoteInputUnblockUntilUtc.ToString("O", CultureInfo.InvariantCulture));
                // On this path none of the state below changes and the menu header is not
                // refreshed. Control passes to BeginForcedRemoteInputUnblock with a reason tag and
                // the forced-unblock window length.
                BeginForcedRemoteInputUnblock("stale-block-input-on", ForcedRemoteInputUnblockWindowSeconds);
                return;
            }

            // Captured before the next lines clear it. It still tells whether this block answers
            // an automatic request that was waiting for its acknowledgement.
            bool hadPendingRequest = _autoRemoteInputBlockPending;
            _isRemoteInputBlocked = enabled;
            _autoRemoteInputBlockPending = false;
            _autoRemoteInputBlockQueued = false;
            // When unblocked, every automatic-block and forced-unblock field returns to its idle
            // value, including the attempt counter, so the next cycle starts from zero.
            if (!_isRemoteInputBlocked)
            {
                _autoRemoteInputBlockActive = false;
                _autoRemoteInputBlockRequested = false;
                _autoRemoteInputBlockSinceUtc = DateTime.MinValue;
                _forceRemoteInputUnblockUntilUtc = DateTime.MinValue;
                _lastForceRemoteInputUnblockUtc = DateTime.MinValue;
                _forceRemoteInputUnblockAttempts = 0;
            }
            else if (_autoRemoteInputBlockRequested || hadPendingRequest)
            {
                // When blocked and an automatic block was requested or pending, the block is
                // treated as automatic and any earlier denial is cleared.
                _autoRemoteInputBlockActive = true;
                _autoRemoteInputBlockRequested = true;
                _autoRemoteInputBlockDenied = false;
                // The start time is set only when it is unset, so a repeated "on" acknowledgement
                // does not restart the elapsed time of an ongoing automatic block.
                if (_autoRemoteInputBlockSinceUtc == DateTime.MinValue)
                {
                    _autoRemoteInputBlockSinceUtc = now;
                }
            }
            else
            {
                // Reached when the block was not requested automatically, for example when it was
                // chosen from the menu, so the automatic flag stays off.
                _autoRemoteInputBlockActive = false;
            }
            UpdateBlockInputMenu();
        }

        private void UpdateBlockInputMenu()
        {
            // The header names the action that would toggle the current state: the unblock wording
            // while blocked and the block wording otherwise.
            BlockInputMenuItem.Header = _isRemoteInputBlocked
                ? "Разблокировать ввод удалённого пользователя"
                : "Блокировать ввод удалённого пользователя";
        }
        /// <summary>
        /// Swaps the tooltip and the two icon states on _isRecording. The null checks let the
        /// method run when either optional icon element is absent.
        /// </summary>
        private void UpdateRecordingButton()
        {
            RecordingButton.ToolTip = _isRecording ? "Остановить запись сессии" : "Начать запись сессии";
            if (RecordingIdleIcon != null)
            {
                RecordingIdleIcon.Visibility = _isRecording ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            if (RecordingStopMark != null)
            {
                RecordingStopMark.Visibility = _isRecording ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Stores one permission flag named in the payload and keeps its previous value for the
        /// keyboard transition check below. An unrecognized name changes no flag, leaves previous
        /// null, and still refreshes the option controls. The switch compares names exactly,
        /// including case.
        /// </summary>
        private void UpdatePermission(string json)
        {
            string name = ExtractJsonString(json, "name");
            bool value = ExtractJsonBool(json, "value");
            // Nullable so that an unrecognized name (null) is not confused with a permission that
            // was previously false. Only an explicit false passes the "previous == false" test
            // below.
            bool? previous = null;
            switch (name)
            {
                case "keyboard":
                    previous = _keyboardPermission;
                    _keyboardPermission = value;
                    break;
                case "clipboard":
                    previous = _clipboardPermission;
                    _clipboardPermission = value;
                    break;
                case "audio":
                    previous = _audioPermission;
                    _audioPermission = value;
                    break;
                case "file":
                    previous = _filePermission;
                    _filePermission = value;
                    break;
                case "block_input":
                    previous = _blockInputPermission;
                    _blockInputPermission = value;
                    break;
                case "recording":
                    previous = _recordingPermission;
                    _recordingPermission = value;
                    // The controller is null until CreateRecordingController has run, so a
                    // recording permission that arrives earlier only updates the field.
                    if (_recordingController != null)
                    {
                        _recordingController.SetPermission(value);
                    }
                    break;
            }

            // Only a transition from denied to granted, during a session, restores viewer control.
            // A repeated "true" does nothing. The restore runs once now, then again at 500 ms
            // and at 1800 ms, so control recovers even if the first attempts
            // come too early.
            if (string.Equals(name, "keyboard", StringComparison.OrdinalIgnoreCase) && previous == false && value && _session != null)
            {
                RestoreViewerControlState("keyboard-permission-restored", true, true);
                QueueDelayedViewerControlRestore(
                    "keyboard-permission-restored",
                    500,
                    false,
                    true);
                QueueDelayedViewerControlRestore(
                    "keyboard-permission-restored",
                    1800,
                    false,
                    true);
            }

            // Runs for every permission payload, so the option controls reflect the new flag
            // whichever name changed.
            RefreshSessionOptionControls();
        }

        /// <summary>
        /// Builds the recording controller from closures that capture sessionId and
        /// sessionGeneration. The arguments are a status sender, a start action, a stop action, a
        /// state-change callback, the current recording permission and a liveness predicate. Each
        /// closure that touches the window re-checks that the session id and event generation still
        /// match. This keeps a controller from an ended session from sending status or changing the
        /// current session's controls.
        /// </summary>
        private void CreateRecordingController(
            Services.DalraVioVideoBridge videoBridge,
            ulong sessionId,
            int sessionGeneration)
        {
            // Set to null first because a lambda may only capture a definitely assigned local. The
            // state-change lambda needs this variable to compare itself against
            // _recordingController by reference.
            Services.SessionRecordingController controller = null;
            // The status sender short-circuits: if the session is gone, has another id or belongs
            // to an older generation, nothing is sent and the result is false.
            controller = new Services.SessionRecordingController(
                start => _session != null &&
                         _session.Id == sessionId &&
                         sessionGeneration == _sessionEventGeneration &&
                         _bridge.SendRecordingStatus(sessionId, start),
                failure => videoBridge.SetRecording(
                    true,
                    GetRecordingFolder(),
                    error =>
                    {
                        // The start error is posted to the window's dispatcher with BeginInvoke so
                        // the failure callback runs on the UI thread. Once dispatcher shutdown has
                        // begun, the error is dropped instead of queueing work on a closing
                        // window.
                        if (Dispatcher.HasShutdownStarted)
                        {
                            return;
                        }
                        Dispatcher.BeginInvoke(new Action(() => failure(error)));
                    }),
                () => videoBridge.SetRecording(false, null, null),
                (active, error) =>
                {
                    // UI state changes only when this controller is still the window's current one
                    // and the generation matches. Error logging below runs either way.
                    if (ReferenceEquals(_recordingController, controller) &&
                        sessionGeneration == _sessionEventGeneration)
                    {
                        bool wasActive = _isRecording;
                        _isRecording = active;
                        UpdateRecordingButton();
                        // The button stays enabled during an active recording even if the
                        // controller cannot start another, so recording can still be stopped.
                        RecordingButton.IsEnabled = _session != null &&
                                                    (controller.CanStart || active);
                        // On a transition from idle to recording, video for the current display is
                        // refreshed and a toast is shown. A repeated "active" report does neither.
                        if (active && !wasActive)
                        {
                            _bridge.RefreshVideo(sessionId, _viewModel.CurrentDisplayIndex);
                            ShowRecordingStartedToast();
                        }
                        // The recording folder opens only after a clean stop. A stop reported
                        // together with an error shows the failure toast instead.
                        if (wasActive && !active && string.IsNullOrEmpty(error))
                        {
                            OpenRecordingFolderAfterStop();
                        }
                    }
                    if (!string.IsNullOrEmpty(error))
                    {
                        Services.WpfClientLog.Info(
                            "WPF recording lifecycle failure: " + error);
                        // The failure is always logged, but the toast appears only while the
                        // window is loaded and not closed.
                        if (IsLoaded && !_sessionWindowClosed)
                        {
                            ShowToolbarActionFailure("Ошибка записи", error);
                        }
                    }
                },
                _recordingPermission,
                () => !_sessionWindowClosed &&
                      sessionId != 0 &&
                      _session != null &&
                      _session.Id == sessionId &&
                      sessionGeneration == _sessionEventGeneration);
            _recordingController = controller;
        }
        /// <summary>
        /// Looks for a codec under activeCodec, then codec, then codecFormat, and the first
        /// non-blank value wins. The codec is applied when it normalizes to a non-empty value. It
        /// is also applied, clearing the active codec, when one of the keys is present but empty
        /// and the external video engine is off. With the external engine on, an empty value is
        /// ignored and the current codec stays. For example, {"codec":""} clears the codec only
        /// when the external engine is off.
        /// </summary>
        private void UpdateActiveCodecFromPayload(string json)
        {
            // Null becomes an empty string so the key checks and the extraction helpers always
            // receive a string.
            json = json ?? string.Empty;
            bool hasCodecField = HasJsonKey(json, "activeCodec")
                || HasJsonKey(json, "codec")
                || HasJsonKey(json, "codecFormat");
            string raw = ExtractJsonString(json, "activeCodec");
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = ExtractJsonString(json, "codec");
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = ExtractJsonString(json, "codecFormat");
            }
            string normalized = NormalizeActiveCodec(raw);
            if (!string.IsNullOrEmpty(normalized) || (hasCodecField && !_externalVideoEngineEnabled))
            {
                SetActiveCodec(normalized);
            }
        }
        /// <summary>
        /// Normalizes again and returns early on an exact ordinal match, so the log line and the
        /// badge refresh happen only when the codec really changes.
        /// </summary>
        private void SetActiveCodec(string value)
        {
            string normalized = NormalizeActiveCodec(value);
            if (string.Equals(normalized, _activeCodec, StringComparison.Ordinal))
            {
                return;
            }
            _activeCodec = normalized;
            Services.WpfClientLog.Info("WPF active video codec: " +
                (string.IsNullOrEmpty(normalized) ? "not reported" : CodecDisplayName(normalized)));
            UpdateProtocolBadge();
        }
        /// <summary>
        /// Renders one quality payload into the status texts. Delay and bitrate default to 0 when
        /// absent. Speed may arrive as text or as a number. For example, fps 30, delay 12, bitrate
        /// 2500 and codec H264 give "30 FPS • 12 ms • 2.5 Mbps • H264 HW"; the bitrate is divided
        /// by 1000 and shown with one decimal.
        /// </summary>
        private void UpdateQualityStatus(string json)
        {
            DateTime now = DateTime.UtcNow;
            // Liveness tracking runs first on the raw payload, before the FPS value is replaced by
            // the resolved one below.
            TrackQualityStatusLiveness(json, now);
            int reportedFps = ExtractQualityFps(json, _viewModel.CurrentDisplayIndex);
            int fps = ResolveDisplayedFps(reportedFps, now);
            int delay = ExtractJsonInt(json, "delay", 0);
            int bitrate = ExtractJsonInt(json, "bitrate", 0);
            string speed = ExtractJsonString(json, "speed");
            // int.MinValue marks a missing numeric speed, so an explicit speed of 0 can be told
            // apart from no speed at all.
            int speedKbps = ExtractJsonInt(json, "speed", int.MinValue);
            bool hasSpeed = !string.IsNullOrWhiteSpace(speed) || speedKbps != int.MinValue;
            if (string.IsNullOrWhiteSpace(speed))
            {
                // When there is no speed text, "N KB/s" is built from the numeric speed, and "0
                // KB/s" is used when both forms are missing.
                speed = (speedKbps == int.MinValue ? 0 : speedKbps).ToString(CultureInfo.InvariantCulture) + " KB/s";
            }
            // Repeats the zero-signal test already done in TrackQualityStatusLiveness. That call
            // also clears the stamp on a positive bitrate, which this branch does not check, so
            // after both run the stamp matches the earlier call's decision.
            if (reportedFps == 0 &&
                bitrate <= 0 &&
                hasSpeed &&
                (speedKbps == 0 || IsZeroSpeedText(speed)))
            {
                _lastZeroQualityStatusUtc = now;
            }
            else if (reportedFps > 0 || speedKbps > 0 || (hasSpeed && !string.IsNullOrWhiteSpace(speed) && !IsZeroSpeedText(speed)))
            {
                _lastZeroQualityStatusUtc = DateTime.MinValue;
            }
            // Shows a dash until a codec is known. Otherwise the codec name is followed by " HW"
            // or " SW" for the decode path.
            string codecName = string.IsNullOrEmpty(_activeCodec) ? "—" : CodecDisplayName(_activeCodec) + ResolveDecodePathLabel();
            _lastQualityStatusText = string.Format(
                CultureInfo.InvariantCulture,
                "{0} FPS • {1} ms • {2:0.0} Mbps • {3}",
                fps,
                delay,
                bitrate / 1000.0,
                codecName);
            // The same text goes to both text blocks. The speed appears only in the tooltip, after
            // NormalizeSpeedText has fixed its spacing.
            QualityStatusTextBlock.Text = _lastQualityStatusText;
            StatusTextBlock.Text = _lastQualityStatusText;
            StatusTextBlock.ToolTip = "скорость " + NormalizeSpeedText(speed);
            UpdateQualityStatusVisibility();
            RaiseSessionChromeChanged();
        }

        /// <summary>
        /// Returns " HW" only when the engine is not the rust-fallback engine, a video bridge
        /// exists, and the bridge reports a hardware decoder for the current display. A missing
        /// bridge, a failed query or a software report all give " SW".
        /// </summary>
        private string ResolveDecodePathLabel()
        {
            if (string.Equals(_videoEngineName, "rust-fallback", StringComparison.Ordinal))
            {
                return " SW";
            }
            Services.DalraVioVideoBridge bridge = _videoBridge;
            if (bridge == null)
            {
                return " SW";
            }
            int display = _viewModel == null ? 0 : _viewModel.CurrentDisplayIndex;
            bool usesHardware;
            if (!bridge.TryGetDecoderUsesHardware(display, out usesHardware))
            {
                return " SW";
            }
            return usesHardware ? " HW" : " SW";
        }

        /// <summary>
        /// Stamps the arrival time of every payload, whatever its content. It also maintains the
        /// zero-status stamp. The stamp is set when the payload has zero FPS, no positive bitrate
        /// and a speed that is present and zero. It is cleared by any positive FPS, bitrate or
        /// speed. A payload with neither, such as {"fps":0,"bitrate":0} with no speed key, leaves
        /// it unchanged.
        /// </summary>
        private void TrackQualityStatusLiveness(string json, DateTime now)
        {
            json = json ?? string.Empty;
            _lastQualityStatusUtc = now;
            int display = _viewModel == null ? 0 : _viewModel.CurrentDisplayIndex;
            int reportedFps = ExtractQualityFps(json, display);
            int bitrate = ExtractJsonInt(json, "bitrate", 0);
            string speed = ExtractJsonString(json, "speed");
            int speedKbps = ExtractJsonInt(json, "speed", int.MinValue);
            bool hasSpeed = !string.IsNullOrWhiteSpace(speed) || speedKbps != int.MinValue;
            bool activeStreamSignal = speedKbps > 0 || (hasSpeed && !string.IsNullOrWhiteSpace(speed) && !IsZeroSpeedText(speed));
            bool nonzeroQualitySignal = reportedFps > 0 || bitrate > 0 || activeStreamSignal;
            if (reportedFps == 0 && bitrate <= 0 && hasSpeed && (speedKbps == 0 || IsZeroSpeedText(speed)))
            {
                _lastZeroQualityStatusUtc = now;
            }
            else if (nonzeroQualitySignal)
            {
                _lastZeroQualityStatusUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// MinValue means no payload yet. Otherwise a payload is fresh while its age is within
        /// SignalLossFreshQualityStatusSeconds, boundary included.
        /// </summary>
        private bool HasFreshQualityStatus(DateTime now)
        {
            return _lastQualityStatusUtc != DateTime.MinValue &&
                   (now - _lastQualityStatusUtc).TotalSeconds <= SignalLossFreshQualityStatusSeconds;
        }

        /// <summary>
        /// Uses the same freshness window for the zero-status stamp. It is false once the stamp has
        /// been cleared by a non-zero payload.
        /// </summary>
        private bool HasFreshZeroQualityStatus(DateTime now)
        {
            return _lastZeroQualityStatusUtc != DateTime.MinValue &&
                   (now - _lastZeroQualityStatusUtc).TotalSeconds <= SignalLossFreshQualityStatusSeconds;
        }

        /// <summary>
        /// Reads the first number in the text and treats it as zero when it is at most 0.001.
        /// Characters before the number are skipped, commas become dots, and collection stops at
        /// the first other character after the number begins. For example, "0,0 KB/s" gives 0.0 and
        /// true, "1.5 MB/s" gives false, and text with no digits gives false. "1,234.5" turns into
        /// "1.234.5", which fails to parse and gives false.
        /// </summary>
        private static bool IsZeroSpeedText(string speedText)
        {
            if (string.IsNullOrWhiteSpace(speedText))
            {
                return false;
            }

            System.Text.StringBuilder number = new System.Text.StringBuilder();
            string value = speedText.Trim();
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsDigit(ch) || ch == '.' || ch == ',')
                {
                    number.Append(ch == ',' ? '.' : ch);
                }
                else if (number.Length > 0)
                {
                    break;
                }
            }
            double parsed;
            return number.Length > 0 &&
                   double.TryParse(
                       number.ToString(),
                       System.Globalization.NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out parsed) &&
                   parsed <= 0.001;
        }
        /// <summary>
        /// Chooses the FPS to show, in this order. A positive reported value wins and is
        /// remembered. Next comes the measured rendered FPS, if a frame arrived within the hold
        /// window. A missing value (-1) then falls back to the last shown FPS. Everything else
        /// gives 0. An explicit 0 never reuses the last shown value: with no recent frame it shows
        /// 0, while -1 with a last shown value of 30 shows 30.
        /// </summary>
        private int ResolveDisplayedFps(int reportedFps, DateTime now)
        {
            if (reportedFps > 0)
            {
                _lastDisplayedFps = reportedFps;
                return reportedFps;
            }
            if (_lastFrameReceivedUtc != DateTime.MinValue &&
                (now - _lastFrameReceivedUtc).TotalSeconds <= QualityStatusRenderedFpsHoldSeconds &&
                _lastMeasuredRenderedFps > 0)
            {
                _lastDisplayedFps = _lastMeasuredRenderedFps;
                return _lastMeasuredRenderedFps;
            }
            if (reportedFps < 0 && _lastDisplayedFps > 0)
            {
                return _lastDisplayedFps;
            }
            return Math.Max(0, reportedFps);
        }
        private void UpdateQualityStatusVisibility()
        {
            ApplyQualityStatusChrome();
        }

        /// <summary>
        /// Called once for each presented frame. It counts the frame and keeps the latest decode
        /// wait from the bridge; a negative wait means none was taken and keeps the previous delay.
        /// It then tries a throttled local publish.
        /// </summary>
        private void NotePresentedQualityFrame()
        {
            _qualityPresentedFrames++;
            if (_videoBridge != null)
            {
                int delay = _videoBridge.TakeDecodeWaitMilliseconds();
                if (delay >= 0)
                {
                    _lastLocalQualityDelayMs = delay;
                }
            }
            PublishLocalQualityStatus(false);
        }

        /// <summary>
        /// Turns local counters into a quality payload when the session has rendered a frame.
        /// Unless forced, it returns while the last sample is younger than
        /// LocalQualitySampleSeconds. Otherwise it takes the frame and byte counts for the
        /// interval, resets the frame counter and sample time, and feeds a synthetic payload
        /// through UpdateQualityStatus and UpdateActiveCodecFromPayload.
        /// </summary>
        private void PublishLocalQualityStatus(bool force)
        {
            if (_session == null || !_hasRenderedFrame)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            double elapsed = _lastLocalQualitySampleUtc == DateTime.MinValue
                ? 0
                : (now - _lastLocalQualitySampleUtc).TotalSeconds;
            if (!force && elapsed > 0 && elapsed < LocalQualitySampleSeconds)
            {
                return;
            }
            // The first call (elapsed 0) only starts the sample clock. Any interval under 50 ms,
            // forced or not, returns before the counts are divided by the elapsed time.
            if (elapsed < 0.05)
            {
                if (_lastLocalQualitySampleUtc == DateTime.MinValue)
                {
                    _lastLocalQualitySampleUtc = now;
                }
                return;
            }

            int frames = _qualityPresentedFrames;
            _qualityPresentedFrames = 0;
            _lastLocalQualitySampleUtc = now;
            long incomingBytes = _videoBridge == null
                ? 0
                : _videoBridge.TakeIncomingBytes();
            // When no frames or bytes arrived, nothing is published. The frame counter and sample
            // time are already reset, so the next interval starts here.
            if (frames <= 0 && incomingBytes <= 0)
            {
                return;
            }

            // FPS is at least 1 whenever any frame arrived. For example, 1 frame over 3 s rounds
            // to 0 and is lifted to 1, while 45 frames over 1.5 s give 30.
            int fps = frames <= 0 ? 0 : Math.Max(1, (int)Math.Round(frames / elapsed));
            if (fps > 0)
            {
                _lastMeasuredRenderedFps = fps;
            }
            // Bytes become thousands of bits per second, matching the bitrate unit that
            // UpdateQualityStatus divides by 1000 for Mbps. For example, 375000 bytes over 1.5 s
            // give bitrate 2000, shown as 2.0 Mbps, and speed 250 KB/s.
            int incomingBitrate = (int)Math.Round((incomingBytes * 8.0) / elapsed / 1000.0);
            if (incomingBitrate < 0)
            {
                incomingBitrate = 0;
            }
            int speedKbps = (int)Math.Round(incomingBytes / elapsed / 1000.0);
            if (speedKbps < 0)
            {
                speedKbps = 0;
            }
            // When no codec has been reported, the bridge's last incoming codec is used so the
            // status still names one.
            string codec = _activeCodec;
            if (string.IsNullOrEmpty(codec) && _videoBridge != null)
            {
                codec = NormalizeActiveCodec(
                    Services.DalraVioVideoBridge.CodecName(_videoBridge.LastIncomingCodec));
            }
            // The doubled braces are literal braces in the format string. The codec is written
            // under both codec and codecFormat, and the speed is written as text so it parses like
            // a remote payload.
            string synthetic = string.Format(
                CultureInfo.InvariantCulture,
                "{{\"fps\":{0},\"delay\":{1},\"bitrate\":{2},\"speed\":\"{3} KB/s\",\"codec\":\"{4}\",\"codecFormat\":\"{4}\"}}",
                fps,
                _lastLocalQualityDelayMs,
                incomingBitrate,
                speedKbps,
                codec ?? string.Empty);
            UpdateQualityStatus(synthetic);
            // An empty codec here clears the active codec when the external engine is off, because
            // the codec keys are present in the payload.
            UpdateActiveCodecFromPayload(synthetic);
        }
        /// <summary>
        /// Accepts FPS either as a plain number or as an object keyed by display index, and returns
        /// -1 when none is found. For example, with {"fps":{"0":24,"1":60}} and display 1, the
        /// braces "{"0":24,"1":60}" are cut out and key "1" gives 60. If the display key is
        /// missing, the first run of digits inside the braces is returned, and that run can come
        /// from a key as well as a value.
        /// </summary>
        private static int ExtractQualityFps(string json, int display)
        {
            int simple = ExtractJsonInt(json, "fps", -1);
            if (simple >= 0)
            {
                return simple;
            }
            const string marker = "\"fps\"";
            int markerIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return -1;
            }
            // The object is taken as ending at the first closing brace after its opening one.
            int objectStart = json.IndexOf('{', markerIndex + marker.Length);
            if (objectStart < 0)
            {
                return -1;
            }
            int objectEnd = json.IndexOf('}', objectStart + 1);
            if (objectEnd <= objectStart)
            {
                return -1;
            }
            string nested = json.Substring(objectStart, objectEnd - objectStart + 1);
            int displayValue = ExtractJsonInt(nested, display.ToString(CultureInfo.InvariantCulture), -1);
            if (displayValue >= 0)
            {
                return displayValue;
            }
            for (int i = objectStart + 1; i < objectEnd; i++)
            {
                if (char.IsDigit(json[i]))
                {
                    int start = i;
                    while (i < objectEnd && char.IsDigit(json[i]))
                    {
                        i++;
                    }
                    int parsed;
                    if (int.TryParse(json.Substring(start, i - start), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    {
                        return parsed;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Ensures a single space before the unit. "250kB/s" becomes "250 KB/s", then "250  KB/s"
        /// after the second replace, and the double-space replace restores "250 KB/s". Blank input
        /// gives "0 KB/s".
        /// </summary>
        private static string NormalizeSpeedText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "0 KB/s";
            }
            return value.Trim().Replace("kB/s", " KB/s").Replace("KB/s", " KB/s").Replace("  ", " ");
        }
        /// <summary>
        /// Applies the view style locally in every case. With save and a session, the bridge also
        /// persists it. A failed save only shows a toast and keeps the local choice in effect.
        /// </summary>
        private void SetViewStyle(string value, bool save)
        {
            string normalized = NormalizeViewStyle(value);
            _viewModel.ViewStyle = normalized;
            SetSelectedViewStyle(normalized);
            ApplyViewStyle();
            if (save && _session != null && !_bridge.SaveViewStyle(_session.Id, normalized))
            {
                ShowToolbarActionFailure("Масштаб", "Не удалось сохранить режим масштабирования.");
            }
        }
        private void SetImageQuality(string value, bool save)
        {
            string normalized = NormalizeImageQuality(value);
            _viewModel.ImageQuality = normalized;
            SetSelectedImageQuality(normalized);
            // The custom quality is never persisted, even with save set. Other values are saved
            // only when a session exists.
            if (save && _session != null && normalized != "custom" && !_bridge.SaveImageQuality(_session.Id, normalized))
            {
                ShowToolbarActionFailure("Качество изображения", "Не удалось сохранить качество изображения.");
            }
        }
        private void SetKeyboardMode(string value, bool save)
        {
            string normalized = NormalizeKeyboardMode(value);
            _viewModel.KeyboardMode = normalized;
            SetSelectedKeyboardMode(normalized);
            if (save && _session != null && !_bridge.SaveKeyboardMode(_session.Id, normalized))
            {
                ShowToolbarActionFailure("Клавиатура", "Не удалось сохранить режим клавиатуры.");
            }
        }
        /// <summary>
        /// Unlike the other setters, a failed save reverts the codec menu to the stored preference
        /// and leaves _codecPreference unchanged. A successful save resets the decoder and
        /// refreshes video for the current display, so the stream restarts in the new codec.
        /// Without a session, only the field and the menu change.
        /// </summary>
        private void SetCodecPreference(string value, bool save)
        {
            string normalized = NormalizeCodecPreference(value);
            if (save && _session != null)
            {
                if (!_bridge.SaveCodecPreference(_session.Id, normalized))
                {
                    ShowToolbarActionFailure("Кодек", "Не удалось переключить кодек.");
                    UpdateCodecMenu(_codecPreference);
                    return;
                }
                _bridge.ResetDecoder(_session.Id, _viewModel.CurrentDisplayIndex);
                _bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex);
            }
            _codecPreference = normalized;
            UpdateCodecMenu(normalized);
        }
        /// <summary>
        /// With no session, the codec menu is hidden and every entry is disabled. With a session, a
        /// codec is selectable only when the remote side lists it and the local video bridge can
        /// decode it. The local_ and remote_ flags only pick the tooltip reason for disabled
        /// entries. The preference is then re-read from the bridge and checked in the menu.
        /// </summary>
        private void UpdateCodecPreferenceControls()
        {
            if (_session == null)
            {
                CodecPreferenceMenuItem.Visibility = System.Windows.Visibility.Collapsed;
                CodecPreferenceMenuItem.IsEnabled = false;
                SetCodecAvailability(CodecVp8MenuItem, "VP8", false, false, false, null);
                SetCodecAvailability(CodecVp9MenuItem, "VP9", false, false, false, null);
                SetCodecAvailability(CodecAv1MenuItem, "AV1", false, false, false, null);
                SetCodecAvailability(CodecH264MenuItem, "H264", false, false, false, null);
                SetCodecAvailability(CodecH265MenuItem, "H265", false, false, false, null);
                UpdateCodecMenu(_codecPreference);
                return;
            }
            string alternativesJson = _bridge.GetAlternativeCodecs(_session.Id);
            // Logs the availability JSON only when it differs from the last logged copy, so
            // repeated refreshes do not repeat the log line.
            if (!string.Equals(_lastCodecAvailabilityJson, alternativesJson, StringComparison.Ordinal))
            {
                _lastCodecAvailabilityJson = alternativesJson;
                Services.WpfClientLog.Info("WPF codec availability: " + alternativesJson);
            }
            bool remoteVp8Available = ExtractJsonBool(alternativesJson, "vp8");
            bool remoteVp9Available = ExtractJsonBool(alternativesJson, "vp9");
            bool remoteAv1Available = ExtractJsonBool(alternativesJson, "av1");
            bool remoteH264Available = ExtractJsonBool(alternativesJson, "h264");
            bool remoteH265Available = ExtractJsonBool(alternativesJson, "h265");
            bool nativeLocalVp8 = ExtractJsonBool(alternativesJson, "local_vp8");
            bool nativeLocalVp9 = ExtractJsonBool(alternativesJson, "local_vp9");
            bool nativeLocalAv1 = ExtractJsonBool(alternativesJson, "local_av1");
            bool nativeLocalH264 = ExtractJsonBool(alternativesJson, "local_h264");
            bool nativeLocalH265 = ExtractJsonBool(alternativesJson, "local_h265");
            // Keys with a "remote_" prefix fill the remoteEncoder flags. These are passed to
            // SetCodecAvailability as its remoteAvailable argument.
            bool remoteEncoderVp8 = ExtractJsonBool(alternativesJson, "remote_vp8");
            bool remoteEncoderVp9 = ExtractJsonBool(alternativesJson, "remote_vp9");
            bool remoteEncoderAv1 = ExtractJsonBool(alternativesJson, "remote_av1");
            bool remoteEncoderH264 = ExtractJsonBool(alternativesJson, "remote_h264");
            bool remoteEncoderH265 = ExtractJsonBool(alternativesJson, "remote_h265");
            // Each codec is checked against the video bridge's own decode support. Without a
            // bridge, no codec counts as supported.
            bool nativeVp8Available = _videoBridge != null && _videoBridge.SupportsCodec(12);
            bool nativeVp9Available = _videoBridge != null && _videoBridge.SupportsCodec(6);
            bool nativeAv1Available = _videoBridge != null && _videoBridge.SupportsCodec(13);
            bool nativeH264Available = _videoBridge != null && _videoBridge.SupportsCodec(10);
            bool nativeH265Available = _videoBridge != null && _videoBridge.SupportsCodec(11);
            // For example, if the remote lists h264 but the bridge cannot decode it, H264 stays
            // disabled and its tooltip takes the reason from NativeCodecUnavailableReason.
            bool vp8Available = remoteVp8Available && nativeVp8Available;
            bool vp9Available = remoteVp9Available && nativeVp9Available;
            bool av1Available = remoteAv1Available && nativeAv1Available;
            bool h264Available = remoteH264Available && nativeH264Available;
            bool h265Available = remoteH265Available && nativeH265Available;
            bool localVp8Available = nativeLocalVp8 && nativeVp8Available;
            bool localVp9Available = nativeLocalVp9 && nativeVp9Available;
            bool localAv1Available = nativeLocalAv1 && nativeAv1Available;
            bool localH264Available = nativeLocalH264 && nativeH264Available;
            bool localH265Available = nativeLocalH265 && nativeH265Available;
            // The parent menu stays enabled even when no codec is shared. Only its tooltip
            // changes.
            bool available = vp8Available || vp9Available || av1Available || h264Available || h265Available;
            CodecPreferenceMenuItem.Visibility = System.Windows.Visibility.Visible;
            CodecPreferenceMenuItem.IsEnabled = true;
            CodecPreferenceMenuItem.ToolTip = available
                ? "Активный кодек показывается в индикаторе."
                : "Нет кодека, одновременно доступного на этом и удалённом компьютере.";
            SetCodecAvailability(CodecVp8MenuItem, "VP8", vp8Available, localVp8Available, remoteEncoderVp8, NativeCodecUnavailableReason("VP8", nativeVp8Available));
            SetCodecAvailability(CodecVp9MenuItem, "VP9", vp9Available, localVp9Available, remoteEncoderVp9, NativeCodecUnavailableReason("VP9", nativeVp9Available));
            SetCodecAvailability(CodecAv1MenuItem, "AV1", av1Available, localAv1Available, remoteEncoderAv1, NativeCodecUnavailableReason("AV1", nativeAv1Available));
            SetCodecAvailability(CodecH264MenuItem, "H264", h264Available, localH264Available, remoteEncoderH264, NativeCodecUnavailableReason("H264", nativeH264Available));
            SetCodecAvailability(CodecH265MenuItem, "H265", h265Available, localH265Available, remoteEncoderH265, NativeCodecUnavailableReason("H265", nativeH265Available));
            string preference = NormalizeCodecPreference(_bridge.GetCodecPreference(_session.Id));
            _codecPreference = preference;
            UpdateCodecMenu(preference);
        }
        /// <summary>
        /// Always shows the item and enables it only when available. The tooltip is chosen in this
        /// order: available on both; local and remote both missing; local missing; otherwise remote
        /// missing. The last case also covers an unavailable item whose local and remote flags are
        /// both set. A blank reason falls back to built-in text.
        /// </summary>
        private static void SetCodecAvailability(
            System.Windows.Controls.MenuItem item,
            string displayName,
            bool available,
            bool localAvailable,
            bool remoteAvailable,
            string localUnavailableReason = null)
        {
            item.Visibility = System.Windows.Visibility.Visible;
            item.IsEnabled = available;
            if (available)
            {
                item.ToolTip = displayName + ": доступен на обоих компьютерах.";
                return;
            }
            if (!localAvailable && !remoteAvailable)
            {
                item.ToolTip = displayName + ": " +
                    (string.IsNullOrWhiteSpace(localUnavailableReason)
                        ? "локальный декодер недоступен"
                        : localUnavailableReason) +
                    "; удалённый кодировщик недоступен.";
                return;
            }
            if (!localAvailable)
            {
                item.ToolTip = displayName + ": " +
                    (string.IsNullOrWhiteSpace(localUnavailableReason)
                        ? "локальный декодер недоступен или был отключён после ошибки."
                        : localUnavailableReason + ".");
                return;
            }
            item.ToolTip = displayName + ": удалённый компьютер не сообщил о доступном кодировщике.";
        }

        /// <summary>
        /// Returns an empty string when the codec is supported, which SetCodecAvailability treats
        /// as no reason. Without a bridge, a recorded engine fallback reason is preferred.
        /// Otherwise the message says the native library lacks a decoder for that codec.
        /// </summary>
        private string NativeCodecUnavailableReason(string codec, bool nativeAvailable)
        {
            if (nativeAvailable)
            {
                return string.Empty;
            }
            if (_videoBridge == null && !string.IsNullOrWhiteSpace(_videoEngineFallbackReason))
            {
                return "Декодер недоступен: " + _videoEngineFallbackReason;
            }
            return "dalravio.dll не содержит FFmpeg-декодер " + codec;
        }
        /// <summary>
        /// With no session, only the legacy mode is enabled and it is selected without saving. With
        /// a session, each mode is enabled by peer capability. The bridge's current mode is kept
        /// when enabled; otherwise map, then translate, then legacy is chosen, also without saving.
        /// </summary>
        private void UpdateKeyboardModeControls()
        {
            if (_session == null)
            {
                KeyboardLegacyItem.IsEnabled = true;
                KeyboardMapItem.IsEnabled = false;
                KeyboardTranslateItem.IsEnabled = false;
                SetKeyboardMode("legacy", false);
                return;
            }
            KeyboardLegacyItem.IsEnabled = _peerCapabilities.SupportsKeyboardMode("legacy");
            KeyboardMapItem.IsEnabled = _peerCapabilities.SupportsKeyboardMode("map");
            KeyboardTranslateItem.IsEnabled = _peerCapabilities.SupportsKeyboardMode("translate");
            string current = NormalizeKeyboardMode(_bridge.GetKeyboardMode(_session.Id));
            if (!IsKeyboardModeEnabled(current))
            {
                current = KeyboardMapItem.IsEnabled ? "map" : KeyboardTranslateItem.IsEnabled ? "translate" : "legacy";
            }
            SetKeyboardMode(current, false);
        }
        /// <summary>
        /// The suppress flag is raised around the programmatic selection so the combo's change
        /// handler can ignore it. The finally block lowers the flag even on the early return. When
        /// no item's tag matches, case-insensitively, the first item is selected.
        /// </summary>
        private void SetSelectedViewStyle(string style)
        {
            UpdateViewStyleMenu(style);
            UpdateResolutionModeButton();
            _suppressViewStyleSelectionChanged = true;
            try
            {
                foreach (object item in ViewStyleCombo.Items)
                {
                    System.Windows.Controls.ComboBoxItem comboItem = item as System.Windows.Controls.ComboBoxItem;
                    if (comboItem != null && string.Equals(comboItem.Tag as string, style, StringComparison.OrdinalIgnoreCase))
                    {
                        ViewStyleCombo.SelectedItem = comboItem;
                        return;
                    }
                }
                ViewStyleCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressViewStyleSelectionChanged = false;
            }
        }
        /// <summary>
        /// Also refreshes the profile chips. When no tag matches, index 1 is selected.
        /// </summary>
        private void SetSelectedImageQuality(string quality)
        {
            UpdateImageQualityMenu(quality);
            UpdateProfileChips();
            _suppressImageQualitySelectionChanged = true;
            try
            {
                foreach (object item in ImageQualityCombo.Items)
                {
                    System.Windows.Controls.ComboBoxItem comboItem = item as System.Windows.Controls.ComboBoxItem;
                    if (comboItem != null && string.Equals(comboItem.Tag as string, quality, StringComparison.OrdinalIgnoreCase))
                    {
                        ImageQualityCombo.SelectedItem = comboItem;
                        return;
                    }
                }
                ImageQualityCombo.SelectedIndex = 1;
            }
            finally
            {
                _suppressImageQualitySelectionChanged = false;
            }
        }
        /// <summary>
        /// When no tag matches, the legacy item is selected.
        /// </summary>
        private void SetSelectedKeyboardMode(string mode)
        {
            UpdateKeyboardModeMenu(mode);
            _suppressKeyboardModeSelectionChanged = true;
            try
            {
                foreach (object item in KeyboardModeCombo.Items)
                {
                    System.Windows.Controls.ComboBoxItem comboItem = item as System.Windows.Controls.ComboBoxItem;
                    if (comboItem != null && string.Equals(comboItem.Tag as string, mode, StringComparison.OrdinalIgnoreCase))
                    {
                        KeyboardModeCombo.SelectedItem = comboItem;
                        return;
                    }
                }
                KeyboardModeCombo.SelectedItem = KeyboardLegacyItem;
            }
            finally
            {
                _suppressKeyboardModeSelectionChanged = false;
            }
        }
        private void UpdateViewStyleMenu(string style)
        {
            // Only shrink and stretch have menu items, so any other style value leaves both
            // unchecked.
            ViewStyleShrinkMenuItem.IsChecked = style == "shrink";
            ViewStyleStretchMenuItem.IsChecked = style == "stretch";
        }
        private void UpdateImageQualityMenu(string quality)
        {
            ImageQualityBestMenuItem.IsChecked = quality == "best";
            ImageQualityBalancedMenuItem.IsChecked = quality == "balanced";
            ImageQualityLowMenuItem.IsChecked = quality == "low";
            ImageQualityCustomMenuItem.IsChecked = quality == "custom";
        }
        private void UpdateCodecMenu(string codec)
        {
            // Values are compared exactly and case-sensitively, so callers pass normalized
            // lowercase names. The badge is refreshed after every menu update.
            CodecVp8MenuItem.IsChecked = codec == "vp8";
            CodecVp9MenuItem.IsChecked = codec == "vp9";
            CodecAv1MenuItem.IsChecked = codec == "av1";
            CodecH264MenuItem.IsChecked = codec == "h264";
            CodecH265MenuItem.IsChecked = codec == "h265";
            UpdateProtocolBadge();
        }
        private void UpdateKeyboardModeMenu(string mode)
        {
            // Copies the enabled states from the combo items, so those states must be set before
            // this runs, as UpdateKeyboardModeControls does before calling SetKeyboardMode.
            KeyboardLegacyMenuItem.IsEnabled = KeyboardLegacyItem.IsEnabled;
            KeyboardMapMenuItem.IsEnabled = KeyboardMapItem.IsEnabled;
            KeyboardTranslateMenuItem.IsEnabled = KeyboardTranslateItem.IsEnabled;
            KeyboardLegacyMenuItem.IsChecked = mode == "legacy";
            KeyboardMapMenuItem.IsChecked = mode == "map";
            KeyboardTranslateMenuItem.IsChecked = mode == "translate";
        }
        private void ApplyViewStyle()
        {
            // Stretch fills the area with Fill and can distort the aspect ratio. Every other style
            // uses Uniform, which keeps it. The cursor overlay is updated afterwards because the
            // image geometry may have changed.
            if (_viewModel.ViewStyle == "stretch")
            {
                RemoteImage.Stretch = System.Windows.Media.Stretch.Fill;
                RemoteImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                RemoteImage.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            }
            else
            {
                RemoteImage.Stretch = System.Windows.Media.Stretch.Uniform;
                RemoteImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                RemoteImage.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            }
            UpdateRemoteCursorOverlay();
        }
        private void UpdateProfileChips()
        {
            // A missing view model counts as balanced. Bars light up as one for low, two for
            // balanced or any other value such as custom, and three for best.
            string quality = _viewModel == null ? "balanced" : NormalizeImageQuality(_viewModel.ImageQuality);
            if (QualityCycleButton != null)
            {
                if (quality == "low")
                {
                    QualityCycleButton.ToolTip = "Профиль: Быстрое (низкая задержка)";
                }
                else if (quality == "best")
                {
                    QualityCycleButton.ToolTip = "Профиль: Высокое качество (макс. чёткость)";
                }
                else
                {
                    QualityCycleButton.ToolTip = "Профиль: Баланс (оптимальное качество)";
                }
            }
            PaintQualityBar(QualityBar1, true);
            PaintQualityBar(QualityBar2, quality != "low");
            PaintQualityBar(QualityBar3, quality == "best");
        }
        /// <summary>
        /// The badge text shows the preferred codec from the wheel, and the tooltip marks the
        /// rust-fallback engine. When the decoded stream's codec differs from that preference, for
        /// example a preference of H265 with an H264 stream, a second tooltip line names the stream
        /// codec.
        /// </summary>
        private void UpdateProtocolBadge()
        {
            if (ProtocolBadgeBorder == null)
            {
                return;
            }
            string wheelCodec = GetWheelCodecPreference();
            string codecName = CodecDisplayName(wheelCodec);
            bool fallback = string.Equals(_videoEngineName, "rust-fallback", StringComparison.Ordinal);
            if (ProtocolBadgeTextBlock != null)
            {
                ProtocolBadgeTextBlock.Text = codecName;
            }
            string tip = fallback
                ? "Активный кодек сеанса: " + codecName + " (резерв)"
                : "Активный кодек сеанса: " + codecName;
            string activeCodec = NormalizeActiveCodec(_activeCodec);
            if (!string.IsNullOrEmpty(activeCodec) &&
                !string.Equals(activeCodec, wheelCodec, StringComparison.Ordinal))
            {
                tip = tip + Environment.NewLine + "Поток: " + CodecDisplayName(activeCodec);
            }
            ProtocolBadgeBorder.ToolTip = tip;
            RefreshCodecWheelIcons();
        }
        /// <summary>
        /// The centre icon shows the wheel codec at size 24. The side icons show the previous and
        /// next available codecs at size 16, and each icon is set only when its element exists.
        /// </summary>
        private void RefreshCodecWheelIcons()
        {
            string wheelCodec = GetWheelCodecPreference();
            if (CodecCenterIcon != null)
            {
                CodecCenterIcon.Content = CreateCodecMark(wheelCodec, 24);
            }
            if (CodecPrevIcon != null)
            {
                CodecPrevIcon.Content = CreateCodecMark(GetPreviousAvailableCodec(wheelCodec), 16);
            }
            if (CodecNextIcon != null)
            {
                CodecNextIcon.Content = CreateCodecMark(GetNextAvailableCodec(wheelCodec), 16);
            }
        }
    }
}
