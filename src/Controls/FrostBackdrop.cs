/*
 * Draws a frosted, tinted copy of another visual behind its own bounds, with a tint Border stacked
 * over a blurred Rectangle. There are three modes. In live mode a VisualBrush of SourceVisual is
 * blurred by a shared BlurEffect. With MapToSource, the brush samples only the part of the source
 * under this control, shifted by SampleOffsetY; an Image source with a bitmap is sampled straight
 * into an ImageBrush. With UseSnapshot, the blurred source is rendered once into a scaled-down
 * bitmap on the dispatcher and shown with no live effect. Property callbacks, load, size and
 * visibility changes all feed into ApplySource, which rewires the brushes, and
 * UpdateMappedViewbox, which recomputes the sampled region or queues a snapshot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Controls
{
    /// <summary>
    /// Renders a low-cost frosted backdrop from an already-composed visual. Using VisualBrush avoids
    /// global desktop capture and GDI readback while preserving a glass-like Liquid Glass depth effect.
    /// </summary>
    public sealed class FrostBackdrop : Grid
    {
        public static readonly DependencyProperty SourceVisualProperty =
            DependencyProperty.Register(nameof(SourceVisual), typeof(Visual), typeof(FrostBackdrop),
                new PropertyMetadata(null, OnSourceVisualChanged));

        public static readonly DependencyProperty TintBrushProperty =
            DependencyProperty.Register(nameof(TintBrush), typeof(Brush), typeof(FrostBackdrop),
                new PropertyMetadata(null, OnTintBrushChanged));

        public static readonly DependencyProperty BlurRadiusProperty =
            DependencyProperty.Register(nameof(BlurRadius), typeof(double), typeof(FrostBackdrop),
                new PropertyMetadata(20.0, OnBlurRadiusChanged));

        public static readonly DependencyProperty MapToSourceProperty =
            DependencyProperty.Register(nameof(MapToSource), typeof(bool), typeof(FrostBackdrop),
                new PropertyMetadata(false, OnMapToSourceChanged));

        public static readonly DependencyProperty SampleOffsetYProperty =
            DependencyProperty.Register(nameof(SampleOffsetY), typeof(double), typeof(FrostBackdrop),
                new PropertyMetadata(0.0, OnSampleOffsetYChanged));

        /// <summary>
        /// UseSnapshot shares OnSourceVisualChanged, so switching mode goes through ApplySource and
        /// rewires the fill and effect.
        /// </summary>
        public static readonly DependencyProperty UseSnapshotProperty =
            DependencyProperty.Register(nameof(UseSnapshot), typeof(bool), typeof(FrostBackdrop),
                new PropertyMetadata(false, OnSourceVisualChanged));
        /// <summary>
        /// The Fill of this rectangle is swapped among the visual brush, the image brush, a
        /// snapshot brush, transparent and black, depending on the mode.
        /// </summary>
        private readonly Rectangle _blurHost;
        private readonly VisualBrush _visualBrush;
        private readonly ImageBrush _imageBrush;
        private readonly Border _tint;
        private readonly BlurEffect _blur;
        /// <summary>
        /// This is the source whose SizeChanged is subscribed; it is set only while MapToSource is
        /// on and the source is a FrameworkElement.
        /// </summary>
        private FrameworkElement _mappedSource;
        /// <summary>
        /// A pending capture; while it is non-null, further snapshot requests are ignored, so a
        /// burst of changes leads to one capture.
        /// </summary>
        private DispatcherOperation _snapshotRefresh;

        public FrostBackdrop()
        {
            // The backdrop does not take hit tests, and ClipToBounds trims any sample drawn past
            // its edges.
            IsHitTestVisible = false;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            // The relative viewport of 0,0,1,1 stretches the sampled region over the whole
            // rectangle. AutoLayoutContent is false so the brush does not run layout on a visual
            // that is laid out elsewhere.
            _visualBrush = new VisualBrush
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1),
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                TileMode = TileMode.None,
                AutoLayoutContent = false
            };
            // Both unit modes are absolute because TrySampleBitmap sets the viewbox and viewport
            // in pixel and control coordinates.
            _imageBrush = new ImageBrush
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.Absolute,
                TileMode = TileMode.None
            };
            // The radius of 20 matches the BlurRadius default; the change callback does not run
            // for the default value.
            _blur = new BlurEffect
            {
                Radius = 20,
                KernelType = KernelType.Gaussian,
                RenderingBias = RenderingBias.Quality
            };
            _blurHost = new Rectangle
            {
                Fill = _visualBrush,
                Effect = _blur,
                Stretch = Stretch.Fill
            };
            _tint = new Border();
            // The tint is added after the blur host, so it draws on top of it.
            Children.Add(_blurHost);
            Children.Add(_tint);
            Loaded += FrostBackdrop_Loaded;
            Unloaded += FrostBackdrop_Unloaded;
            SizeChanged += FrostBackdrop_SizeChanged;
            IsVisibleChanged += FrostBackdrop_IsVisibleChanged;
        }

        public Visual SourceVisual
        {
            get { return (Visual)GetValue(SourceVisualProperty); }
            set { SetValue(SourceVisualProperty, value); }
        }

        public Brush TintBrush
        {
            get { return (Brush)GetValue(TintBrushProperty); }
            set { SetValue(TintBrushProperty, value); }
        }

        public double BlurRadius
        {
            get { return (double)GetValue(BlurRadiusProperty); }
            set { SetValue(BlurRadiusProperty, value); }
        }

        public bool MapToSource
        {
            get { return (bool)GetValue(MapToSourceProperty); }
            set { SetValue(MapToSourceProperty, value); }
        }

        public double SampleOffsetY
        {
            get { return (double)GetValue(SampleOffsetYProperty); }
            set { SetValue(SampleOffsetYProperty, value); }
        }

        public bool UseSnapshot
        {
            get { return (bool)GetValue(UseSnapshotProperty); }
            set { SetValue(UseSnapshotProperty, value); }
        }

        public void RefreshMap()
        {
            UpdateMappedViewbox();
        }

        private void FrostBackdrop_Loaded(object sender, RoutedEventArgs e)
        {
            // A tint from the resource is used only if none was set. Assigning it goes through
            // OnTintBrushChanged.
            if (TintBrush == null)
            {
                Brush frost = TryFindResource("OverlayFrostBrush") as Brush;
                if (frost != null)
                {
                    TintBrush = frost;
                }
            }

            ApplySource();
            UpdateMappedViewbox();
        }

        private void FrostBackdrop_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching the source's SizeChanged handler and aborting a pending capture stops work
            // while unloaded. Loaded runs ApplySource again, which hooks the source back up.
            HookMappedSource(null);
            ClearSnapshot();
        }

        private void FrostBackdrop_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMappedViewbox();
        }

        private void FrostBackdrop_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When hidden in snapshot mode, the bitmap is dropped. Becoming visible again queues a
            // new capture through UpdateMappedViewbox.
            if (IsVisible)
            {
                UpdateMappedViewbox();
            }
            else if (UseSnapshot)
            {
                ClearSnapshot();
            }
        }

        private static void OnSourceVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrostBackdrop backdrop = d as FrostBackdrop;
            if (backdrop != null)
            {
                backdrop.ApplySource();
            }
        }

        private static void OnTintBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrostBackdrop backdrop = d as FrostBackdrop;
            if (backdrop != null)
            {
                backdrop._tint.Background = e.NewValue as Brush;
                if (backdrop.UseSnapshot)
                {
                    backdrop.QueueSnapshot();
                }
            }
        }

        private static void OnBlurRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrostBackdrop backdrop = d as FrostBackdrop;
            if (backdrop != null)
            {
                // In live mode the shared effect updates at once. A snapshot bakes the radius into
                // its bitmap, so it has to be captured again.
                backdrop._blur.Radius = (double)e.NewValue;
                if (backdrop.UseSnapshot)
                {
                    backdrop.QueueSnapshot();
                }
            }
        }

        private static void OnMapToSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrostBackdrop backdrop = d as FrostBackdrop;
            if (backdrop != null)
            {
                backdrop.ApplySource();
            }
        }

        private static void OnSampleOffsetYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrostBackdrop backdrop = d as FrostBackdrop;
            if (backdrop != null)
            {
                backdrop.UpdateMappedViewbox();
            }
        }

        /// <summary>
        /// Clearing the snapshot first aborts any capture queued for the old source or mode. In
        /// snapshot mode the host starts transparent with no effect until a capture fills it, and
        /// it is collapsed whenever there is no source.
        /// </summary>
        private void ApplySource()
        {
            ClearSnapshot();
            _visualBrush.Visual = UseSnapshot ? null : SourceVisual;
            _blurHost.Effect = UseSnapshot ? null : _blur;
            _blurHost.Fill = UseSnapshot ? Brushes.Transparent : (Brush)_visualBrush;
            _blurHost.Visibility = SourceVisual == null ? Visibility.Collapsed : Visibility.Visible;
            // The mapped region depends on the source's size, so its SizeChanged is tracked only
            // while mapping is on.
            HookMappedSource(MapToSource ? SourceVisual as FrameworkElement : null);
            UpdateMappedViewbox();
        }

        /// <summary>
        /// The old subscription is removed before the new one is stored, so at most one handler is
        /// attached, and passing null simply detaches.
        /// </summary>
        private void HookMappedSource(FrameworkElement source)
        {
            if (_mappedSource != null)
            {
                _mappedSource.SizeChanged -= MappedSource_SizeChanged;
            }

            _mappedSource = source;
            if (_mappedSource != null)
            {
                _mappedSource.SizeChanged += MappedSource_SizeChanged;
            }
        }

        private void MappedSource_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMappedViewbox();
        }

        private void UpdateMappedViewbox()
        {
            // In snapshot mode every update becomes a queued recapture, and the live brush is left
            // alone.
            if (UseSnapshot)
            {
                QueueSnapshot();
                return;
            }

            _visualBrush.ViewboxUnits = BrushMappingMode.Absolute;
            UIElement source = SourceVisual as UIElement;
            // Until both this control and the source have a positive size there is nothing to map,
            // and the brush keeps its last viewbox.
            if (source == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            Size sourceSize = source.RenderSize;
            if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
            {
                return;
            }

            // An Image source with a bitmap is sampled directly. If TrySampleBitmap returns false,
            // the visual-brush path below is used.
            if (MapToSource && TrySampleBitmap(source as System.Windows.Controls.Image))
            {
                return;
            }

            // Undoes the black background and the fill the bitmap path may have set earlier.
            Background = Brushes.Transparent;
            _blurHost.Fill = _visualBrush;
            if (!MapToSource)
            {
                // Unmapped mode shows the whole source stretched over the backdrop. The viewbox is
                // assigned only when it differs from the current one.
                Rect fit = new Rect(0, 0, sourceSize.Width, sourceSize.Height);
                if (_visualBrush.Viewbox != fit)
                {
                    _visualBrush.Viewbox = fit;
                }
                return;
            }

            try
            {
                // The origin is this control's top-left corner in the source's coordinates. If the
                // backdrop sits at (40,100) inside the source and SampleOffsetY is 10, the viewbox
                // becomes (40,110,w,h). With a viewport of (0,0,w,h) the sample maps 1:1, with no
                // scaling.
                Point origin = TransformToVisual(source).Transform(new Point(0, 0));
                origin.Y += SampleOffsetY;
                Rect sourceRegion = new Rect(origin.X, origin.Y, ActualWidth, ActualHeight);
                Rect fill = new Rect(0, 0, ActualWidth, ActualHeight);
                _visualBrush.Stretch = Stretch.Fill;
                _visualBrush.AlignmentX = AlignmentX.Left;
                _visualBrush.AlignmentY = AlignmentY.Top;
                _visualBrush.ViewboxUnits = BrushMappingMode.Absolute;
                _visualBrush.ViewportUnits = BrushMappingMode.Absolute;
                if (_visualBrush.Viewbox != sourceRegion)
                {
                    _visualBrush.Viewbox = sourceRegion;
                }
                if (_visualBrush.Viewport != fill)
                {
                    _visualBrush.Viewport = fill;
                }
            }
            catch (InvalidOperationException)
            {
                // Visual is not yet connected to a presentation source; keep relative frost fallback.
            }
        }

        /// <summary>
        /// Aborts a pending capture. In snapshot mode it also blanks the fill; in live mode the
        /// fill is left as it is.
        /// </summary>
        private void ClearSnapshot()
        {
            if (_snapshotRefresh != null)
            {
                _snapshotRefresh.Abort();
                _snapshotRefresh = null;
            }
            if (UseSnapshot)
            {
                _blurHost.Fill = Brushes.Transparent;
            }
        }

        private void QueueSnapshot()
        {
            // Nothing is queued while unloaded or hidden; the Loaded and IsVisibleChanged handlers
            // queue one later.
            if (!UseSnapshot || !IsLoaded || !IsVisible || _snapshotRefresh != null)
            {
                return;
            }

            // The field is cleared before capturing, so a change made during the capture can queue
            // the next one.
            _snapshotRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate
            {
                _snapshotRefresh = null;
                CaptureSnapshot();
            }));
        }

        private void CaptureSnapshot()
        {
            UIElement source = SourceVisual as UIElement;
            // The conditions are checked again because they may have changed while the capture was
            // waiting in the queue.
            if (!UseSnapshot || !IsVisible || source == null || ActualWidth <= 0 || ActualHeight <= 0 ||
                source.RenderSize.Width <= 0 || source.RenderSize.Height <= 0)
            {
                return;
            }

            try
            {
                Size backdropSize = new Size(ActualWidth, ActualHeight);
                Point origin = MapToSource
                    ? TransformToVisual(source).Transform(new Point(0, 0))
                    : new Point(0, 0);
                origin.Y += SampleOffsetY;
                // Mapped mode captures the region under this control; otherwise it captures the
                // whole source stretched to the backdrop size.
                Rect viewbox = MapToSource
                    ? new Rect(origin, backdropSize)
                    : new Rect(new Point(0, 0), source.RenderSize);

                // A separate brush and rectangle are rendered off-screen. The rectangle belongs to
                // no visual tree, so it is measured and arranged by hand before rendering, or it
                // would have no size.
                VisualBrush sourceBrush = new VisualBrush(source)
                {
                    AutoLayoutContent = false,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = viewbox,
                    Stretch = Stretch.Fill
                };
                Rectangle sourceRect = new Rectangle
                {
                    Width = backdropSize.Width,
                    Height = backdropSize.Height,
                    Fill = sourceBrush,
                    Effect = new BlurEffect
                    {
                        Radius = BlurRadius,
                        RenderingBias = RenderingBias.Performance
                    }
                };
                sourceRect.Measure(backdropSize);
                sourceRect.Arrange(new Rect(backdropSize));
                // The scale is at most 0.5, and the longer side is capped at 1024 pixels. 800×300
                // gives 0.5, a 400×150 bitmap at 48 DPI; 4000×1000 gives 0.256, a 1024×256 bitmap.
                // Scaling the DPI by the same factor keeps the bitmap's size in device-independent
                // units equal to the backdrop.
                double scale = Math.Min(0.5, 1024 / Math.Max(backdropSize.Width, backdropSize.Height));
                RenderTargetBitmap bitmap = new RenderTargetBitmap(
                    Math.Max(1, (int)Math.Ceiling(backdropSize.Width * scale)),
                    Math.Max(1, (int)Math.Ceiling(backdropSize.Height * scale)),
                    96.0 * scale,
                    96.0 * scale,
                    PixelFormats.Pbgra32);
                bitmap.Render(sourceRect);
                bitmap.Freeze();
                // Unhooking the source once the frozen bitmap exists means the temporary brush no
                // longer refers to it.
                sourceBrush.Visual = null;

                ImageBrush snapshotBrush = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
                snapshotBrush.Freeze();
                // The blur is already baked into the bitmap, so the live effect is removed.
                _blurHost.Effect = null;
                _blurHost.Fill = snapshotBrush;
            }
            catch (InvalidOperationException ex)
            {
                // When a capture fails it is logged, and the previous fill stays.
                WpfClientLog.Error("Failed to capture menu backdrop.", ex);
            }
        }

        /// <summary>
        /// Returns true once it has taken over the fill, including a black fill when the region
        /// misses the picture; false means the caller should use the visual brush.
        /// </summary>
        private bool TrySampleBitmap(System.Windows.Controls.Image image)
        {
            BitmapSource bitmap = image != null ? image.Source as BitmapSource : null;
            if (bitmap == null || bitmap.PixelWidth < 1 || bitmap.PixelHeight < 1 ||
                image.RenderSize.Width <= 0 || image.RenderSize.Height <= 0)
            {
                return false;
            }

            try
            {
                Point origin = TransformToVisual(image).Transform(new Point(0, 0));
                origin.Y += SampleOffsetY;
                Rect requested = new Rect(origin.X, origin.Y, ActualWidth, ActualHeight);
                Size imageSize = image.RenderSize;
                // The picture is modelled as fitted uniformly and centred. For a 400×300 image
                // showing an 800×400 pixel bitmap, scale = min(0.5, 0.75) = 0.5, so the drawn area
                // is 400×200 with a top offset of 50.
                double scale = Math.Min(
                    imageSize.Width / bitmap.PixelWidth,
                    imageSize.Height / bitmap.PixelHeight);
                if (scale <= 0)
                {
                    return false;
                }

                double drawnWidth = bitmap.PixelWidth * scale;
                double drawnHeight = bitmap.PixelHeight * scale;
                double drawnLeft = (imageSize.Width - drawnWidth) / 2.0;
                double drawnTop = (imageSize.Height - drawnHeight) / 2.0;
                Rect drawn = new Rect(drawnLeft, drawnTop, drawnWidth, drawnHeight);
                Rect visible = Rect.Intersect(requested, drawn);

                // A black background shows through wherever the sample does not cover the
                // backdrop.
                Background = Brushes.Black;
                if (visible.IsEmpty || visible.Width < 0.5 || visible.Height < 0.5)
                {
                    _blurHost.Fill = Brushes.Black;
                    return true;
                }

                // The sample is grown by the blur radius on each side, but clamped to the drawn
                // picture, so the blur has neighbouring pixels at the visible edges. With radius
                // 20 and a visible left of 40, the sample starts at 20.
                double sampleRadius = Math.Max(0, BlurRadius);
                double left = Math.Max(drawn.Left, visible.Left - sampleRadius);
                double top = Math.Max(drawn.Top, visible.Top - sampleRadius);
                double right = Math.Min(drawn.Right, visible.Right + sampleRadius);
                double bottom = Math.Min(drawn.Bottom, visible.Bottom + sampleRadius);
                Rect sample = new Rect(
                    left,
                    top,
                    Math.Max(0.5, right - left),
                    Math.Max(0.5, bottom - top));
                // An absolute viewbox on a bitmap is measured at 96 per inch, so pixel offsets are
                // converted with 96/DPI; a DPI of 1 or less is treated as 96.
                double dpiScaleX = bitmap.DpiX > 1.0 ? 96.0 / bitmap.DpiX : 1.0;
                double dpiScaleY = bitmap.DpiY > 1.0 ? 96.0 / bitmap.DpiY : 1.0;

                _imageBrush.ImageSource = bitmap;
                // Converts the sample from image layout coordinates into the bitmap: subtract the
                // drawn offset, then divide by the fit scale.
                _imageBrush.Viewbox = new Rect(
                    (sample.X - drawnLeft) / scale * dpiScaleX,
                    (sample.Y - drawnTop) / scale * dpiScaleY,
                    sample.Width / scale * dpiScaleX,
                    sample.Height / scale * dpiScaleY);
                // Places the sample relative to this control. If the requested left is 40 and the
                // sample left is 20, the viewport starts at -20, and ClipToBounds trims the
                // overhang.
                _imageBrush.Viewport = new Rect(
                    sample.X - requested.X,
                    sample.Y - requested.Y,
                    sample.Width,
                    sample.Height);
                _blurHost.Fill = _imageBrush;
                _blurHost.Visibility = Visibility.Visible;
                return true;
            }
            catch (InvalidOperationException)
            {
                // The transform fails when this control and the image do not share a visual tree;
                // the caller then uses the visual brush.
                return false;
            }
        }
    }
}
