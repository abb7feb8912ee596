/*
 * Encodes raw 32-bit pixel buffers as PNG through System.Drawing, and checks incoming PNG bytes
 * structurally without decoding any pixels. Valid walks the file chunk by chunk and verifies each
 * checksum against a table built once when the type loads. Both directions apply the same size
 * limits: at most 16384 on each side and 64 Mi pixels in total.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DalraVio.Client.Wpf.Services
{
    internal static class ScreenshotPng
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        internal static byte[] EncodeBgra(byte[] bgra, int width, int height)
        {
            if (bgra == null) throw new ArgumentNullException("bgra");
            if (width < 1 || height < 1 || width > 16384 || height > 16384 || (long)width * height > 64L * 1024 * 1024) throw new ArgumentOutOfRangeException("width");
            int row = checked(width * 4);
            // Only the first row*height bytes are used, and any trailing data is ignored. For
            // example, width 3 and height 2 need at least 24 bytes.
            if (bgra.Length < checked(row * height)) throw new ArgumentException("BGRA buffer is too small.", "bgra");
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Format32bppArgb stores each pixel in memory as B, G, R, A, so the input is
                    // copied unchanged. When the bitmap stride pads its rows, each row is copied
                    // to its own start instead.
                    if (data.Stride == row) System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data.Scan0, row * height);
                    else for (int y = 0; y < height; y++) System.Runtime.InteropServices.Marshal.Copy(bgra, y * row, IntPtr.Add(data.Scan0, y * data.Stride), row);
                }
                finally { bitmap.UnlockBits(data); }
                using (var output = new MemoryStream()) { bitmap.Save(output, ImageFormat.Png); return output.ToArray(); }
            }
        }

        internal static bool Valid(byte[] data)
        {
            if (data == null || data.Length < 57 || data.Length > 64 * 1024 * 1024) return false;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            int offset = 8; bool ihdr = false, idat = false;
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the body and a 4-byte
            // checksum over type and body. At least 12 framing bytes must therefore remain before
            // a chunk can be read.
            while (offset <= data.Length - 12)
            {
                uint len = Read32(data, offset);
                if (len > (uint)(data.Length - offset - 12)) return false;
                int crcOffset = offset + 8 + (int)len; uint value = uint.MaxValue;
                // The running checksum covers the type and body bytes and starts from all ones.
                // The stored value must equal its complement.
                for (int i = offset + 4; i < crcOffset; i++) value = CrcTable[(int)((value ^ data[i]) & 0xff)] ^ (value >> 8);
                if (~value != Read32(data, crcOffset)) return false;
                uint type = Read32(data, offset + 4);
                if (!ihdr)
                {
                    // The first chunk must be the header type with a 13-byte body. A header
                    // appearing anywhere later fails the file.
                    if (type != 0x49484452 || len != 13) return false;
                    uint width = Read32(data, offset + 8), height = Read32(data, offset + 12);
                    if (width == 0 || height == 0 || width > 16384 || height > 16384 || (ulong)width * height > 64UL * 1024UL * 1024UL) return false;
                    int bitDepth = data[offset + 16], colour = data[offset + 17];
                    bool validDepth = colour == 0 ? (bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8 || bitDepth == 16) : colour == 3 ? (bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8) : (colour == 2 || colour == 4 || colour == 6) && (bitDepth == 8 || bitDepth == 16);
                    // Allowed pairs are colour 0 with depth 1, 2, 4, 8 or 16; colour 3 with depth
                    // up to 8; and colours 2, 4 and 6 with depth 8 or 16. The next two header
                    // bytes must be 0, and the last header byte must be 0 or 1.
                    if (!validDepth || data[offset + 18] != 0 || data[offset + 19] != 0 || data[offset + 20] > 1) return false;
                    ihdr = true;
                }
                else if (type == 0x49484452) return false;
                if (type == 0x49444154 && len != 0) idat = true;
                // The end chunk decides the result. It must be empty, follow at least one
                // non-empty data chunk and finish exactly at the last byte. Running out of buffer
                // without reaching it fails.
                if (type == 0x49454E44) return len == 0 && idat && crcOffset + 4 == data.Length;
                offset = crcOffset + 4;
            }
            return false;
        }

        private static uint Read32(byte[] bytes, int offset) { return ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3]; }
        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < table.Length; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320U ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
