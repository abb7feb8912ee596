/*
 * Turns a Base64 terminal payload into raw output bytes, Zstandard-decompressing it when flagged.
 * It returns false instead of throwing on bad Base64, oversized data or a decoder error, and never
 * produces more than 4 MiB.
 */
using System;
using System.IO;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace DalraVio.Client.Wpf.Services
{
    internal static class TerminalOutputDecoder
    {
        internal const int MaximumOutputBytes = 4 * 1024 * 1024;
        internal const int MaximumWireBytes = 4224 * 1024;
        internal const int MaximumBase64Chars = 5632 * 1024;

        internal static bool TryDecode(string encoded, bool compressed, out byte[] output)
        {
            output = null;
            if (encoded == null || encoded.Length > MaximumBase64Chars) return false;
            byte[] wire;
            try { wire = Convert.FromBase64String(encoded); }
            catch (FormatException) { return false; }
            if (wire.Length > MaximumWireBytes) return false;
            if (!compressed)
            {
                if (wire.Length > MaximumOutputBytes) return false;
                output = wire; // ownership transfer; no copy
                return true;
            }
            // An empty compressed payload is refused, while an empty uncompressed one comes back
            // as an empty array.
            if (wire.Length == 0) return false;
            try
            {
                using (var input = new MemoryStream(wire, false))
                using (var decompressor = new Decompressor())
                {
                    // Caps the decoder window at 2^22 bytes, the same 4 MiB as the output limit.
                    decompressor.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, 22);
                    using (var stream = new DecompressionStream(input, decompressor, 8192, true, true, true))
                    using (var result = new MemoryStream())
                    {
                        var scratch = new byte[8192];
                        while (true)
                        {
                            // Asks for at most one byte beyond the cap, so overflow is detected
                            // without reading further. With 4 MiB already held, limit is 1, and
                            // any byte read fails the next check.
                            int limit = Math.Min(scratch.Length, MaximumOutputBytes - (int)result.Length + 1);
                            int count = stream.Read(scratch, 0, limit);
                            if (count == 0) break;
                            if (result.Length + count > MaximumOutputBytes) return false;
                            result.Write(scratch, 0, count);
                        }
                        output = result.ToArray();
                        return true;
                    }
                }
            }
            catch (ZstdException) { return false; }
            catch (IOException) { return false; }
        }
    }
}
