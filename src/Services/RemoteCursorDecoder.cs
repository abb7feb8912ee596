/*
 * Validates a base64 cursor image of width×height 4-byte pixels and unpacks it with Zstandard, or
 * accepts it as raw pixels when it is exactly the right size. It then exchanges byte 0 and byte 2
 * of every pixel and adjusts alpha. Any rejected input returns false and leaves the output buffer
 * null.
 */
using System;
using ZstdSharp;

namespace DalraVio.Client.Wpf.Services;

    internal static class RemoteCursorDecoder
    {
        internal const int MaximumDimension = 2048;
        internal const int MaximumCompressedBytes = 16908288;
        /// <summary>
        /// Base64 length of the largest accepted payload, at 4 characters per 3 bytes rounded up.
        /// It is checked before decoding, so oversized text is never converted.
        /// </summary>
        internal const int MaximumBase64Chars = ((MaximumCompressedBytes + 2) / 3) * 4;

        internal static bool TryDecode(int width, int height, string encoded, out byte[] bgra)
        {
            bgra = null;
            if (width <= 0 || height <= 0 || width > MaximumDimension ||
                height > MaximumDimension || string.IsNullOrEmpty(encoded) ||
                encoded.Length > MaximumBase64Chars) return false;
            byte[] source;
            try
            {
                source = Convert.FromBase64String(encoded);
            }
            catch (FormatException) { return false; }
            if (source.Length == 0 || source.Length > MaximumCompressedBytes) return false;
            // The bounds above keep this at most 2048×2048×4 = 16,777,216 bytes. Example: a 32×32
            // cursor needs 4096 bytes.
            int expected = checked(width * height * 4);
            byte[] pixels = new byte[expected];
            bool decompressed = false;
            try
            {
                // Decompression counts only if it fills exactly the expected size; a smaller
                // output, or a ZstdException, falls back to the raw check below.
                using (var decompressor = new Decompressor())
                    decompressed = decompressor.Unwrap(source, 0, source.Length,
                        pixels, 0, expected) == expected;
            }
            catch (ZstdSharp.ZstdException) { decompressed = false; }
            if (!decompressed)
            {
                // Raw fallback: the decoded bytes must be exactly width×height×4 long, or the
                // input is rejected.
                if (source.Length != expected) return false;
                Buffer.BlockCopy(source, 0, pixels, 0, expected);
            }
            bool visuallyEmpty = true;
            bool hasColor = false;
            bool hasAlpha = false;
            // One pass gathers the three flags and swaps bytes 0 and 2 of each pixel, exchanging
            // the red and blue positions to give the BGRA order named by the output.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                visuallyEmpty &= (pixels[i] | pixels[i + 1] |
                    pixels[i + 2] | pixels[i + 3]) == 0;
                hasColor |= (pixels[i] | pixels[i + 1] | pixels[i + 2]) != 0;
                hasAlpha |= pixels[i + 3] != 0;
                byte blue = pixels[i];
                pixels[i] = pixels[i + 2];
                pixels[i + 2] = blue;
            }
            if (visuallyEmpty)
            {
                // An all-zero image gets alpha 1 in its first pixel, so the buffer is no longer
                // all zero while the cursor stays practically invisible.
                pixels[3] = 1;
            }
            else if (!hasAlpha && hasColor)
            {
                // When there is colour but no alpha at all, black pixels become fully transparent
                // and all others fully opaque. Images that carry any alpha are left as sent.
                for (int i = 0; i < pixels.Length; i += 4)
                    pixels[i + 3] = (byte)((pixels[i] | pixels[i + 1] | pixels[i + 2]) == 0 ? 0 : 255);
            }
            bgra = pixels;
            return true;
        }
    }
