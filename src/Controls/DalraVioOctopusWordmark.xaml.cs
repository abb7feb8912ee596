/*
 * Sizes the element named MarkHost to the cap height of the control's current font, so the mark
 * matches the text next to it. The size is applied on Loaded and again whenever the font family,
 * size, weight, style or stretch changes. Each pass builds the outline of the glyph "H" with the
 * current typeface and DPI, and takes its height as the cap height.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalraVio.Client.Wpf.Controls
{
    public partial class DalraVioOctopusWordmark : UserControl
    {
        public DalraVioOctopusWordmark()
        {
            InitializeComponent();
            Loaded += DalraVioOctopusWordmark_Loaded;
        }

        private void DalraVioOctopusWordmark_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyGlyphSize();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, FontSizeProperty)
                || ReferenceEquals(e.Property, FontWeightProperty)
                || ReferenceEquals(e.Property, FontFamilyProperty)
                || ReferenceEquals(e.Property, FontStyleProperty)
                || ReferenceEquals(e.Property, FontStretchProperty))
            {
                ApplyGlyphSize();
            }
        }

        private void ApplyGlyphSize()
        {
            // Font properties can change before the named element is connected, and then nothing
            // is done here. The Loaded handler applies the size later.
            if (MarkHost == null)
            {
                return;
            }

            Typeface typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            FormattedText text = new FormattedText(
                "H",
                CultureInfo.CurrentUICulture,
                FlowDirection,
                typeface,
                FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The height comes from the bounds of the glyph outline, not from font metrics, so it
            // is the ink height of a capital letter.
            double cap = text.BuildGeometry(new Point(0, 0)).Bounds.Height;
            MarkHost.Height = cap;
            // The width is 0.72 of the cap height, for example 10 → 7.2.
            MarkHost.Width = cap * 0.72;
            // The side spacing scales with the font size but has a floor of 5. FontSize 12 gives
            // round(3.84) = 4, raised to 5; FontSize 24 gives round(7.68) = 8.
            double spacing = Math.Max(5, Math.Round(FontSize * 0.32));
            MarkHost.Margin = new Thickness(spacing, 0, spacing, 0);
        }
    }
}
