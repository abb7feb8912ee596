/*
 * Lays children out in one row, where every child after the first gets its full desired width and
 * the first child gets only the width that is left over, so it is the one that shrinks. Measure
 * sizes the trailing children first with unbounded width, then offers the leading child the
 * remainder. Arrange repeats that split from the stored DesiredSize values, puts the leading child
 * at x = 0 and places the trailing children after it from left to right. The panel's height is the
 * tallest child's desired height.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalraVio.Client.Wpf.Controls
{
    public sealed class CaptionLeadingPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            var children = InternalChildren;
            double trailingWidth = 0;
            double height = 0;
            // Trailing children start at index 1 and are measured before the leading child,
            // because the leading child's budget depends on their total width.
            for (int i = 1; i < children.Count; i++)
            {
                var child = children[i];
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                trailingWidth += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }

            double leadingWidth = 0;
            if (children.Count > 0)
            {
                // With an unbounded width the leading child is not limited. Otherwise it gets what
                // is left, for example 300 - 120 = 180, and never less than 0 when the trailing
                // children alone overflow.
                double availableLeadingWidth = double.IsInfinity(availableSize.Width)
                    ? double.PositiveInfinity
                    : Math.Max(0, availableSize.Width - trailingWidth);
                children[0].Measure(new Size(availableLeadingWidth, availableSize.Height));
                // The desired width is clamped because a child can report more than it was
                // offered.
                leadingWidth = Math.Min(children[0].DesiredSize.Width, availableLeadingWidth);
                height = Math.Max(height, children[0].DesiredSize.Height);
            }

            return new Size(leadingWidth + trailingWidth, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var children = InternalChildren;
            double trailingWidth = 0;
            for (int i = 1; i < children.Count; i++)
            {
                trailingWidth += children[i].DesiredSize.Width;
            }

            double x = 0;
            if (children.Count > 0)
            {
                // This is the same split as in measure, but taken from the final width. With
                // finalSize 250 and trailing 100, a leading child that wants 200 is arranged at
                // 150.
                double leadingWidth = Math.Min(children[0].DesiredSize.Width, Math.Max(0, finalSize.Width - trailingWidth));
                children[0].Arrange(new Rect(0, 0, leadingWidth, finalSize.Height));
                x = leadingWidth;
            }

            for (int i = 1; i < children.Count; i++)
            {
                double childWidth = children[i].DesiredSize.Width;
                children[i].Arrange(new Rect(x, 0, childWidth, finalSize.Height));
                x += childWidth;
            }

            return finalSize;
        }
    }
}
