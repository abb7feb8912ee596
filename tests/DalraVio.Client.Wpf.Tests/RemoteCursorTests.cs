using System;
using DalraVio.Client.Wpf.Services;
using Xunit;
using ZstdSharp;

namespace DalraVio.Client.Wpf.Tests;

public class RemoteCursorTests
{
    [Fact]
    public void Compressed_cursor_image_decodes_to_bgra()
    {
        byte[] rgba = { 10, 20, 30, 255, 0, 0, 0, 0 };
        string encoded = Convert.ToBase64String(new Compressor().Wrap(rgba).ToArray());

        Assert.True(RemoteCursorDecoder.TryDecode(2, 1, encoded, out byte[] bgra));
        Assert.Equal(new byte[] { 30, 20, 10, 255, 0, 0, 0, 0 }, bgra);
    }

    [Fact]
    public void Cursor_without_alpha_gets_opaque_coloured_pixels_and_wrong_sizes_are_refused()
    {
        byte[] raw = { 1, 2, 3, 0, 0, 0, 0, 0 };
        Assert.True(RemoteCursorDecoder.TryDecode(2, 1, Convert.ToBase64String(raw), out byte[] bgra));
        Assert.Equal(new byte[] { 3, 2, 1, 255, 0, 0, 0, 0 }, bgra);

        Assert.False(RemoteCursorDecoder.TryDecode(3, 1, Convert.ToBase64String(raw), out _));
        Assert.False(RemoteCursorDecoder.TryDecode(RemoteCursorDecoder.MaximumDimension + 1, 1, Convert.ToBase64String(raw), out _));
        Assert.False(RemoteCursorDecoder.TryDecode(2, 1, "%%", out _));
    }
}
