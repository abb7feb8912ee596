using System.Collections.Generic;
using System.Linq;
using DalraVio.Client.Wpf.Services;
using Hbb;
using Xunit;

namespace DalraVio.Client.Wpf.Tests;

public class ViewerInputTests
{
    [Fact]
    public void Mouse_press_with_swapped_buttons_is_sent_and_released_as_the_right_button()
    {
        var sent = new List<MouseEvent>();
        var receipts = new ViewerMouseReceipts(1, 1, 9, (_, packet) => { sent.Add(ManagedViewerPackets.Mouse(packet)!); return true; });
        // Open context (1) with swapped buttons (4) and swapped control/meta keys (8).
        Assert.True(receipts.Send((1 << 3) | 1, 10, 20, false, true, true, false, 1 | 4 | 8));
        Assert.Equal(1, receipts.Release());

        Assert.Equal(new[] { (2 << 3) | 1, (2 << 3) | 2 }, sent.Select(e => e.Mask));
        Assert.Equal((10, 20), (sent[0].X, sent[0].Y));
        Assert.Equal(new[] { ControlKey.Shift, ControlKey.Meta }, sent[0].Modifiers.ToArray());
    }

    [Fact]
    public void Mouse_packets_need_an_open_context_and_reverse_the_wheel_when_asked()
    {
        Assert.Null(MousePacketBuilder.Build(3, 0, 5, false, false, false, false, 0));
        Assert.Null(MousePacketBuilder.Build(3, 0, 5, false, false, false, false, 0x100 | 1));
        var wheel = ManagedViewerPackets.Mouse(MousePacketBuilder.Build(3, 0, 5, false, false, false, false, 1 | 2))!;
        Assert.Equal((3, 0, -5), (wheel.Mask, wheel.X, wheel.Y));
    }
}
