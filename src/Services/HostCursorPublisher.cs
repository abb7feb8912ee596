/*
 * Turns pointer observations into session messages: each call sends a position message when the
 * coordinates differ from the last sent pair, then asks Windows for the current cursor handle and,
 * when that handle is new, captures its shape. Capture reads the cursor's bitmaps into a top-down
 * BGRA buffer through one of three paths (monochrome AND/XOR mask, colour bitmap plus mask, or a
 * DrawIconEx render), may add a one-pixel outline, swaps to RGBA and zstd-compresses the result.
 * The only state is the last position and last handle, and Observe is the only entry point.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using DalraVio.Session;
using Google.Protobuf;
using Hbb;
using ZstdSharp;

namespace DalraVio.Client.Wpf.Services
{
    // Publishes the local pointer to the session. The position is sent whenever it changes; the shape is
    // sent only when the cursor handle changes.
    internal sealed class HostCursorPublisher
    {
        /// <summary>
        /// DrawIconEx flag that draws both the image and the mask, so the cursor lands on a cleared
        /// DIB with its own transparency.
        /// </summary>
        private const int DiNormal = 0x0003;
        /// <summary>
        /// Both values select plain uncompressed pixel data: no palette indices in GetDIBits and
        /// CreateDIBSection, and no compression in the header.
        /// </summary>
        private const int DibRgbColors = 0;
        private const int BiRgb = 0;

        private readonly HostSession host;
        private readonly Func<bool> enabled;
        private IntPtr lastCursor;
        /// <summary>
        /// Starting both at int.MinValue makes the first observation always differ, so its position
        /// is always sent.
        /// </summary>
        private int lastX = int.MinValue;
        private int lastY = int.MinValue;

        internal HostCursorPublisher(HostSession host, Func<bool> enabled)
        {
            // enabled is called again on every observation, so the publisher can be switched on
            // and off without replacing it.
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        }

        internal void Observe(HostCaptureObservation observation)
        {
            // While disabled, nothing is sent and the remembered position and handle are left
            // alone. After re-enabling, a position is sent only if it differs from the last one
            // sent, and an unchanged cursor handle is not sent again.
            if (observation == null || !enabled())
            {
                return;
            }
            try
            {
                if (observation.PointerX != lastX || observation.PointerY != lastY)
                {
                    lastX = observation.PointerX;
                    lastY = observation.PointerY;
                    // The returned task is not awaited, so the catch clauses below see only
                    // exceptions thrown before SendAsync returns.
                    host.SendAsync(new Message
                    {
                        CursorPosition = new CursorPosition { X = observation.PointerX, Y = observation.PointerY },
                    }, HostPermission.None, CancellationToken.None);
                }

                // GetCursorInfo requires the size field to hold the structure's size before the
                // call.
                var info = new CursorInfo { Size = Marshal.SizeOf(typeof(CursorInfo)) };
                // A zero handle means no cursor is shown, so no shape is sent; the position above
                // has already gone out.
                if (!GetCursorInfo(ref info) || info.Cursor == IntPtr.Zero)
                {
                    return;
                }
                if (info.Cursor == lastCursor)
                {
                    return;
                }
                // The handle is recorded before capture, so a handle whose capture fails is not
                // tried again until a different handle has been seen.
                lastCursor = info.Cursor;
                if (!TryCapture(info.Cursor, out var data))
                {
                    return;
                }
                host.SendAsync(new Message { CursorData = data }, HostPermission.None, CancellationToken.None);
            }
            catch (ObjectDisposedException)
            {
                // The session is closing.
            }
            catch (InvalidOperationException)
            {
                // The session is no longer running.
            }
            catch (UnauthorizedAccessException)
            {
                // The host permission was revoked between the decision and the send.
            }
        }

        // Reads the cursor shape as top-down 32-bit pixels (falling back to drawing it with DrawIconEx),
        // optionally adds a one-pixel outline, and returns it zstd-compressed with its clamped hotspot.
        private static bool TryCapture(IntPtr cursor, out CursorData data)
        {
            data = null;
            // GetIconInfo hands the caller new mask and colour bitmaps; the finally block below
            // deletes them on every return path after this point.
            if (!GetIconInfo(cursor, out var icon))
            {
                return false;
            }
            try
            {
                if (!ResolveSize(icon, out var width, out var height))
                {
                    return false;
                }
                // ResolveSize caps each side at 256, so the buffer is at most 256 × 256 × 4 =
                // 262,144 bytes and the checked product cannot overflow.
                var pixels = new byte[checked(width * height * 4)];
                var outlined = false;
                bool captured;
                // A cursor with no colour bitmap is monochrome, and its whole shape lives in the
                // double-height mask.
                if (icon.Color == IntPtr.Zero)
                {
                    captured = TryHandleMask(icon.Mask, width, height, pixels, out outlined);
                }
                else
                {
                    captured = TryReadBgra(icon.Color, width, height, pixels);
                    // The mask is consulted only when the colour bitmap carries no alpha at all; a
                    // cursor with its own alpha channel is used as read.
                    if (captured && !HasAlpha(pixels) && icon.Mask != IntPtr.Zero)
                    {
                        outlined = TryFixColorMask(icon.Mask, width, height, pixels);
                    }
                    // This second alpha source runs only if the mask pass still left every alpha
                    // byte at zero, for example when the mask could not be read as 1bpp bits.
                    if (captured && !HasAlpha(pixels) && icon.Mask != IntPtr.Zero)
                    {
                        ApplyAndMaskAlpha(icon.Mask, width, height, pixels);
                    }
                }
                if (!captured || !HasVisible(pixels))
                {
                    // Fall back to letting DrawIconEx render the shape.
                    captured = TryDrawIcon(cursor, icon.Mask, width, height, pixels);
                }
                // A shape with no pixel of nonzero alpha is not sent, even if DrawIconEx
                // succeeded.
                if (!captured || !HasVisible(pixels))
                {
                    return false;
                }
                // Hotspots outside the image are pulled to the nearest edge; for example, a
                // hotspot x of 40 on a 32-wide cursor becomes 31.
                var hotX = Clamp(icon.HotspotX, width);
                var hotY = Clamp(icon.HotspotY, height);
                // The outline adds one pixel on every side, so a 32×32 cursor with hotspot (5, 5)
                // becomes 34×34 with hotspot (6, 6).
                if (outlined)
                {
                    pixels = DrawOutline(pixels, width, height);
                    hotX = Clamp(hotX + 1, width + 2);
                    hotY = Clamp(hotY + 1, height + 2);
                    width += 2;
                    height += 2;
                }
                // The viewer reads RGBA, so the first and third bytes of each BGRA pixel are
                // swapped once here, whichever path captured it.
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    var blue = pixels[i];
                    pixels[i] = pixels[i + 2];
                    pixels[i + 2] = blue;
                }
                byte[] compressed;
                // Compression level 3 is used. Wrap emits one zstd frame over the whole RGBA
                // buffer, and the width and height fields let the receiver size the decompressed
                // output.
                using (var zstd = new Compressor(3))
                {
                    compressed = zstd.Wrap(pixels.AsSpan()).ToArray();
                }
                if (compressed == null || compressed.Length == 0)
                {
                    return false;
                }
                // The id is the cursor handle's bit pattern, so the same handle always produces
                // the same id.
                data = new CursorData
                {
                    Id = unchecked((ulong)cursor.ToInt64()),
                    Hotx = hotX,
                    Hoty = hotY,
                    Width = width,
                    Height = height,
                    Colors = ByteString.CopyFrom(compressed),
                };
                return true;
            }
            finally
            {
                if (icon.Color != IntPtr.Zero)
                {
                    DeleteObject(icon.Color);
                }
                if (icon.Mask != IntPtr.Zero)
                {
                    DeleteObject(icon.Mask);
                }
            }
        }

        /// <summary>
        /// Chooses the shape size from the colour bitmap when one can be measured, otherwise from
        /// the mask. Sizes outside 1..256 on either side are rejected.
        /// </summary>
        private static bool ResolveSize(IconInfo icon, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (icon.Color != IntPtr.Zero && Measure(icon.Color, out var colorWidth, out var colorHeight))
            {
                // Colour cursor: the size is the colour bitmap's.
                width = colorWidth;
                height = colorHeight;
            }
            else if (Measure(icon.Mask, out var maskWidth, out var maskHeight))
            {
                // AND/XOR monochrome: double-height mask; the AND plane fixes the shape size.
                width = maskWidth;
                // A 32×64 monochrome mask yields a 32×32 shape; a mask one row high is kept as is
                // rather than halved to zero.
                height = maskHeight > 1 ? maskHeight / 2 : maskHeight;
            }
            else
            {
                return false;
            }
            return width > 0 && height > 0 && width <= 256 && height <= 256;
        }

        /// <summary>
        /// Fills colors from the mask bits. It succeeds only if some pixel ended up visible, and it
        /// reports whether any inverted-screen pixel asked for an outline.
        /// </summary>
        private static bool TryHandleMask(IntPtr mask, int width, int height, byte[] colors, out bool outlined)
        {
            outlined = false;
            if (!TryReadMaskBits(mask, out var bitmap, out var maskBits))
            {
                return false;
            }
            outlined = HandleMask(colors, maskBits, width, height, bitmap.WidthBytes, bitmap.Height) > 0;
            return HasVisible(colors);
        }

        // Applies a colour cursor's 1bpp mask to its pixels when none of them carries alpha.
        private static bool TryFixColorMask(IntPtr mask, int width, int height, byte[] colors)
        {
            if (!TryReadMaskBits(mask, out var bitmap, out var maskBits))
            {
                return false;
            }
            return FixColorMask(maskBits, colors, width, height, bitmap.WidthBytes);
        }

        /// <summary>
        /// Reads a mask bitmap's raw rows. Only single-plane 1bpp bitmaps of at most 65,536 bytes
        /// are accepted, and a short read from GetBitmapBits counts as failure.
        /// </summary>
        private static bool TryReadMaskBits(IntPtr mask, out Bitmap bitmap, out byte[] bits)
        {
            bitmap = default;
            bits = null;
            if (mask == IntPtr.Zero)
            {
                return false;
            }
            if (GetObject(mask, Marshal.SizeOf(typeof(Bitmap)), ref bitmap) == 0)
            {
                return false;
            }
            if (bitmap.Width <= 0 || bitmap.Height <= 0 || bitmap.WidthBytes <= 0)
            {
                return false;
            }
            if (bitmap.Planes != 1 || bitmap.BitsPixel != 1)
            {
                return false;
            }
            // WidthBytes is the padded row stride reported by GetObject, so the byte count can
            // exceed width / 8 × height.
            var length = checked(bitmap.WidthBytes * bitmap.Height);
            if (length < 1 || length > 65536)
            {
                return false;
            }
            bits = new byte[length];
            return GetBitmapBits(mask, length, bits) == length;
        }

        // Converts a monochrome AND/XOR cursor: a clear AND bit is opaque, white where the XOR bit is set and
        // black otherwise; a set AND bit over a set XOR bit (inverted screen) becomes opaque black and asks for
        // an outline; anything else is transparent.
        private static int HandleMask(byte[] colors, byte[] mask, int width, int height, int widthBytes, int maskHeight)
        {
            // The XOR plane starts xorOffset bytes into the mask. For example, with 32 rows of 4
            // bytes it starts at byte 128.
            var bitmapLength = checked(widthBytes * maskHeight);
            // The AND plane fills the first height rows, and the XOR plane follows at this byte
            // offset.
            var xorOffset = checked(height * widthBytes);
            // For a true double-height mask, xorLimit equals xorOffset, so every index in the AND
            // plane has a matching XOR byte.
            var xorLimit = bitmapLength - xorOffset;
            var pt = 0;
            var needsOutline = 0;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Bits are packed most significant first: pixel x = 10 is bit 5 of byte 1 in
                    // its row.
                    var idx = y * widthBytes + x / 8;
                    var bit = 7 - x % 8;
                    var mask8 = (byte)(1 << bit);
                    // A clear AND bit means the pixel replaces the screen, so it is opaque and its
                    // colour comes from the XOR bit.
                    if (idx < bitmapLength && (mask[idx] & mask8) == 0)
                    {
                        colors[pt + 3] = 255;
                        if (idx < mask.Length && xorOffset + idx < mask.Length && (mask[xorOffset + idx] & mask8) != 0)
                        {
                            colors[pt] = colors[pt + 1] = colors[pt + 2] = 255;
                        }
                        else
                        {
                            colors[pt] = colors[pt + 1] = colors[pt + 2] = 0;
                        }
                    }
                    else if (idx < xorLimit && xorOffset + idx < mask.Length && (mask[xorOffset + idx] & mask8) != 0)
                    {
                        // A set AND bit with a set XOR bit inverts the screen. That cannot be
                        // shown as a flat image, so the pixel becomes opaque black and the caller
                        // is told to add a white outline for contrast.
                        colors[pt] = colors[pt + 1] = colors[pt + 2] = 0;
                        colors[pt + 3] = 255;
                        needsOutline = 1;
                    }
                    else
                    {
                        // A set AND bit with a clear XOR bit leaves the screen untouched, so the
                        // pixel is fully transparent.
                        colors[pt] = colors[pt + 1] = colors[pt + 2] = colors[pt + 3] = 0;
                    }
                    pt += 4;
                }
            }
            return needsOutline;
        }

        /// <summary>
        /// Works in three passes over the mask: first the rows are inverted and packed to their
        /// unpadded width, then any colour under a masked-out bit is turned into an opaque black
        /// pixel, and finally each pixel's alpha is set from the resulting bit. If any pixel
        /// already has alpha, it returns false and changes nothing.
        /// </summary>
        private static bool FixColorMask(byte[] mask, byte[] colors, int width, int height, int widthBytes)
        {
            // Pixels that already carry alpha need no mask.
            for (var i = 3; i < colors.Length; i += 4)
            {
                if (colors[i] != 0)
                {
                    return false;
                }
            }
            // Rows are packed to the unpadded width; for example, a 20-pixel-wide cursor uses 3
            // bytes per row while the stride may be 4.
            var clippedWidthBytes = (width + 7) >> 3;
            var maskLength = mask.Length;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < clippedWidthBytes; x++)
                {
                    var target = y * clippedWidthBytes + x;
                    var source = y * widthBytes + x;
                    if (target < maskLength && source < maskLength)
                    {
                        // The packing is done in place. Each target index is at or below the
                        // source index being read, and sources only move forward, so no byte is
                        // overwritten before it is read.
                        mask[target] = (byte)~mask[source];
                    }
                }
            }
            for (var y = 0; y < height; y++)
            {
                var bitmask = (byte)0x80;
                for (var x = 0; x < width; x++)
                {
                    var idx = y * clippedWidthBytes + (x >> 3);
                    var pt = (y * width + x) * 4;
                    // After inversion, a zero bit marks a pixel the AND mask hid; colour there
                    // means an XOR effect over the screen.
                    if (idx < maskLength && (mask[idx] & bitmask) == 0)
                    {
                        for (var i = 0; i < 4; i++)
                        {
                            if (colors[pt + i] != 0)
                            {
                                // Setting the bit makes the pixel opaque in the last pass. Because
                                // i is the first nonzero byte, zeroing from i on leaves the whole
                                // pixel black.
                                mask[idx] ^= bitmask;
                                for (var j = i; j < 4; j++)
                                {
                                    colors[pt + j] = 0;
                                }
                                break;
                            }
                        }
                    }
                    bitmask >>= 1;
                    if (bitmask == 0)
                    {
                        bitmask = 0x80;
                    }
                }
            }
            var offset = 0;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var idx = y * clippedWidthBytes + (x >> 3);
                    byte alpha = 255;
                    // The shift brings bit (x mod 8) of the packed byte to the top, so the 0x80
                    // test reads this pixel's bit.
                    if (idx < maskLength && (mask[idx] << (x & 7) & 0x80) == 0)
                    {
                        alpha = 0;
                    }
                    // The colour bytes keep their BGRA order, as on every other path.
                    colors[offset + 3] = alpha;
                    offset += 4;
                }
            }
            return true;
        }

        // A one-pixel white halo around every visible pixel, one pixel larger on each side, with the glyph
        // drawn on top.
        private static byte[] DrawOutline(byte[] source, int width, int height)
        {
            // The new buffer starts all zero, so everything the two passes below do not touch is
            // transparent.
            var outlinedWidth = width + 2;
            var outlinedHeight = height + 2;
            var pixels = new byte[checked(outlinedWidth * outlinedHeight * 4)];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var sourceOffset = (y * width + x) * 4;
                    if (source[sourceOffset + 3] == 0)
                    {
                        continue;
                    }
                    var centerX = x + 1;
                    var centerY = y + 1;
                    // Any pixel with nonzero alpha, even partly transparent, gets a white halo on
                    // its eight neighbours. The centre is offset by one, so every neighbour falls
                    // inside the larger image.
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var py = centerY + dy;
                        if (py < 0 || py >= outlinedHeight)
                        {
                            continue;
                        }
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }
                            var px = centerX + dx;
                            if (px < 0 || px >= outlinedWidth)
                            {
                                continue;
                            }
                            var offset = (py * outlinedWidth + px) * 4;
                            pixels[offset] = 255;
                            pixels[offset + 1] = 255;
                            pixels[offset + 2] = 255;
                            pixels[offset + 3] = 255;
                        }
                    }
                }
            }
            // The glyph is copied after the halo so its own pixels win where they overlap, shifted
            // by one pixel right and down.
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var sourceOffset = (y * width + x) * 4;
                    if (source[sourceOffset + 3] == 0)
                    {
                        continue;
                    }
                    var offset = ((y + 1) * outlinedWidth + x + 1) * 4;
                    pixels[offset] = source[sourceOffset];
                    pixels[offset + 1] = source[sourceOffset + 1];
                    pixels[offset + 2] = source[sourceOffset + 2];
                    pixels[offset + 3] = source[sourceOffset + 3];
                }
            }
            return pixels;
        }

        /// <summary>
        /// Takes alpha from the mask read as 32-bit colour: a white pixel becomes transparent and
        /// anything else opaque. Nothing happens when the mask is narrower than the image or cannot
        /// be read.
        /// </summary>
        private static void ApplyAndMaskAlpha(IntPtr mask, int width, int height, byte[] colors)
        {
            // A masked-colour cursor's 1bpp AND mask: a set (white) conditional bit is transparent.
            if (!Measure(mask, out var maskWidth, out var maskHeight) || maskWidth < width)
            {
                return;
            }
            // A 32×64 mask for a 32-row image uses only its top 32 rows, the AND plane; a 32×20
            // mask would supply alpha for 20 rows and leave the rest untouched.
            var conditionalHeight = maskHeight >= height * 2 ? height : Math.Min(height, maskHeight);
            var rows = new byte[checked(width * conditionalHeight * 4)];
            if (!TryReadBgra(mask, width, conditionalHeight, rows))
            {
                return;
            }
            var rowsToApply = Math.Min(height, conditionalHeight);
            for (var y = 0; y < rowsToApply; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var offset = (y * width + x) * 4;
                    // A pixel counts as white only when all three channels exceed 127, which
                    // tolerates conversion that is not pure black and white.
                    colors[offset + 3] = (byte)(IsWhite(rows, offset) ? 0 : 255);
                }
            }
        }

        /// <summary>
        /// Renders the cursor with DrawIconEx into a zeroed top-down 32-bit DIB and copies the
        /// pixels out. When the render carries no alpha, it recovers alpha first from the AND mask
        /// and then from any non-black colour.
        /// </summary>
        private static bool TryDrawIcon(IntPtr cursor, IntPtr mask, int width, int height, byte[] colors)
        {
            var screen = GetDC(IntPtr.Zero);
            if (screen == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                // The negative height makes the DIB top-down, matching the row order every other
                // path produces.
                var header = Header(width, -height);
                var dib = CreateDIBSection(screen, ref header, DibRgbColors, out var bits, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero || bits == IntPtr.Zero)
                {
                    return false;
                }
                var memory = CreateCompatibleDC(screen);
                if (memory == IntPtr.Zero)
                {
                    DeleteObject(dib);
                    return false;
                }
                try
                {
                    var length = width * height * 4;
                    // The section is cleared so pixels the cursor does not cover read back as
                    // zero, meaning transparent.
                    ZeroMemory(bits, length);
                    var old = SelectObject(memory, dib);
                    DrawIconEx(memory, 0, 0, cursor, width, height, 0, IntPtr.Zero, DiNormal);
                    // The original bitmap is selected back before the memory DC and DIB are
                    // deleted in the finally block.
                    SelectObject(memory, old);
                    Marshal.Copy(bits, colors, 0, length);
                    if (!HasAlpha(colors) && mask != IntPtr.Zero)
                    {
                        ApplyAndMaskAlpha(mask, width, height, colors);
                    }
                    // This is the last fallback: black pixels become transparent and all others
                    // opaque, so a black area inside the shape is lost.
                    if (!HasAlpha(colors) && HasRgb(colors))
                    {
                        FillOpaqueWhereRgb(colors);
                    }
                    return HasVisible(colors);
                }
                finally
                {
                    DeleteDC(memory);
                    DeleteObject(dib);
                }
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>
        /// Copies a bitmap as 32-bit top-down BGRA into destination. It tries a top-down read first
        /// and, if GetDIBits returns zero lines, reads bottom-up and flips the rows.
        /// </summary>
        private static bool TryReadBgra(IntPtr bitmap, int width, int height, byte[] destination)
        {
            if (bitmap == IntPtr.Zero || destination == null)
            {
                return false;
            }
            var required = checked(width * height * 4);
            if (destination.Length < required)
            {
                return false;
            }
            var screen = GetDC(IntPtr.Zero);
            if (screen == IntPtr.Zero)
            {
                return false;
            }
            // The unmanaged buffer is exactly the required size, and it is freed together with the
            // screen DC in the finally block.
            var buffer = Marshal.AllocHGlobal(required);
            try
            {
                var topDown = Header(width, -height);
                if (GetDIBits(screen, bitmap, 0, height, buffer, ref topDown, DibRgbColors) != 0)
                {
                    Marshal.Copy(buffer, destination, 0, required);
                    return true;
                }
                var bottomUp = Header(width, height);
                if (GetDIBits(screen, bitmap, 0, height, buffer, ref bottomUp, DibRgbColors) == 0)
                {
                    return false;
                }
                Marshal.Copy(buffer, destination, 0, required);
                FlipRows(destination, width, height);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>
        /// Size 40 is the byte size of the header structure; 32 bits per pixel with no compression
        /// gives 4 bytes per pixel and no padding between rows.
        /// </summary>
        private static BitmapInfoHeader Header(int width, int height)
        {
            return new BitmapInfoHeader
            {
                Size = 40,
                Width = width,
                Height = height,
                Planes = 1,
                BitCount = 32,
                Compression = BiRgb,
            };
        }

        /// <summary>
        /// Swaps rows pairwise from the outside in. For a height of 5, rows 0↔4 and 1↔3 are swapped
        /// and row 2 stays.
        /// </summary>
        private static void FlipRows(byte[] pixels, int width, int height)
        {
            var row = width * 4;
            var temporary = new byte[row];
            for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
            {
                var a = top * row;
                var b = bottom * row;
                Buffer.BlockCopy(pixels, a, temporary, 0, row);
                Buffer.BlockCopy(pixels, b, pixels, a, row);
                Buffer.BlockCopy(temporary, 0, pixels, b, row);
            }
        }

        /// <summary>
        /// Reads the width and height from the BITMAP that GetObject fills. A zero handle, a failed
        /// query or a non-positive side returns false.
        /// </summary>
        private static bool Measure(IntPtr bitmap, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (bitmap == IntPtr.Zero)
            {
                return false;
            }
            var info = new Bitmap();
            if (GetObject(bitmap, Marshal.SizeOf(typeof(Bitmap)), ref info) == 0)
            {
                return false;
            }
            width = info.Width;
            height = info.Height;
            return width > 0 && height > 0;
        }

        private static bool IsWhite(byte[] pixels, int index)
        {
            return pixels[index] > 127 && pixels[index + 1] > 127 && pixels[index + 2] > 127;
        }

        /// <summary>
        /// True as soon as any pixel's fourth byte is nonzero; an empty buffer returns false.
        /// </summary>
        private static bool HasAlpha(byte[] pixels)
        {
            for (var i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any pixel has a nonzero blue, green or red byte.
        /// </summary>
        private static bool HasRgb(byte[] pixels)
        {
            for (var i = 0; i < pixels.Length; i += 4)
            {
                if ((pixels[i] | pixels[i + 1] | pixels[i + 2]) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as HasAlpha. The callers use this one to decide whether a shape has anything
        /// worth sending.
        /// </summary>
        private static bool HasVisible(byte[] pixels)
        {
            for (var i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static void FillOpaqueWhereRgb(byte[] pixels)
        {
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i + 3] = (byte)((pixels[i] | pixels[i + 1] | pixels[i + 2]) == 0 ? 0 : 255);
            }
        }

        /// <summary>
        /// Clamps value into 0..extent-1, and forces 0 when extent is 1 or less. For example, (-3,
        /// 32) gives 0 and (32, 32) gives 31.
        /// </summary>
        private static int Clamp(int value, int extent)
        {
            if (extent <= 1)
            {
                return 0;
            }
            if (value < 0)
            {
                return 0;
            }
            return value >= extent ? extent - 1 : value;
        }

        /// <summary>
        /// Clears unmanaged memory by copying a freshly allocated managed array of zeros into it.
        /// </summary>
        private static void ZeroMemory(IntPtr pointer, int length)
        {
            Marshal.Copy(new byte[length], 0, pointer, length);
        }

        /// <summary>
        /// Matches the Win32 CURSORINFO layout, with the screen position as two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CursorInfo
        {
            public int Size;
            public int Flags;
            public IntPtr Cursor;
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo
        {
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which keeps the following
            /// fields at their native offsets.
            /// </summary>
            public bool Icon;
            public int HotspotX;
            public int HotspotY;
            public IntPtr Mask;
            public IntPtr Color;
        }

        /// <summary>
        /// Matches the Win32 BITMAP layout that GetObject fills; WidthBytes is the row stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Bitmap
        {
            public int Type;
            public int Width;
            public int Height;
            public int WidthBytes;
            public short Planes;
            public short BitsPixel;
            public IntPtr Bits;
        }

        /// <summary>
        /// Eleven fields totalling 40 bytes, matching the Size value set in Header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public int Size;
            public int Width;
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public int ClrUsed;
            public int ClrImportant;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CursorInfo info);

        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr cursor, out IconInfo info);

        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(
            IntPtr dc,
            int x,
            int y,
            IntPtr icon,
            int width,
            int height,
            int step,
            IntPtr flicker,
            int flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int GetObject(IntPtr handle, int size, ref Bitmap bitmap);

        [DllImport("gdi32.dll")]
        private static extern int GetBitmapBits(IntPtr bitmap, int count, [Out] byte[] bits);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(
            IntPtr dc,
            ref BitmapInfoHeader header,
            int usage,
            out IntPtr bits,
            IntPtr section,
            int offset);

        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(
            IntPtr dc,
            IntPtr bitmap,
            int start,
            int lines,
            IntPtr bits,
            ref BitmapInfoHeader info,
            int usage);
    }
}
