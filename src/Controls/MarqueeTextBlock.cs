/*
 * Shows one line of text, trimmed with an ellipsis at rest, that scrolls back and forth while the
 * pointer is over it when the full string does not fit. A private TextBlock inside a clipping Grid
 * draws the text, and dependency property callbacks copy text and font values onto it. MouseEnter
 * measures the untrimmed width and starts a storyboard on a TranslateTransform only when it
 * overflows. MouseLeave, Unloaded and text changes all go through StopMarquee, which restores the
 * trimmed layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalraVio.Client.Wpf.Controls
{
    /// <summary>
    /// 空间不足(TextTrimming 出省略号)时,悬停自动水平滚动显示全文,移开恢复省略。
    /// 不依赖 TextBlock.IsTextTrimmed(那玩意要先 trim 过才更新,时序上永远判为未截断);
    /// 改成每次 MouseEnter 先把 trim 关掉、按 Measure 测宽度,只在确实溢出时才动画。
    /// </summary>
    public sealed class MarqueeTextBlock : Grid
    {
        /// <summary>
        /// Inner label that draws the text; it switches between a trimmed, right-aligned mode and a
        /// full-width, left-aligned mode.
        /// </summary>
        private readonly TextBlock _label;
        private readonly TranslateTransform _shift;
        /// <summary>
        /// The running animation, or null when none runs; StopMarquee uses null to skip stopping.
        /// </summary>
        private Storyboard _board;

        public MarqueeTextBlock()
        {
            // Clipping hides the part of the full-width label that lies outside the control while
            // it scrolls.
            ClipToBounds = true;
            _shift = new TranslateTransform();
            _label = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = _shift
            };
            Children.Add(_label);
            MouseEnter += OnMouseEnter;
            MouseLeave += OnMouseLeave;
            // Stops the endless storyboard when the control leaves the tree.
            Unloaded += (_, __) => StopMarquee();
            // Change callbacks do not fire for default values, so the registered defaults are
            // copied here once so the label starts with them.
            _label.FontSize = FontSize;
            _label.FontWeight = FontWeight;
            _label.FontFamily = FontFamily;
            _label.Foreground = Foreground;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public FontWeight FontWeight
        {
            get { return (FontWeight)GetValue(FontWeightProperty); }
            set { SetValue(FontWeightProperty, value); }
        }

        public FontFamily FontFamily
        {
            get { return (FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (MarqueeTextBlock)d;
            // A null Text shows as empty. The marquee is stopped because its scroll distance was
            // measured for the old text.
            owner._label.Text = e.NewValue as string ?? string.Empty;
            owner.StopMarquee();
        }

        static void OnFontChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (MarqueeTextBlock)d;
            // One callback serves all four properties, so any font or brush change copies the full
            // set.
            owner._label.FontSize = owner.FontSize;
            owner._label.FontWeight = owner.FontWeight;
            owner._label.FontFamily = owner.FontFamily;
            owner._label.Foreground = owner.Foreground;
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            StopMarquee();
            // A control that has not been laid out, or is at most one unit wide, gets no marquee.
            if (ActualWidth <= 1.0) return;

            // Trimming is switched off before measuring so DesiredSize reports the full text
            // width, since infinite available width does not limit the label.
            _label.TextTrimming = TextTrimming.None;
            _label.TextAlignment = TextAlignment.Left;
            _label.Measure(new Size(double.PositiveInfinity, ActualHeight));
            // Example: text 300 wide in a control 200 wide gives an overflow of 100.
            double overflow = _label.DesiredSize.Width - ActualWidth;

            // An overflow of up to two units counts as fitting, and the label returns to its
            // trimmed, right-aligned state.
            if (overflow <= 2.0)
            {
                _label.TextTrimming = TextTrimming.CharacterEllipsis;
                _label.TextAlignment = TextAlignment.Right;
                return;
            }

            // A negative right margin lets the label be arranged at its full width, so only the
            // control's own clip hides the text outside it.
            _label.Margin = new Thickness(0, 0, -overflow, 0);

            // Speed is about 36 units per second, with a minimum of 1.6 seconds per leg. An
            // overflow of 100 gives about 2.78 s, and an overflow of 40 gives 1.6 s.
            double seconds = Math.Max(1.6, overflow / 36.0);
            // Slides the label left by the overflow and back, forever, so the tail and then the
            // head of the text come into view.
            var anim = new DoubleAnimation
            {
                From = 0,
                To = -overflow,
                Duration = TimeSpan.FromSeconds(seconds),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            _board = new Storyboard();
            // The animation targets the transform object directly, so Begin needs no containing
            // element.
            Storyboard.SetTarget(anim, _shift);
            Storyboard.SetTargetProperty(anim, new PropertyPath(TranslateTransform.XProperty));
            _board.Children.Add(anim);
            _board.Begin();
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            StopMarquee();
        }

        /// <summary>
        /// Returns the label to its resting state. When no storyboard exists, it only resets the
        /// offset, margin, trimming and alignment.
        /// </summary>
        private void StopMarquee()
        {
            if (_board != null)
            {
                _board.Stop();
                _board.Children.Clear();
                _board = null;
            }
            // Sets the offset back to zero after Stop removes the animated value.
            _shift.X = 0;
            // Clears the negative margin set in OnMouseEnter so the label is arranged within the
            // control again.
            _label.Margin = new Thickness(0);
            _label.TextTrimming = TextTrimming.CharacterEllipsis;
            _label.TextAlignment = TextAlignment.Right;
        }

        /// <summary>
        /// Defaults to an empty string. OnTextChanged pushes each change to the label and cancels
        /// scrolling.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string),
                typeof(MarqueeTextBlock), new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// The font and brush properties share OnFontChanged. Their defaults are what the
        /// constructor copies onto the label.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(double),
                typeof(MarqueeTextBlock), new PropertyMetadata(14.0, OnFontChanged));

        public static readonly DependencyProperty FontWeightProperty =
            DependencyProperty.Register("FontWeight", typeof(FontWeight),
                typeof(MarqueeTextBlock), new PropertyMetadata(FontWeights.SemiBold, OnFontChanged));

        public static readonly DependencyProperty FontFamilyProperty =
            DependencyProperty.Register("FontFamily", typeof(FontFamily),
                typeof(MarqueeTextBlock),
                new PropertyMetadata(new FontFamily("Segoe UI"), OnFontChanged));

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush),
                typeof(MarqueeTextBlock),
                new PropertyMetadata(Brushes.Black, OnFontChanged));
    }
}
