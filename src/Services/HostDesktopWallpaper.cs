/*
 * Finds the current image wallpaper, scales it down to fit 320×180, and JPEG-encodes it under a 48
 * KiB cap for a small preview. The path is the first usable candidate from the theme's transcoded
 * copy, the system parameter and the registry value. Results are cached under a key built from
 * path, last write time and length, so a changed file is encoded again. A background warm-up call
 * fills the same cache that later foreground calls read.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DalraVio.Client.Wpf.Services
{
    // Resolves the user's image wallpaper for the Windows preview. The transcoded theme file is preferred;
    // SPI_GETDESKWALLPAPER and then the registry value are the fallbacks.
    internal static class HostDesktopWallpaper
    {
        /// <summary>
        /// Both ValidJpeg and EncodeJpeg reject encodings larger than this.
        /// </summary>
        public const int MaximumJpegBytes = 48 * 1024;
        public const int MaximumWidth = 320;
        public const int MaximumHeight = 180;
        private const uint SpiGetDeskWallpaper = 0x0073;
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Key and bytes are always replaced together under CacheGate, so a reader never pairs one
        /// file's key with another file's bytes.
        /// </summary>
        private static string _cachedKey;
        private static byte[] _cachedJpeg;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int SystemParametersInfo(
            uint action,
            uint param,
            StringBuilder wallpaper,
            uint winIni);

        // Returns the cached encoding while the wallpaper file is unchanged; null when none can be encoded.
        internal static byte[] TryEncodeJpeg()
        {
            try
            {
                var path = ResolveWallpaperPath();
                var key = CacheKey(path);
                lock (CacheGate)
                {
                    // A null key (no file, or its details unreadable) never counts as a hit, so
                    // such calls always try to encode again.
                    if (key != null && string.Equals(key, _cachedKey, StringComparison.Ordinal))
                    {
                        return _cachedJpeg;
                    }
                }
                // Encoding runs outside the lock, so two callers can encode at the same time; the
                // last one to finish sets the cache.
                var encoded = TryEncodeJpegFromPath(path);
                lock (CacheGate)
                {
                    _cachedKey = key;
                    _cachedJpeg = encoded;
                }
                return encoded;
            }
            catch
            {
                // Any failure returns null without touching the cache.
                return null;
            }
        }

        // Encodes the wallpaper on a pool thread so later callers find it cached.
        internal static void WarmInBackground()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var started = Stopwatch.StartNew();
                // TryEncodeJpeg catches its own exceptions, so this work item does not throw from
                // it.
                var encoded = TryEncodeJpeg();
                WpfClientLog.Info(
                    "WPF host wallpaper preview warmed. ms=" + started.ElapsedMilliseconds +
                    ", bytes=" + (encoded == null ? 0 : encoded.Length));
            });
        }

        private static string CacheKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            try
            {
                var file = new FileInfo(path);
                // The key changes when the file is replaced, rewritten or resized, which
                // invalidates the cached encoding.
                return file.Exists ? path + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length : null;
            }
            catch
            {
                return null;
            }
        }

        internal static byte[] TryEncodeJpegFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // The share flags let other processes keep writing or deleting the file while it
                // is read.
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var source = Image.FromStream(stream, false, false))
                {
                    if (source.Width < 1 || source.Height < 1)
                    {
                        return null;
                    }
                    // The single scale fits the image inside 320×180 with its aspect ratio kept.
                    // For example, 1920×1080 scales by 1/6 to 320×180, and 1000×3000 scales by
                    // 0.06 to 60×180.
                    var scale = Math.Min(
                        (double)MaximumWidth / source.Width,
                        (double)MaximumHeight / source.Height);
                    // Images already smaller than the box are not enlarged.
                    if (scale > 1.0)
                    {
                        scale = 1.0;
                    }
                    var width = Math.Max(1, (int)Math.Round(source.Width * scale));
                    var height = Math.Max(1, (int)Math.Round(source.Height * scale));
                    // Lower the quality step by step until the encoding fits the size cap.
                    for (long quality = 62; quality >= 30; quality -= 16)
                    {
                        // This makes at most three attempts, at quality 62, 46 and 30; if none
                        // fits, the method returns null.
                        var encoded = EncodeJpeg(source, width, height, quality);
                        if (encoded != null && ValidJpeg(encoded))
                        {
                            return encoded;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        internal static bool ValidJpeg(byte[] data)
        {
            // Besides the size cap, the data must start with the JPEG start-of-image marker FF D8
            // and end with the end-of-image marker FF D9.
            return data != null &&
                data.Length >= 4 &&
                data.Length <= MaximumJpegBytes &&
                data[0] == 0xFF &&
                data[1] == 0xD8 &&
                data[data.Length - 2] == 0xFF &&
                data[data.Length - 1] == 0xD9;
        }

        internal static string ResolveWallpaperPath()
        {
            var transcoded = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft",
                "Windows",
                "Themes",
                "TranscodedWallpaper");
            if (UsableFile(transcoded))
            {
                return transcoded;
            }

            // The path the system reports for the current wallpaper.
            var wallpaper = new StringBuilder(1024);
            // The buffer capacity is passed as the size of the buffer in characters.
            if (SystemParametersInfo(SpiGetDeskWallpaper, (uint)wallpaper.Capacity, wallpaper, 0) != 0)
            {
                var path = wallpaper.ToString().Trim().Trim('"');
                if (UsableFile(path))
                {
                    return path;
                }
            }

            try
            {
                using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                {
                    var path = (desktop == null
                        ? null
                        : desktop.GetValue("Wallpaper") as string) ?? string.Empty;
                    // Surrounding whitespace and double quotes are removed before the path is
                    // checked.
                    path = path.Trim().Trim('"');
                    if (UsableFile(path))
                    {
                        return path;
                    }
                }
            }
            catch
            {
                // An unreadable registry value leaves no wallpaper.
            }
            return null;
        }

        /// <summary>
        /// Files under 32 bytes are treated as unusable, as are missing paths and any path that
        /// throws while being checked.
        /// </summary>
        private static bool UsableFile(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) &&
                    File.Exists(path) &&
                    new FileInfo(path).Length >= 32;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] EncodeJpeg(Image source, int width, int height, long quality)
        {
            // The JPEG encoder is found by MIME type among the installed GDI+ encoders; without
            // one, nothing is encoded.
            ImageCodecInfo codec = null;
            foreach (var candidate in ImageCodecInfo.GetImageEncoders())
            {
                if (candidate != null &&
                    string.Equals(
                        candidate.MimeType,
                        "image/jpeg",
                        StringComparison.OrdinalIgnoreCase))
                {
                    codec = candidate;
                    break;
                }
            }
            if (codec == null)
            {
                return null;
            }

            // A 24-bit target has no alpha channel, so any transparency in the source is flattened
            // when the image is drawn.
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, 0, 0, width, height);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(stream, codec, parameters);
                var bytes = stream.ToArray();
                // An encoding over the cap returns null, which makes the caller retry at a lower
                // quality.
                return bytes.Length > 0 && bytes.Length <= MaximumJpegBytes ? bytes : null;
            }
        }
    }
}
