using System;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Turns a mouse action into a base64-encoded Hbb.MouseEvent, the counterpart of
    /// KeyboardPacketBuilder. The mask holds the type in its low 3 bits (1 down, 2 up, 3 wheel)
    /// and the button above them. The context is the session's MouseContext: bit 1 marks it valid,
    /// 2 reverses the wheel, 4 swaps the left and right buttons, 8 swaps control and meta, and 16
    /// to 128 add alt, control, shift and meta. An invalid context returns null.
    /// </summary>
    internal static class MousePacketBuilder
    {
        internal static string Build(int mask, int x, int y, bool alt, bool ctrl, bool shift, bool command, int context)
        {
            if ((context & 1) == 0 || (context & ~0xFF) != 0 || mask < 0) return null;
            int type = mask & 7, button = mask >> 3;
            if ((context & 4) != 0 && (button == 1 || button == 2)) button = 3 - button;
            if (type == 3 && (context & 2) != 0) { x = -x; y = -y; }
            var packet = new Hbb.MouseEvent { Mask = (button << 3) | type, X = x, Y = y };
            ctrl |= (context & 32) != 0;
            command |= (context & 128) != 0;
            // Swapped keys send control for meta and meta for control.
            bool swapKeys = (context & 8) != 0, control = swapKeys ? command : ctrl, meta = swapKeys ? ctrl : command;
            if (alt || (context & 16) != 0) packet.Modifiers.Add(Hbb.ControlKey.Alt);
            if (shift || (context & 64) != 0) packet.Modifiers.Add(Hbb.ControlKey.Shift);
            if (control) packet.Modifiers.Add(Hbb.ControlKey.Control);
            if (meta) packet.Modifiers.Add(Hbb.ControlKey.Meta);
            return Convert.ToBase64String(packet.ToByteArray());
        }
    }
}
