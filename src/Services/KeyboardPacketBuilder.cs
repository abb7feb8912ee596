/*
 * Turns text, key codes and named keys into serialized KeyEvent protobuf messages, returned as
 * Base64 strings. Every builder checks its inputs with Valid and returns null instead of a packet
 * when a check fails. VirtualKey and ScanCode share Key, which takes a 4-bit modifier mask, while
 * Named resolves a single character or a table name and takes one flag per modifier. Both paths
 * add modifiers through AddModifier in the order Alt, Shift, Control, Meta.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    internal static class KeyboardPacketBuilder
    {
        /// <summary>
        /// Limits are counted in UTF-8 bytes: 1 MiB for typed text, and 256 for layout strings and
        /// key names.
        /// </summary>
        internal const int MaximumTextBytes = 1024 * 1024;
        internal const int MaximumLayoutBytes = 256;
        /// <summary>
        /// Throws on unpaired surrogates instead of replacing them, which lets Valid reject
        /// malformed strings.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Case-sensitive table of template events for Named: letters, digits and punctuation map
        /// to a character in Chr, with letters lowercase, and the rest map to a ControlKey. Named
        /// clones entries before changing them, so the shared instances stay as built; VK_ENTER and
        /// VK_RETURN both map to Return.
        /// </summary>
        private static readonly Dictionary<string, Hbb.KeyEvent> NamedKeys = new Dictionary<string, Hbb.KeyEvent>(StringComparer.Ordinal)
        {
            { "VK_A", new Hbb.KeyEvent { Chr = 'a' } }, { "VK_B", new Hbb.KeyEvent { Chr = 'b' } },
            { "VK_C", new Hbb.KeyEvent { Chr = 'c' } }, { "VK_D", new Hbb.KeyEvent { Chr = 'd' } },
            { "VK_E", new Hbb.KeyEvent { Chr = 'e' } }, { "VK_F", new Hbb.KeyEvent { Chr = 'f' } },
            { "VK_G", new Hbb.KeyEvent { Chr = 'g' } }, { "VK_H", new Hbb.KeyEvent { Chr = 'h' } },
            { "VK_I", new Hbb.KeyEvent { Chr = 'i' } }, { "VK_J", new Hbb.KeyEvent { Chr = 'j' } },
            { "VK_K", new Hbb.KeyEvent { Chr = 'k' } }, { "VK_L", new Hbb.KeyEvent { Chr = 'l' } },
            { "VK_M", new Hbb.KeyEvent { Chr = 'm' } }, { "VK_N", new Hbb.KeyEvent { Chr = 'n' } },
            { "VK_O", new Hbb.KeyEvent { Chr = 'o' } }, { "VK_P", new Hbb.KeyEvent { Chr = 'p' } },
            { "VK_Q", new Hbb.KeyEvent { Chr = 'q' } }, { "VK_R", new Hbb.KeyEvent { Chr = 'r' } },
            { "VK_S", new Hbb.KeyEvent { Chr = 's' } }, { "VK_T", new Hbb.KeyEvent { Chr = 't' } },
            { "VK_U", new Hbb.KeyEvent { Chr = 'u' } }, { "VK_V", new Hbb.KeyEvent { Chr = 'v' } },
            { "VK_W", new Hbb.KeyEvent { Chr = 'w' } }, { "VK_X", new Hbb.KeyEvent { Chr = 'x' } },
            { "VK_Y", new Hbb.KeyEvent { Chr = 'y' } }, { "VK_Z", new Hbb.KeyEvent { Chr = 'z' } },
            { "VK_0", new Hbb.KeyEvent { Chr = '0' } }, { "VK_1", new Hbb.KeyEvent { Chr = '1' } },
            { "VK_2", new Hbb.KeyEvent { Chr = '2' } }, { "VK_3", new Hbb.KeyEvent { Chr = '3' } },
            { "VK_4", new Hbb.KeyEvent { Chr = '4' } }, { "VK_5", new Hbb.KeyEvent { Chr = '5' } },
            { "VK_6", new Hbb.KeyEvent { Chr = '6' } }, { "VK_7", new Hbb.KeyEvent { Chr = '7' } },
            { "VK_8", new Hbb.KeyEvent { Chr = '8' } }, { "VK_9", new Hbb.KeyEvent { Chr = '9' } },
            { "VK_COMMA", new Hbb.KeyEvent { Chr = ',' } }, { "VK_PERIOD", new Hbb.KeyEvent { Chr = '.' } },
            { "VK_SLASH", new Hbb.KeyEvent { Chr = '/' } }, { "VK_SEMICOLON", new Hbb.KeyEvent { Chr = ';' } },
            { "VK_QUOTE", new Hbb.KeyEvent { Chr = '\'' } }, { "VK_LBRACKET", new Hbb.KeyEvent { Chr = '[' } },
            { "VK_RBRACKET", new Hbb.KeyEvent { Chr = ']' } }, { "VK_BACKSLASH", new Hbb.KeyEvent { Chr = '\\' } },
            { "VK_MINUS", new Hbb.KeyEvent { Chr = '-' } }, { "VK_PLUS", new Hbb.KeyEvent { Chr = '=' } },
            { "VK_BACKQUOTE", new Hbb.KeyEvent { Chr = '`' } }, { "VK_DIVIDE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Divide } },
            { "VK_MULTIPLY", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Multiply } }, { "VK_SUBTRACT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Subtract } },
            { "VK_ADD", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Add } }, { "VK_DECIMAL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Decimal } },
            { "VK_F1", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F1 } }, { "VK_F2", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F2 } },
            { "VK_F3", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F3 } }, { "VK_F4", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F4 } },
            { "VK_F5", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F5 } }, { "VK_F6", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F6 } },
            { "VK_F7", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F7 } }, { "VK_F8", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F8 } },
            { "VK_F9", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F9 } }, { "VK_F10", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F10 } },
            { "VK_F11", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F11 } }, { "VK_F12", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.F12 } },
            { "VK_ENTER", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Return } }, { "VK_CANCEL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Cancel } },
            { "VK_BACK", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Backspace } }, { "VK_TAB", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Tab } },
            { "VK_CLEAR", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Clear } }, { "VK_RETURN", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Return } },
            { "VK_SHIFT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Shift } }, { "VK_CONTROL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Control } },
            { "VK_MENU", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Alt } }, { "VK_PAUSE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Pause } },
            { "VK_CAPITAL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.CapsLock } }, { "VK_KANA", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Kana } },
            { "VK_HANGUL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Hangul } }, { "VK_JUNJA", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Junja } },
            { "VK_FINAL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Final } }, { "VK_HANJA", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Hanja } },
            { "VK_KANJI", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Kanji } }, { "VK_ESCAPE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Escape } },
            { "VK_CONVERT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Convert } }, { "VK_SPACE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Space } },
            { "VK_PRIOR", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.PageUp } }, { "VK_NEXT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.PageDown } },
            { "VK_END", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.End } }, { "VK_HOME", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Home } },
            { "VK_LEFT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.LeftArrow } }, { "VK_UP", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.UpArrow } },
            { "VK_RIGHT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.RightArrow } }, { "VK_DOWN", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.DownArrow } },
            { "VK_SELECT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Select } }, { "VK_PRINT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Print } },
            { "VK_EXECUTE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Execute } }, { "VK_SNAPSHOT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Snapshot } },
            { "VK_SCROLL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Scroll } }, { "VK_INSERT", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Insert } },
            { "VK_DELETE", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Delete } }, { "VK_HELP", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Help } },
            { "VK_SLEEP", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Sleep } }, { "VK_SEPARATOR", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Separator } },
            { "VK_NUMPAD0", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad0 } }, { "VK_NUMPAD1", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad1 } },
            { "VK_NUMPAD2", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad2 } }, { "VK_NUMPAD3", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad3 } },
            { "VK_NUMPAD4", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad4 } }, { "VK_NUMPAD5", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad5 } },
            { "VK_NUMPAD6", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad6 } }, { "VK_NUMPAD7", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad7 } },
            { "VK_NUMPAD8", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad8 } }, { "VK_NUMPAD9", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Numpad9 } },
            { "Apps", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Apps } }, { "Meta", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Meta } },
            { "RAlt", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Ralt } }, { "RWin", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Rwin } },
            { "RControl", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Rcontrol } }, { "RShift", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.Rshift } },
            { "CTRL_ALT_DEL", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.CtrlAltDel } }, { "LOCK_SCREEN", new Hbb.KeyEvent { ControlKey = Hbb.ControlKey.LockScreen } }
        };

        /// <summary>
        /// Sends the whole string as one Seq event; null, empty, NUL-containing or over-limit text
        /// yields null.
        /// </summary>
        internal static string Text(string value)
        {
            if (!Valid(value, MaximumTextBytes, false)) return null;
            return Convert.ToBase64String(new Hbb.KeyEvent { Seq = value }.ToByteArray());
        }

        internal static string VirtualKey(uint key, bool down, string layout)
        {
            // The overloads without modifiers pass 0, which adds no modifier.
            return VirtualKey(key, down, layout, 0);
        }

        internal static string VirtualKey(uint key, bool down, string layout, int modifiers)
        {
            // The virtual key is shifted into the upper 16 bits of Chr and sent in Translate mode,
            // so key 0x41 becomes 0x410000; zero means no key and yields null.
            return key == 0 ? null : Key(key << 16, down, layout, Hbb.KeyboardMode.Translate, modifiers);
        }

        internal static string ScanCode(uint code, bool down, string layout)
        {
            return ScanCode(code, down, layout, 0);
        }

        internal static string ScanCode(uint code, bool down, string layout, int modifiers)
        {
            // Scan codes go into Chr unshifted, in Map mode; zero yields null.
            return code == 0 ? null : Key(code, down, layout, Hbb.KeyboardMode.Map, modifiers);
        }

        private static string Key(
            uint code,
            bool down,
            string layout,
            Hbb.KeyboardMode mode,
            int modifiers = 0)
        {
            // Null becomes empty and surrounding whitespace is dropped before the length check,
            // and an empty layout is accepted.
            layout = (layout ?? string.Empty).Trim();
            // Negative masks and masks above 0xF are rejected, not trimmed to four bits.
            if (!Valid(layout, MaximumLayoutBytes, true) ||
                modifiers < 0 || modifiers > 0xF)
                return null;
            // Chr holds the code in both modes; Mode tells the two uses of Chr apart.
            Hbb.KeyEvent packet = new Hbb.KeyEvent
            {
                Chr = code,
                Down = down,
                Mode = mode,
                KeyboardLayout = layout
            };
            // Bit 0x1 is Alt, 0x2 Control, 0x4 Shift and 0x8 Meta; a mask of 6 adds Shift and then
            // Control.
            AddModifier(packet, (modifiers & 0x1) != 0,
                Hbb.ControlKey.Alt, Hbb.ControlKey.Ralt);
            AddModifier(packet, (modifiers & 0x4) != 0,
                Hbb.ControlKey.Shift, Hbb.ControlKey.Rshift);
            AddModifier(packet, (modifiers & 0x2) != 0,
                Hbb.ControlKey.Control, Hbb.ControlKey.Rcontrol);
            AddModifier(packet, (modifiers & 0x8) != 0,
                Hbb.ControlKey.Meta, Hbb.ControlKey.Rwin);
            return Convert.ToBase64String(packet.ToByteArray());
        }

        /// <summary>
        /// Rejects null, empty unless allowed, an embedded NUL, and anything over bound UTF-8
        /// bytes. The character-length test is an early exit only: each UTF-16 char encodes to at
        /// least one byte, so a string longer than bound chars cannot fit.
        /// </summary>
        private static bool Valid(string value, int bound, bool allowEmpty)
        {
            if (value == null ||
                (!allowEmpty && value.Length == 0) ||
                value.Length > bound ||
                value.IndexOf('\0') >= 0)
            {
                return false;
            }
            try
            {
                // Counting with the throwing encoder also catches unpaired surrogates, which
                // surface as EncoderFallbackException.
                return Utf8.GetByteCount(value) <= bound;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a press, down or up event for a named key; a name of only whitespace yields null.
        /// </summary>
        internal static string Named(string name, bool down, bool press, bool alt, bool ctrl, bool shift, bool command, string layout)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            layout = (layout ?? string.Empty).Trim();
            // Names share the 256-byte limit with layouts; after trimming, a name is never empty
            // here.
            if (!Valid(name, MaximumLayoutBytes, false) ||
                !Valid(layout, MaximumLayoutBytes, true))
            {
                return null;
            }
            Hbb.KeyEvent packet;
            // A single UTF-16 char or one surrogate pair is sent as its code point, so U+1F600
            // becomes Chr 0x1F600; any other name must match a table key exactly, or null is
            // returned.
            if (name.Length == 1 || (name.Length == 2 && char.IsSurrogatePair(name, 0)))
            {
                packet = new Hbb.KeyEvent { Chr = (uint)char.ConvertToUtf32(name, 0) };
            }
            else
            {
                Hbb.KeyEvent named;
                if (!NamedKeys.TryGetValue(name, out named)) return null;
                // Cloned because the fields below are set on the packet and the table entry is
                // shared.
                packet = named.Clone();
            }
            // Press takes precedence: press=true sends Down=false and Press=true whatever down is.
            packet.Down = down && !press;
            packet.Press = press;
            packet.KeyboardLayout = layout;
            AddModifier(packet, alt, Hbb.ControlKey.Alt, Hbb.ControlKey.Ralt);
            AddModifier(packet, shift, Hbb.ControlKey.Shift, Hbb.ControlKey.Rshift);
            AddModifier(packet, ctrl, Hbb.ControlKey.Control, Hbb.ControlKey.Rcontrol);
            AddModifier(packet, command, Hbb.ControlKey.Meta, Hbb.ControlKey.Rwin);
            return Convert.ToBase64String(packet.ToByteArray());
        }

        /// <summary>
        /// Adds only the left-side modifier, and skips it when the key itself is that modifier on
        /// either side, so Named("RShift", shift: true) does not list Shift as its own modifier.
        /// Character keys get the modifier whenever its flag is set.
        /// </summary>
        private static void AddModifier(Hbb.KeyEvent packet, bool enabled, Hbb.ControlKey left, Hbb.ControlKey right)
        {
            if (enabled && (packet.UnionCase != Hbb.KeyEvent.UnionOneofCase.ControlKey || (packet.ControlKey != left && packet.ControlKey != right))) packet.Modifiers.Add(left);
        }
    }
}
