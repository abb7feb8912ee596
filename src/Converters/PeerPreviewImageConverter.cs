/*
 * Multi-binding converter that loads an image file from the path in the first value and can return
 * a Gray8 copy of it. Grayscale is used only when the second value is true and the third value is
 * not true. A blank path, a missing file or any load failure gives null instead of an image.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalraVio.Client.Wpf.Converters
{
    public sealed class PeerPreviewImageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            string path = values[0] as string;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            // Missing or non-bool extra values count as false. For example, (path, true, false)
            // gives grayscale, and (path, true, true) keeps full colour.
            bool useGrayscale = values.Length > 1 && values[1] is bool && (bool)values[1];
            bool noScreens = values.Length > 2 && values[2] is bool && (bool)values[2];
            try
            {
                BitmapImage full = new BitmapImage();
                full.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freezing makes the bitmap read-only so it can be shared across
                // threads.
                full.CacheOption = BitmapCacheOption.OnLoad;
                full.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // The URI kind is absolute, so a relative path throws, and the catch below returns
                // null.
                full.UriSource = new Uri(path, UriKind.Absolute);
                full.EndInit();
                full.Freeze();

                if (!useGrayscale || noScreens)
                {
                    return full;
                }

                FormatConvertedBitmap mono = new FormatConvertedBitmap();
                mono.BeginInit();
                mono.Source = full;
                mono.DestinationFormat = PixelFormats.Gray8;
                mono.EndInit();
                mono.Freeze();
                return mono;
            }
            catch
            {
                // Any failure while decoding or converting returns null, so the binding shows no
                // image rather than an error.
                return null;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
