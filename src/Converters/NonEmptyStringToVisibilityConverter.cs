/*
 * Binding converter that does the reverse of the empty-string converter: Visible for a string with
 * non-whitespace text, and Collapsed for null, empty, whitespace or non-string values.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalraVio.Client.Wpf.Converters
{
    public sealed class NonEmptyStringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast returns null for non-strings, so a bound number or object collapses the
            // element.
            return string.IsNullOrWhiteSpace(value as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
