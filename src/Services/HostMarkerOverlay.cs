/*
 * Draws a peer's marker strokes on a transparent, click-through, topmost window laid over the host
 * screen. Apply receives each marker event on the WPF dispatcher thread, opens the window on the
 * first draw and appends points to one polyline per stroke id. The window covers the capture
 * bounds from SetCaptureBounds or ResetForDisplay when they are positive, otherwise the whole
 * virtual screen. Marker coordinates are divided by the window's device scale to get WPF units. A
 * clear, a display settings change or a display reset closes the window and drops all strokes; the
 * next marker reopens it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using Microsoft.Win32;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class HostMarkerOverlay : IDisposable
    {
        /// <summary>
        /// Extended-style index and flags applied once the handle exists: the window ignores mouse
        /// input, is never activated and stays out of the taskbar and Alt+Tab. The affinity value
        /// keeps it out of screen captures.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x00000020;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;
        private const uint WdaExcludeFromCapture = 0x00000011;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr window, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

        /// <summary>
        /// Created lazily by EnsureWindow and set back to null on close, so null means no overlay
        /// is showing; canvas follows it.
        /// </summary>
        private Window window;
        private Canvas canvas;
        /// <summary>
        /// Strokes still being drawn, keyed by the peer's stroke id. An ended stroke leaves the
        /// map, but its polyline stays on the canvas.
        /// </summary>
        private readonly Dictionary<ulong, Polyline> strokes = new Dictionary<ulong, Polyline>();
        private bool disposed;
        /// <summary>
        /// Tracks whether the display handler is attached, so it is added and removed at most once.
        /// </summary>
        private bool listeningDisplay;
        /// <summary>
        /// Capture rectangle in device pixels, used only while hasCaptureBounds is true.
        /// </summary>
        private int captureX;
        private int captureY;
        private int captureWidth;
        private int captureHeight;
        private bool hasCaptureBounds;

        /// <summary>
        /// Calls from other threads are re-posted to the dispatcher and return at once. disposed is
        /// checked again after the hop because Dispose may have run in between. Without an
        /// application dispatcher the marker is dropped.
        /// </summary>
        internal void Apply(Hbb.AeroMarkerEvent marker)
        {
            if (marker == null || disposed) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)(() => Apply(marker)));
                return;
            }
            if (disposed) return;

            if (marker.Action == Hbb.AeroMarkerAction.AeroMarkerClear)
            {
                ClearStrokes();
                CloseWindow("clear");
                return;
            }

            if (marker.Action == Hbb.AeroMarkerAction.AeroMarkerEnd)
            {
                // End only forgets the stroke id, so later points with that id start a new
                // polyline; the drawn line stays. With no window there is nothing to end.
                if (window == null) return;
                strokes.Remove(marker.StrokeId);
                return;
            }

            // Any other action draws, opening the window on demand.
            EnsureWindow();
            if (window == null)
                return;

            // Coordinates are divided by the device scale and shifted by the window origin: at
            // scale 1.5, X 1500 with window.Left 200 lands at 1500 / 1.5 - 200 = 800 on the
            // canvas.
            ReadWindowScale(out var scaleX, out var scaleY);
            var point = new Point(marker.X / scaleX - window.Left,
                marker.Y / scaleY - window.Top);
            if (!strokes.TryGetValue(marker.StrokeId, out var stroke))
            {
                // Argb packs alpha in the top byte, so 0x80FF0000 gives half-transparent red.
                // Alpha 0 is treated as unset and replaced by a fixed red.
                var color = Color.FromArgb(
                    (byte)((marker.Argb >> 24) & 0xFF),
                    (byte)((marker.Argb >> 16) & 0xFF),
                    (byte)((marker.Argb >> 8) & 0xFF),
                    (byte)(marker.Argb & 0xFF));
                if (color.A == 0) color = Color.FromRgb(240, 38, 55);
                // A width of 0 or less falls back to 3, and the polyline ignores hit testing so it
                // never takes input.
                stroke = new Polyline
                {
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = marker.Width > 0 ? marker.Width : 3.0,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                };
                strokes[marker.StrokeId] = stroke;
                canvas.Children.Add(stroke);
            }
            stroke.Points.Add(point);
        }

        private void EnsureWindow()
        {
            if (window != null)
                return;

            // Builds a transparent canvas inside a borderless, topmost, non-focusable window that
            // starts at the virtual screen bounds.
            canvas = new Canvas
            {
                IsHitTestVisible = false,
                Background = Brushes.Transparent
            };
            window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                Focusable = false,
                IsHitTestVisible = false,
                ShowActivated = false,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Content = canvas
            };
            // The native styles and capture exclusion need the window handle, which exists only
            // from SourceInitialized onward.
            window.SourceInitialized += (sender, args) =>
            {
                var helper = new WindowInteropHelper(window);
                var style = GetWindowLong(helper.Handle, GwlExStyle);
                SetWindowLong(helper.Handle, GwlExStyle,
                    style | WsExTransparent | WsExNoActivate | WsExToolWindow);
                SetWindowDisplayAffinity(helper.Handle, WdaExcludeFromCapture);
                var source = HwndSource.FromHwnd(helper.Handle);
                if (source?.CompositionTarget != null)
                    source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                ApplyWindowBounds();
            };
            // Bounds are applied again after Show because ReadWindowScale falls back to 1 until
            // the window has a presentation source.
            ApplyWindowBounds();
            window.Show();
            ApplyWindowBounds();
            StartDisplayListener();
            WpfClientLog.Info("WPF host marker overlay shown. bounds=" + FormatBounds()
                + ", capture=" + (hasCaptureBounds ? captureWidth + "x" + captureHeight + "@" + captureX + "," + captureY : "virtual"));
        }

        /// <summary>
        /// Fields are cleared before Close, so calls made during closing see no window; errors from
        /// Close are swallowed.
        /// </summary>
        private void CloseWindow(string reason)
        {
            if (window == null)
            {
                ClearStrokes();
                return;
            }
            StopDisplayListener();
            var old = window;
            window = null;
            canvas = null;
            ClearStrokes();
            try { old.Close(); }
            catch (Exception) { }
            WpfClientLog.Info("WPF host marker overlay closed. reason=" + reason);
        }

        /// <summary>
        /// SystemEvents keeps a reference to the handler, so it is attached only while a window is
        /// open and detached in CloseWindow and Dispose.
        /// </summary>
        private void StartDisplayListener()
        {
            if (listeningDisplay)
                return;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            listeningDisplay = true;
        }

        private void StopDisplayListener()
        {
            if (!listeningDisplay)
                return;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            listeningDisplay = false;
        }

        /// <summary>
        /// The event may arrive off the UI thread, so the work is re-posted to the dispatcher. The
        /// overlay is then closed, dropping its strokes, since its bounds and scale may no longer
        /// match the screen.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            if (disposed)
                return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)(() => OnDisplaySettingsChanged(sender, e)));
                return;
            }
            if (disposed || window == null)
                return;
            ClearStrokes();
            CloseWindow("display-change");
        }

        /// <summary>
        /// Records new capture bounds and moves an open window to them without clearing strokes.
        /// Without an application dispatcher it runs on the calling thread.
        /// </summary>
        internal void SetCaptureBounds(int x, int y, int width, int height)
        {
            if (disposed)
                return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)(() => SetCaptureBounds(x, y, width, height)));
                return;
            }
            if (disposed)
                return;

            StoreCaptureBounds(x, y, width, height);
            if (window != null)
                ApplyWindowBounds();
        }

        /// <summary>
        /// Records the bounds and closes the overlay, dropping every stroke; the next marker
        /// reopens it at the new bounds.
        /// </summary>
        internal void ResetForDisplay(int x, int y, int width, int height)
        {
            if (disposed)
                return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)(() => ResetForDisplay(x, y, width, height)));
                return;
            }
            if (disposed)
                return;

            StoreCaptureBounds(x, y, width, height);
            ClearStrokes();
            CloseWindow("display-reset");
        }

        private void StoreCaptureBounds(int x, int y, int width, int height)
        {
            captureX = x;
            captureY = y;
            captureWidth = width;
            captureHeight = height;
            // A width or height of zero or less, such as 0x0, means no capture bounds, so the
            // virtual screen is used instead.
            hasCaptureBounds = width > 0 && height > 0;
        }

        private void ClearStrokes()
        {
            canvas?.Children.Clear();
            strokes.Clear();
        }

        /// <summary>
        /// Capture bounds are device pixels and become WPF units by dividing by scale: 3840x2160 at
        /// scale 2 becomes a 1920x1080 window. SystemParameters values are already in WPF units.
        /// </summary>
        private void ApplyWindowBounds()
        {
            if (window == null) return;
            ReadWindowScale(out var scaleX, out var scaleY);
            if (hasCaptureBounds)
            {
                window.Left = captureX / scaleX;
                window.Top = captureY / scaleY;
                window.Width = captureWidth / scaleX;
                window.Height = captureHeight / scaleY;
                return;
            }

            window.Left = SystemParameters.VirtualScreenLeft;
            window.Top = SystemParameters.VirtualScreenTop;
            window.Width = SystemParameters.VirtualScreenWidth;
            window.Height = SystemParameters.VirtualScreenHeight;
        }

        /// <summary>
        /// Formats the window as WxH@left,top in WPF units, truncated to integers, for the log.
        /// </summary>
        private string FormatBounds()
        {
            if (window == null) return "none";
            return (int)window.Width + "x" + (int)window.Height + "@" + (int)window.Left + "," + (int)window.Top;
        }

        /// <summary>
        /// Scale is taken from the device transform of the window's composition target. With no
        /// window, no source, or a value under 0.1, it is 1.
        /// </summary>
        private void ReadWindowScale(out double scaleX, out double scaleY)
        {
            scaleX = 1;
            scaleY = 1;
            if (window == null) return;
            var source = PresentationSource.FromVisual(window);
            if (source?.CompositionTarget != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            if (scaleX < 0.1) scaleX = 1.0;
            if (scaleY < 0.1) scaleY = 1.0;
        }

        /// <summary>
        /// Marshals to the dispatcher like Apply, then detaches the display handler and closes the
        /// window without logging.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke((Action)Dispose);
                return;
            }
            if (disposed) return;
            disposed = true;
            StopDisplayListener();
            if (window != null)
            {
                try { window.Close(); }
                catch (Exception) { }
                window = null;
                canvas = null;
            }
            strokes.Clear();
        }
    }
}
