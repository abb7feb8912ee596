/*
 * Turns mouse activity over the remote video into remote mouse events, and draws the remote and
 * marker cursors locally. QueueMouseMove keeps only the newest move in the _pendingMouseMove
 * fields. It either flushes at once through FlushPendingMouseMove or arms _mouseMoveFlushTimer to
 * flush when the coalesce interval runs out; that path, like SendMouse, ends in SendMousePayload,
 * which rechecks that the receipts object is still current. TryGetVideoContentRect finds where the
 * frame is drawn inside RemoteImage and is used for mapping in both directions. Drag timing
 * counters build up in the "SinceLog" fields until LogMouseMoveStats writes them, at most every
 * five seconds, and resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow : UserControl
    {
        /// <summary>
        /// Move events are built with event type 0 and the live button mask. A newer move
        /// overwrites any unsent one. It is sent at once when at least the coalesce interval has
        /// passed since the last successful mouse send; otherwise the timer is set to the time
        /// still left.
        /// </summary>
        private void QueueMouseMove(MouseEventArgs e)
        {
            int mask;
            int x;
            int y;
            bool alt;
            bool ctrl;
            bool shift;
            bool command;

            // A non-zero mask means a button is held, so this move counts as a drag for both the
            // interval choice and the drag statistics.
            int buttons = GetMouseButtonMask();
            if (!TryBuildMousePayload(e, 0, buttons, includePosition: true,
                out mask, out x, out y, out alt, out ctrl, out shift, out command))
            {
                return;
            }

            // Snapshot of the current receipts object. With no object, or one reporting IsRetired,
            // the move is dropped and any move already pending is left as it was.
            ViewerMouseReceipts owner = Volatile.Read(ref _viewerMouse);
            if (owner == null || owner.IsRetired)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            // Replacing an unsent move counts it as coalesced. The since-ticks keep the time of
            // the first move in the batch, so RecordDragMoveSent measures how long the batch
            // waited, not just the last move.
            if (_pendingMouseMove)
            {
                _mouseMovesCoalescedSinceLog++;
            }
            else
            {
                _pendingMouseMoveSinceTicks = now;
            }
            _pendingMouseMove = true;
            _pendingMouseMoveDrag = buttons != 0;
            // The owner is stored with the move so the flush sends through this same object, and
            // SendMousePayload drops the move if another object has taken over by then.
            _pendingMouseOwner = owner;
            _pendingMouseMoveMask = mask;
            _pendingMouseMoveX = x;
            _pendingMouseMoveY = y;
            _pendingMouseMoveAlt = alt;
            _pendingMouseMoveCtrl = ctrl;
            _pendingMouseMoveShift = shift;
            _pendingMouseMoveCommand = command;

            int coalesceInterval = GetMouseMoveCoalesceIntervalMilliseconds(buttons);
            // A zero last-sent timestamp means nothing has been sent yet; elapsed is then set
            // equal to the interval so the first move flushes immediately.
            double elapsedMilliseconds = _lastMouseMoveSentTicks == 0
                ? coalesceInterval
                : (now - _lastMouseMoveSentTicks) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMilliseconds >= coalesceInterval)
            {
                FlushPendingMouseMove();
                return;
            }

            // Ceiling keeps the flush from firing before the interval ends, and Max keeps the
            // delay at one millisecond or more. For example, a 20 ms interval with 7.3 ms elapsed
            // gives ceil(12.7) = 13 ms.
            int remainingMilliseconds = Math.Max(1, (int)Math.Ceiling(coalesceInterval - elapsedMilliseconds));
            _mouseMoveFlushTimer.Interval = TimeSpan.FromMilliseconds(remainingMilliseconds);
            if (!_mouseMoveFlushTimer.IsEnabled)
            {
                _mouseMoveFlushTimer.Start();
            }
        }

        /// <summary>
        /// When the portable service is not running, one interval is used. When it is running, held
        /// buttons (drags) and plain hovering get separate intervals.
        /// </summary>
        private int GetMouseMoveCoalesceIntervalMilliseconds(int buttons)
        {
            if (!_portableServiceRunning)
            {
                return MouseMoveCoalesceIntervalMilliseconds;
            }

            if (buttons != 0)
            {
                return PortableMouseDragCoalesceIntervalMilliseconds;
            }

            return PortableMouseMoveCoalesceIntervalMilliseconds;
        }

        /// <summary>
        /// Exceptions are caught and logged here so a failed flush does not escape the timer's
        /// dispatcher callback.
        /// </summary>
        private void MouseMoveFlushTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                FlushPendingMouseMove();
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("WPF mouse move flush failed.", ex);
            }
        }

        /// <summary>
        /// Stopping the timer first means a flush from QueueMouseMove cancels any scheduled flush,
        /// so the same move is never sent twice. Drag statistics are recorded only when a drag move
        /// was actually sent.
        /// </summary>
        private void FlushPendingMouseMove()
        {
            if (_mouseMoveFlushTimer.IsEnabled)
            {
                _mouseMoveFlushTimer.Stop();
            }
            if (!_pendingMouseMove)
            {
                return;
            }
            _pendingMouseMove = false;
            // The owner is cleared before sending so the pending slot holds no receipts object
            // once the flush has begun.
            ViewerMouseReceipts owner = _pendingMouseOwner;
            _pendingMouseOwner = null;
            if (SendMousePayload(owner, _pendingMouseMoveMask, _pendingMouseMoveX, _pendingMouseMoveY,
                _pendingMouseMoveAlt, _pendingMouseMoveCtrl, _pendingMouseMoveShift, _pendingMouseMoveCommand)
                && _pendingMouseMoveDrag)
            {
                RecordDragMoveSent();
            }
        }

        /// <summary>
        /// Tracks two drag measures: the longest wait from the first coalesced move to its send,
        /// and the gaps between consecutive sent drag moves. Both are reported and reset by
        /// LogMouseMoveStats.
        /// </summary>
        private void RecordDragMoveSent()
        {
            long now = Stopwatch.GetTimestamp();
            long pendingAge = now - _pendingMouseMoveSinceTicks;
            if (pendingAge > _dragPendingMaxTicksSinceLog)
            {
                _dragPendingMaxTicksSinceLog = pendingAge;
            }
            _dragMovesSinceLog++;
            if (_lastDragMoveSentTicks != 0)
            {
                // Frequency / 4 ticks is 250 ms. Longer gaps are left out of the count, the sum
                // and the maximum.
                long gapTicks = now - _lastDragMoveSentTicks;
                // Ignore the pause between separate press->release gestures; those are
                // not the "mid-drag cursor froze" case this diagnostic targets.
                if (gapTicks <= Stopwatch.Frequency / 4)
                {
                    _dragGapsSinceLog++;
                    _dragGapTicksSinceLog += gapTicks;
                    if (gapTicks > _dragGapMaxTicksSinceLog)
                    {
                        _dragGapMaxTicksSinceLog = gapTicks;
                    }
                    // > 40 ms of missing drag moves = at least one frame of cursor freeze.
                    if (gapTicks > Stopwatch.Frequency / 25)
                    {
                        _dragGapsOver40SinceLog++;
                    }
                }
            }
            // Updated even after an ignored long gap, so the next gap is measured from this send
            // and not from an earlier gesture.
            _lastDragMoveSentTicks = now;
        }

        /// <summary>
        /// Also clears the toolbar-peek and capture-lost counters, because they are printed in the
        /// same optional block of the stats line.
        /// </summary>
        private void ResetDragInputStats()
        {
            _dragMovesSinceLog = 0;
            _dragGapsSinceLog = 0;
            _dragGapTicksSinceLog = 0;
            _dragGapMaxTicksSinceLog = 0;
            _dragGapsOver40SinceLog = 0;
            _dragPendingMaxTicksSinceLog = 0;
            _toolbarPeekTogglesSinceLog = 0;
            _mouseCaptureLostHeldSinceLog = 0;
        }

        /// <summary>
        /// Logs only when a button is held locally or the remote side is tracked as still having
        /// one down. A normal capture release after all buttons are up is ignored.
        /// </summary>
        private void RemoteImage_LostMouseCapture(object sender, MouseEventArgs e)
        {
            int localMask = GetMouseButtonMask();
            int remoteMask = _remoteMouseButtonsDownMask;
            if (localMask == 0 && remoteMask == 0)
            {
                return;
            }
            _mouseCaptureLostHeldSinceLog++;
            IInputElement captured = Mouse.Captured;
            WpfClientLog.Info("WPF mouse capture lost while button held. "
                + "local_mask=" + localMask
                + ", remote_mask=" + remoteMask
                + ", captured_by=" + (captured == null ? "none" : captured.GetType().Name)
                + ", active=" + ((HostWindow != null && HostWindow.IsActive)).ToString());
        }

        /// <summary>
        /// Unlike FlushPendingMouseMove, the pending move is thrown away unsent and no drag
        /// statistics are touched.
        /// </summary>
        private void DiscardPendingMouseMove()
        {
            if (_mouseMoveFlushTimer.IsEnabled)
            {
                _mouseMoveFlushTimer.Stop();
            }

            _pendingMouseMove = false;
            _pendingMouseOwner = null;
        }

        /// <summary>
        /// Immediate path for non-move events. It bypasses coalescing and sends through whichever
        /// receipts object is current at call time.
        /// </summary>
        private bool SendMouse(MouseEventArgs e, int eventType, int buttons, bool includePosition)
        {
            int mask;
            int x;
            int y;
            bool alt;
            bool ctrl;
            bool shift;
            bool command;
            if (!TryBuildMousePayload(e, eventType, buttons, includePosition,
                out mask, out x, out y, out alt, out ctrl, out shift, out command))
            {
                return false;
            }

            return SendMousePayload(mask, x, y, alt, ctrl, shift, command);
        }

        /// <summary>
        /// The out values are zeroed first so every false return leaves them defined. Building
        /// fails with no session, before the first rendered frame, in a non-interactive session, or
        /// when the pointer lies outside the drawn video.
        /// </summary>
        private bool TryBuildMousePayload(MouseEventArgs e, int eventType, int buttons, bool includePosition,
            out int mask, out int x, out int y,
            out bool alt, out bool ctrl, out bool shift, out bool command)
        {
            mask = 0;
            x = 0;
            y = 0;
            alt = false;
            ctrl = false;
            shift = false;
            command = false;
            if (_session == null || !_hasRenderedFrame || !IsInteractiveSession)
            {
                return false;
            }

            Point imagePoint = e.GetPosition(RemoteImage);
            int remoteX;
            int remoteY;
            if (!TryGetRemotePoint(imagePoint, out remoteX, out remoteY))
            {
                return false;
            }

            // Buttons sit above the three low bits, which hold the event type; for example,
            // buttons 1 with event type 2 gives (1 << 3) | 2 = 10. Event types above 7 would
            // overlap the button bits.
            mask = (buttons << 3) | eventType;
            // Without a position the coordinates go out as 0,0. With one, the frame pixel is
            // shifted by the display origin; frame x 100 with origin x 1920 becomes 2020.
            x = includePosition ? remoteX + _displayOriginX : 0;
            y = includePosition ? remoteY + _displayOriginY : 0;
            // Modifiers are read from the live keyboard state when the payload is built, not from
            // the mouse event.
            alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // Either Windows key sets the command flag.
            command = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin);
            return true;
        }

        private bool SendMousePayload(int mask, int x, int y, bool alt, bool ctrl, bool shift, bool command)
        {
            return SendMousePayload(Volatile.Read(ref _viewerMouse), mask, x, y, alt, ctrl, shift, command);
        }

        /// <summary>
        /// Sending through a receipts object that is no longer current is refused. After a failed
        /// send the check is repeated, so a failure caused by a switch to a new object is not
        /// treated as a broken link.
        /// </summary>
        private bool SendMousePayload(ViewerMouseReceipts mouse, int mask, int x, int y,
            bool alt, bool ctrl, bool shift, bool command)
        {
            if (!IsCurrentViewerMouse(mouse))
            {
                return false;
            }

            if (!mouse.Send(mask, x, y, alt, ctrl, shift, command,
                DalraVioSessionBridge.GetMouseContext(_session.Id)))
            {
                if (!IsCurrentViewerMouse(mouse))
                {
                    return false;
                }
                HandleRemoteInputSendFailure("mouse");
                return false;
            }

            // Every successful mouse send, clicks included, restarts the coalesce window that
            // QueueMouseMove measures against.
            _lastMouseMoveSentTicks = Stopwatch.GetTimestamp();
            _mouseMovesSentSinceLog++;
            ScheduleMarkerClearAfterRemoteInput();
            LogMouseMoveStats();
            return true;
        }

        /// <summary>
        /// Keyboard failures are only logged. Other kinds show the signal-loss overlay (once a
        /// frame has been rendered and the overlay is not already up) and request a reconnect
        /// tagged with the kind, such as "input-send-failed-mouse".
        /// </summary>
        private void HandleRemoteInputSendFailure(string kind)
        {
            if (_session == null)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            WpfClientLog.Info("WPF remote input send failed. kind=" + (kind ?? string.Empty));
            if (string.Equals(kind, "keyboard", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!_signalLossOverlayVisible && _hasRenderedFrame)
            {
                // Seconds since the last received frame, or 0 when no frame time has been
                // recorded.
                ShowSignalLossOverlay(now, _lastFrameReceivedUtc == DateTime.MinValue ? 0d : (now - _lastFrameReceivedUtc).TotalSeconds, true);
            }
            TryRequestSignalLossReconnect(now, "input-send-failed-" + (kind ?? "unknown"));
        }

        /// <summary>
        /// Called only after a successful send, so stats are written only while input is flowing.
        /// It does nothing when both counters are zero or less than five seconds have passed, and
        /// resets every counter after writing.
        /// </summary>
        private void LogMouseMoveStats()
        {
            if (_mouseMovesSentSinceLog == 0 && _mouseMovesCoalescedSinceLog == 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if ((now - _lastMouseMoveStatsLogUtc).TotalSeconds < 5)
            {
                return;
            }

            _lastMouseMoveStatsLogUtc = now;
            string message = "WPF mouse input: sent=" + _mouseMovesSentSinceLog
                + ", coalesced=" + _mouseMovesCoalescedSinceLog;
            // The drag block is added only when there is drag, toolbar-peek or capture-lost
            // activity to report.
            if (_dragMovesSinceLog > 0 || _toolbarPeekTogglesSinceLog > 0 || _mouseCaptureLostHeldSinceLog > 0)
            {
                // Ticks become milliseconds through tickMs; three gaps totaling 60 ms of ticks
                // report an average of 20.0. The average is 0 when no gaps were counted.
                double tickMs = 1000.0 / Stopwatch.Frequency;
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    ", drag_moves={0}, drag_gap_avg_ms={1:F1}, drag_gap_max_ms={2:F1}, drag_gaps_over_40ms={3}, drag_pending_max_ms={4:F1}, toolbar_peek_toggles={5}, capture_lost_held={6}",
                    _dragMovesSinceLog,
                    _dragGapsSinceLog == 0 ? 0 : (_dragGapTicksSinceLog * tickMs / _dragGapsSinceLog),
                    _dragGapMaxTicksSinceLog * tickMs,
                    _dragGapsOver40SinceLog,
                    _dragPendingMaxTicksSinceLog * tickMs,
                    _toolbarPeekTogglesSinceLog,
                    _mouseCaptureLostHeldSinceLog);
            }
            WpfClientLog.Info(message);
            _mouseMovesSentSinceLog = 0;
            _mouseMovesCoalescedSinceLog = 0;
            ResetDragInputStats();
        }

        /// <summary>
        /// Maps a point in RemoteImage coordinates, hence the non-VideoRoot rectangle, to a frame
        /// pixel. Points in letterbox bars are rejected. With a 960-wide rectangle at left 0 and a
        /// 1920-wide frame, x 480 maps to 960.
        /// </summary>
        private bool TryGetRemotePoint(Point imagePoint, out int remoteX, out int remoteY)
        {
            remoteX = 0;
            remoteY = 0;

            Rect videoRect;
            if (!TryGetVideoContentRect(false, out videoRect))
            {
                return false;
            }

            if (imagePoint.X < videoRect.Left
                || imagePoint.Y < videoRect.Top
                || imagePoint.X > videoRect.Right
                || imagePoint.Y > videoRect.Bottom)
            {
                return false;
            }

            double localX = imagePoint.X - videoRect.Left;
            double localY = imagePoint.Y - videoRect.Top;

            // Clamping handles the right and bottom edges, which the bounds test allows: localX
            // 960 scales to 1920 and is clamped to 1919.
            remoteX = Math.Max(0, Math.Min((int)_frameWidth - 1, (int)(localX / videoRect.Width * _frameWidth)));
            remoteY = Math.Max(0, Math.Min((int)_frameHeight - 1, (int)(localY / videoRect.Height * _frameHeight)));
            return true;
        }

        /// <summary>
        /// Inverse of TryGetRemotePoint, in VideoRoot coordinates so the result can place overlay
        /// elements. The scales are display units per frame pixel, and the result is neither
        /// clamped nor bounds-checked.
        /// </summary>
        private bool TryGetImagePointFromRemote(double remoteX, double remoteY, out Point imagePoint, out double scaleX, out double scaleY)
        {
            imagePoint = default(Point);
            scaleX = 1;
            scaleY = 1;

            Rect videoRect;
            if (!TryGetVideoContentRect(true, out videoRect))
            {
                return false;
            }

            scaleX = videoRect.Width / _frameWidth;
            scaleY = videoRect.Height / _frameHeight;
            imagePoint = new Point(
                videoRect.Left + (remoteX * scaleX),
                videoRect.Top + (remoteY * scaleY));
            return true;
        }

        /// <summary>
        /// Gives the rectangle the frame occupies inside RemoteImage. "stretch" uses the whole
        /// element; any other style fits the frame uniformly and centres it. An image of 1000x800
        /// with a 1920x1080 frame gives scale 0.5208, a size of 1000x562.5 and a top offset of
        /// 118.75.
        /// </summary>
        private bool TryGetVideoContentRect(bool relativeToVideoRoot, out Rect contentRect)
        {
            contentRect = Rect.Empty;
            if (_frameWidth == 0 || _frameHeight == 0 || RemoteImage.ActualWidth <= 0 || RemoteImage.ActualHeight <= 0)
            {
                return false;
            }

            // For VideoRoot-relative results, RemoteImage's own offset inside VideoRoot is added
            // to the rectangle.
            Point origin = relativeToVideoRoot
                ? RemoteImage.TranslatePoint(new Point(0, 0), VideoRoot)
                : new Point(0, 0);
            double width = RemoteImage.ActualWidth;
            double height = RemoteImage.ActualHeight;
            double left = origin.X;
            double top = origin.Y;

            if (_viewModel.ViewStyle != "stretch")
            {
                double scale = Math.Min(RemoteImage.ActualWidth / _frameWidth, RemoteImage.ActualHeight / _frameHeight);
                if (scale <= 0)
                {
                    return false;
                }

                width = _frameWidth * scale;
                height = _frameHeight * scale;
                left += (RemoteImage.ActualWidth - width) / 2;
                top += (RemoteImage.ActualHeight - height) / 2;
            }

            if (width <= 0 || height <= 0)
            {
                return false;
            }

            contentRect = new Rect(left, top, width, height);
            return true;
        }

        /// <summary>
        /// Builds a single-image .cur file in memory: the directory header, one entry carrying the
        /// hotspot, a 40-byte bitmap header, bottom-up 32-bit pixels and a 1-bit mask. On success
        /// the stream is handed to the caller through cursorStream; on failure it is disposed and
        /// null is returned.
        /// </summary>
        private static Cursor TryCreateLocalCursor(byte[] bgra, int width, int height, int hotX, int hotY, out MemoryStream cursorStream)
        {
            cursorStream = null;
            if (bgra == null || width <= 0 || height <= 0)
            {
                return null;
            }

            MemoryStream stream = null;
            try
            {
                // The hotspot is clamped into the source image before any scaling.
                hotX = Math.Max(0, Math.Min(width - 1, hotX));
                hotY = Math.Max(0, Math.Min(height - 1, hotY));
                // Images are only ever shrunk, never enlarged. If the limit were 32, a 64x48 image
                // would scale by 0.5 to 32x24, and hotspot (10,20) would become (5,10).
                double scale = Math.Min(1.0, (double)MaxRemoteCursorSize / Math.Max(width, height));
                if (scale < 1.0)
                {
                    int targetWidth = Math.Max(1, (int)Math.Round(width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(height * scale));
                    bgra = ResizeBgraNearest(bgra, width, height, targetWidth, targetHeight);
                    hotX = Math.Max(0, Math.Min(targetWidth - 1, (int)Math.Round(hotX * scale)));
                    hotY = Math.Max(0, Math.Min(targetHeight - 1, (int)Math.Round(hotY * scale)));
                    width = targetWidth;
                    height = targetHeight;
                }

                int bgraStride = width * 4;
                int imageSize = bgraStride * height;
                // Mask rows are 1 bit per pixel, padded to 32-bit boundaries: width 20 needs 4
                // bytes per row, width 33 needs 8.
                int maskStride = ((width + 31) / 32) * 4;
                int maskSize = maskStride * height;

                stream = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // Directory header: reserved 0, resource type 2 (cursor), one image.
                    writer.Write((ushort)0);
                    writer.Write((ushort)2);
                    writer.Write((ushort)1);

                    // In the directory entry, a size byte of 0 stands for 256 or more.
                    writer.Write((byte)(width >= 256 ? 0 : width));
                    writer.Write((byte)(height >= 256 ? 0 : height));
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    // In cursor entries these two fields hold the hotspot x and y.
                    writer.Write((ushort)hotX);
                    writer.Write((ushort)hotY);
                    // The resource is the 40-byte header, the pixels and the mask. It starts at
                    // offset 22: 6 directory bytes plus one 16-byte entry.
                    writer.Write((uint)(40 + imageSize + maskSize));
                    writer.Write((uint)(6 + 16));

                    // Bitmap header: the height is doubled to cover both colour and mask data,
                    // with 1 plane, 32 bits per pixel, no compression and the image size. The
                    // resolution and palette fields stay zero.
                    writer.Write(40);
                    writer.Write(width);
                    writer.Write(height * 2);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(0);
                    writer.Write((uint)imageSize);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    // Bitmap rows are stored bottom-up, so the last source row is written first.
                    for (int row = height - 1; row >= 0; row--)
                    {
                        writer.Write(bgra, row * bgraStride, bgraStride);
                    }

                    // A set mask bit marks a transparent pixel, here alpha below 128. Bits run
                    // from the most significant bit and rows are bottom-up like the colour data;
                    // pixel x 10 sets byte 1 with bit 0x20.
                    byte[] mask = new byte[maskSize];
                    for (int row = height - 1; row >= 0; row--)
                    {
                        int maskRow = (height - 1 - row) * maskStride;
                        for (int x = 0; x < width; x++)
                        {
                            int alpha = bgra[(row * width + x) * 4 + 3];
                            if (alpha < 128)
                            {
                                mask[maskRow + x / 8] |= (byte)(0x80 >> (x % 8));
                            }
                        }
                    }

                    writer.Write(mask);
                }

                // Rewound so the Cursor constructor reads the file from its start.
                stream.Position = 0;
                Cursor result = new Cursor(stream);
                cursorStream = stream;
                return result;
            }
            catch (Exception ex)
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
                WpfClientLog.Error("Failed to create WPF local cursor from remote cursor.", ex);
                return null;
            }
        }

        /// <summary>
        /// Created once and cached together with its stream in _markerCursorStream. If creation
        /// fails, Cursors.Pen is cached instead, so no further attempt is made.
        /// </summary>
        private Cursor GetMarkerCursor()
        {
            if (_markerCursor != null)
            {
                return _markerCursor;
            }

            _markerCursor = TryCreateMarkerCursor(out _markerCursorStream) ?? Cursors.Pen;
            return _markerCursor;
        }

        /// <summary>
        /// Rendered as a square at the cursor size limit, with the hotspot at (4,28) in those
        /// pixels; it is clamped if the limit is smaller.
        /// </summary>
        private static Cursor TryCreateMarkerCursor(out MemoryStream cursorStream)
        {
            cursorStream = null;
            byte[] bgra = RenderMarkerCursorBgra(MaxRemoteCursorSize, MaxRemoteCursorSize);
            return TryCreateLocalCursor(bgra, MaxRemoteCursorSize, MaxRemoteCursorSize, 4, 28, out cursorStream);
        }

        /// <summary>
        /// Draws MarkerCursorGeometryData scaled from a 20x20 design box to the requested size,
        /// white fill with a round-jointed black outline. It is rendered at 96 DPI into
        /// premultiplied BGRA with a stride of width * 4, the layout TryCreateLocalCursor reads.
        /// </summary>
        private static byte[] RenderMarkerCursorBgra(int width, int height)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.PushTransform(new System.Windows.Media.ScaleTransform(width / 20.0, height / 20.0));
                Geometry geometry = Geometry.Parse(MarkerCursorGeometryData);
                Pen outline = new Pen(Brushes.Black, 2.2)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                context.DrawGeometry(Brushes.White, outline, geometry);
                context.Pop();
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            byte[] pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }

        /// <summary>
        /// Nearest-neighbour sampling: each target pixel copies the source pixel at floor(x /
        /// targetWidth * sourceWidth). Going from 64 to 32 wide, target x 5 takes source x 10. Min
        /// keeps indices inside the source.
        /// </summary>
        private static byte[] ResizeBgraNearest(byte[] source, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
        {
            byte[] target = new byte[targetWidth * targetHeight * 4];
            for (int y = 0; y < targetHeight; y++)
            {
                int sourceY = Math.Min(sourceHeight - 1, (int)((double)y / targetHeight * sourceHeight));
                for (int x = 0; x < targetWidth; x++)
                {
                    int sourceX = Math.Min(sourceWidth - 1, (int)((double)x / targetWidth * sourceWidth));
                    int sourceIndex = (sourceY * sourceWidth + sourceX) * 4;
                    int targetIndex = (y * targetWidth + x) * 4;
                    target[targetIndex] = source[sourceIndex];
                    target[targetIndex + 1] = source[sourceIndex + 1];
                    target[targetIndex + 2] = source[sourceIndex + 2];
                    target[targetIndex + 3] = source[sourceIndex + 3];
                }
            }

            return target;
        }

        /// <summary>
        /// The cursor image is shown only when it is ready and enabled, is not embedded in the
        /// video, a frame has been rendered and the cursor position maps onto the display. Every
        /// hide path also clears the clip, and every path ends by refreshing RemoteImage's own
        /// cursor.
        /// </summary>
        private void UpdateRemoteCursorOverlay()
        {
            if (RemoteCursorImage == null)
            {
                return;
            }

            if (!_remoteCursorImageReady || !_showRemoteCursor || _remoteCursorEmbedded || !_hasRenderedFrame)
            {
                RemoteCursorImage.Visibility = Visibility.Collapsed;
                RemoteCursorOverlay.Clip = null;
                UpdateRemoteImageCursor();
                return;
            }

            double cursorX;
            double cursorY;
            if (!TryGetRemoteCursorFramePoint(out cursorX, out cursorY))
            {
                RemoteCursorImage.Visibility = Visibility.Collapsed;
                RemoteCursorOverlay.Clip = null;
                UpdateRemoteImageCursor();
                return;
            }

            Point imagePoint;
            double scaleX;
            double scaleY;
            if (!TryGetImagePointFromRemote(cursorX, cursorY, out imagePoint, out scaleX, out scaleY))
            {
                RemoteCursorImage.Visibility = Visibility.Collapsed;
                RemoteCursorOverlay.Clip = null;
                UpdateRemoteImageCursor();
                return;
            }

            Rect videoRect;
            // Clips the overlay to the drawn video so a cursor near an edge does not spill over
            // letterbox bars. If the rectangle cannot be found, the current clip is left
            // unchanged.
            if (TryGetVideoContentRect(true, out videoRect))
            {
                RemoteCursorOverlay.Clip = new System.Windows.Media.RectangleGeometry(videoRect);
            }

            // The cursor follows the display scale but is never enlarged above 1, and is capped so
            // its larger side stays within the size limit. At scale 0.5 a 32x32 cursor with
            // hotspot (4,4) becomes 16x16 and is shifted by 2.
            double scale = Math.Min(scaleX, scaleY);
            if (scale <= 0)
            {
                scale = 1.0;
            }
            scale = Math.Min(scale, 1.0);
            if (_remoteCursorWidth > 0 && _remoteCursorHeight > 0)
            {
                scale = Math.Min(scale, (double)MaxRemoteCursorSize / Math.Max(_remoteCursorWidth, _remoteCursorHeight));
            }
            RemoteCursorImage.Width = Math.Max(1, _remoteCursorWidth * scale);
            RemoteCursorImage.Height = Math.Max(1, _remoteCursorHeight * scale);
            // The hotspot offset is scaled too, so the hotspot pixel lands exactly on the mapped
            // point.
            Canvas.SetLeft(RemoteCursorImage, imagePoint.X - _remoteCursorHotX * scale);
            Canvas.SetTop(RemoteCursorImage, imagePoint.Y - _remoteCursorHotY * scale);
            RemoteCursorImage.Visibility = Visibility.Visible;
            UpdateRemoteImageCursor();
        }

        private bool TryGetRemoteCursorFramePoint(out double x, out double y)
        {
            return TryGetRemoteCursorFramePointRaw(out x, out y);
        }

        /// <summary>
        /// Decides whether the stored cursor position is in display coordinates, needing the origin
        /// subtracted, or is already frame-relative. A non-zero origin prefers the adjusted point;
        /// otherwise the raw point wins when inside the frame. With origin (1920,0), cursor
        /// (2000,50) and a 1920x1080 frame, the result is (80,50). If neither point fits, false is
        /// returned with the adjusted values.
        /// </summary>
        private bool TryGetRemoteCursorFramePointRaw(out double x, out double y)
        {
            double rawAgentX = _remoteCursorX;
            double rawAgentY = _remoteCursorY;
            double rawFrameX = rawAgentX - _displayOriginX;
            double rawFrameY = rawAgentY - _displayOriginY;

            bool modernFrameSpace = _displayOriginX != 0 || _displayOriginY != 0;
            bool rawAgentInsideFrame = IsInsideFrame(rawAgentX, rawAgentY);
            bool rawFrameInsideFrame = IsInsideFrame(rawFrameX, rawFrameY);

            if (modernFrameSpace && rawFrameInsideFrame)
            {
                x = rawFrameX;
                y = rawFrameY;
                return true;
            }
            if (rawAgentInsideFrame && rawFrameInsideFrame)
            {
                x = rawAgentX;
                y = rawAgentY;
                return true;
            }
            if (rawAgentInsideFrame)
            {
                x = rawAgentX;
                y = rawAgentY;
                return true;
            }
            if (rawFrameInsideFrame)
            {
                x = rawFrameX;
                y = rawFrameY;
                return true;
            }

            x = rawFrameX;
            y = rawFrameY;
            return false;
        }

        /// <summary>
        /// The upper bounds are inclusive, so a coordinate equal to the frame width, one past the
        /// last pixel, still counts as inside.
        /// </summary>
        private bool IsInsideFrame(double x, double y)
        {
            return _frameWidth > 0 && _frameHeight > 0 && x >= 0 && y >= 0 && x <= _frameWidth && y <= _frameHeight;
        }

        /// <summary>
        /// Marker mode shows the cached marker cursor; otherwise the arrow is used.
        /// </summary>
        private void UpdateRemoteImageCursor()
        {
            if (RemoteImage == null)
            {
                return;
            }

            if (_markerModeEnabled)
            {
                RemoteImage.Cursor = GetMarkerCursor();
                return;
            }

            RemoteImage.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Null or blank input returns a default payload. Missing keys give empty strings and retry
        /// false. If extraction throws, the raw JSON is shown as the text with type "error" and a
        /// fixed title.
        /// </summary>
        private MsgBoxPayload ParseMsgBox(string json)
        {
            MsgBoxPayload payload = new MsgBoxPayload();
            if (string.IsNullOrWhiteSpace(json))
            {
                return payload;
            }

            try
            {
                payload.Type = ExtractJsonString(json, "type");
                payload.Title = ExtractJsonString(json, "title");
                payload.Text = ExtractJsonString(json, "text");
                payload.Link = ExtractJsonString(json, "link");
                payload.Retry = ExtractJsonBool(json, "retry");
            }
            catch
            {
                payload.Type = "error";
                payload.Title = "Сообщение";
                payload.Text = json;
            }

            return payload;
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text and reads a string
        /// value after the next colon; a non-string value gives an empty string. Escapes are
        /// decoded, so "A\nB" yields A, a newline, then B. A string with no closing quote returns
        /// what was read.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string marker = "\"" + key + "\"";
            int keyIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return string.Empty;
            }

            int colon = json.IndexOf(':', keyIndex + marker.Length);
            if (colon < 0)
            {
                return string.Empty;
            }

            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            if (i >= json.Length || json[i] != '"')
            {
                return string.Empty;
            }

            i++;
            StringBuilder result = new StringBuilder();
            while (i < json.Length)
            {
                char ch = json[i++];
                if (ch == '"')
                {
                    break;
                }

                // A backslash that is the final character is kept as a literal.
                if (ch != '\\' || i >= json.Length)
                {
                    result.Append(ch);
                    continue;
                }

                char escaped = json[i++];
                switch (escaped)
                {
                    case '"': result.Append('"'); break;
                    case '\\': result.Append('\\'); break;
                    case '/': result.Append('/'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    // Four hex digits become one UTF-16 code unit. Otherwise nothing is appended,
                    // and the following characters are read as ordinary text.
                    case 'u':
                        int code;
                        if (i + 4 <= json.Length &&
                            int.TryParse(json.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                        {
                            result.Append((char)code);
                            i += 4;
                        }
                        break;
                    default:
                        result.Append(escaped);
                        break;
                }
            }

            return result.ToString();
        }

        private static bool ExtractJsonBool(string json, string key)
        {
            string marker = "\"" + key + "\"";
            int keyIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return false;
            }

            int colon = json.IndexOf(':', keyIndex + marker.Length);
            if (colon < 0)
            {
                return false;
            }

            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            // True only when the value starts with "true", ignoring case. A quoted "true", any
            // other value or a missing key gives false.
            return i + 4 <= json.Length && string.Compare(json, i, "true", 0, 4, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Reads an optional minus sign and then digits. If there are no digits, the value is
        /// quoted or it overflows int, the fallback is returned; "n": -12 gives -12, "n": "5" gives
        /// the fallback.
        /// </summary>
        private static int ExtractJsonInt(string json, string key, int fallback)
        {
            string marker = "\"" + key + "\"";
            int keyIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return fallback;
            }

            int colon = json.IndexOf(':', keyIndex + marker.Length);
            if (colon < 0)
            {
                return fallback;
            }

            int start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
            {
                start++;
            }

            int end = start;
            if (end < json.Length && json[end] == '-')
            {
                end++;
            }
            while (end < json.Length && char.IsDigit(json[end]))
            {
                end++;
            }

            int result;
            if (end <= start || !int.TryParse(
                json.Substring(start, end - start),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out result))
            {
                return fallback;
            }

            return result;
        }

        /// <summary>
        /// Checks only that the quoted key text appears; its position and value are not examined.
        /// </summary>
        private static bool HasJsonKey(string json, string key)
        {
            return json.IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0;
        }

        // Extract the top-level array of objects for "key" and return the raw JSON
        // of each element, in order. String-aware bracket matching is required
        // because a plain '[' / ']' scan would also match characters inside
        // quoted values.
        private static List<string> ExtractJsonObjectArray(string json, string key)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            string marker = "\"" + key + "\"";
            int keyIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return result;
            }

            // Scanning starts at the first '[' after the key, wherever it falls.
            int bracket = json.IndexOf('[', keyIndex + marker.Length);
            if (bracket < 0)
            {
                return result;
            }

            bool inString = false;
            bool escaped = false;
            int depth = 0;
            int elementStart = -1;
            // Objects nested inside an element stay part of that element's text. Anything between
            // top-level objects, such as numbers or strings, is skipped. An element with no
            // closing brace before the text ends is not returned.
            for (int i = bracket + 1; i < json.Length; i++)
            {
                char ch = json[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (ch == '\\')
                {
                    // A backslash escapes the next character only inside a string; outside one it
                    // is simply skipped.
                    escaped = inString;
                    continue;
                }
                if (ch == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (inString)
                {
                    continue;
                }

                if (ch == '{')
                {
                    if (depth == 0)
                    {
                        elementStart = i;
                    }
                    depth++;
                    continue;
                }
                if (ch == '}')
                {
                    depth--;
                    if (depth == 0 && elementStart >= 0)
                    {
                        result.Add(json.Substring(elementStart, i - elementStart + 1));
                        elementStart = -1;
                    }
                    continue;
                }
                // A ']' inside an object is passed over because depth is above zero; only one at
                // depth zero ends the scan.
                if (ch == ']' && depth == 0)
                {
                    break;
                }
            }

            return result;
        }
    }
}
