/*
 * Answers a peer's screenshot request by validating its sid, picking the requested display,
 * copying its pixels, encoding them as PNG and returning the bytes. Failures along the way return
 * a response with the sid and a message in place of data.
 */
using System;
using DalraVio.Session;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    internal static class HostScreenshot
    {
        /// <summary>
        /// Upper limit for the encoded image, 64 MiB.
        /// </summary>
        private const int MaximumPngBytes = 64 * 1024 * 1024;

        internal static Hbb.ScreenshotResponse Build(Hbb.ScreenshotRequest request)
        {
            // A null request yields an empty sid, which fails ValidSid, so request is non-null
            // past this check.
            var sid = request?.Sid ?? string.Empty;
            if (!ValidSid(sid))
                return Error(sid, "Некорректный запрос снимка.");

            HostDisplay[] displays;
            try
            {
                displays = HostDisplay.Enumerate();
            }
            catch (Exception)
            {
                return Error(sid, "Не удалось получить список мониторов.");
            }

            // Display is a zero-based index into the enumerated displays.
            var index = request.Display;
            if (index < 0 || displays == null || index >= displays.Length)
                return Error(sid, "Монитор снимка недоступен.");

            if (!HostDesktopStill.TryCopy(displays[index], out var pixels, out var width, out var height) || pixels == null)
                return Error(sid, "Не удалось снять экран.");

            byte[] png;
            try
            {
                png = ScreenshotPng.EncodeBgra(pixels, width, height);
            }
            catch (Exception)
            {
                return Error(sid, "Не удалось закодировать снимок.");
            }

            // The encoded PNG must be non-empty, at most 64 MiB and pass ScreenshotPng.Valid.
            if (png == null || png.Length == 0 || png.Length > MaximumPngBytes || !ScreenshotPng.Valid(png))
                return Error(sid, "Снимок слишком большой или повреждён.");

            return new Hbb.ScreenshotResponse { Sid = sid, Data = ByteString.CopyFrom(png) };
        }

        /// <summary>
        /// A null sid becomes empty, and an empty message is replaced by a generic one.
        /// </summary>
        internal static Hbb.ScreenshotResponse Error(string sid, string message)
        {
            return new Hbb.ScreenshotResponse
            {
                Sid = sid ?? string.Empty,
                Msg = string.IsNullOrEmpty(message) ? "Ошибка создания скриншота." : message
            };
        }

        /// <summary>
        /// Accepts exactly 32 lowercase hexadecimal characters; a single uppercase letter such as
        /// 'A' fails.
        /// </summary>
        internal static bool ValidSid(string sid)
        {
            if (sid == null || sid.Length != 32)
                return false;
            for (var i = 0; i < sid.Length; i++)
            {
                var c = sid[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }
    }
}
