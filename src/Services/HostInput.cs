using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Replays the viewer's mouse and keyboard with SendInput, blocks local input, and sets and
    /// reads the clipboard text.
    /// </summary>
    internal static class HostInput
    {
        private const int InputMouse = 0, InputKeyboard = 1;
        private const int KeyUp = 2, KeyUnicode = 4, KeyScanCode = 8, KeyExtended = 1;
        private const int MouseWheel = 0x800, MouseHorizontalWheel = 0x1000, MouseXDown = 0x80, MouseXUp = 0x100;

        /// <summary>Virtual keys by Hbb.ControlKey value (0 = none).</summary>
        private static readonly ushort[] ControlKeys =
        {
            0, 0x12, 0x08, 0x14, 0x11, 0x2E, 0x28, 0x23, 0x1B, 0x70, 0x79, 0x7A, 0x7B, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78,
            0x24, 0x25, 0x5B, 0x12, 0x22, 0x21, 0x0D, 0x27, 0x10, 0x20, 0x09, 0x26, 0x60, 0x61, 0x62, 0x63, 0x64, 0x65, 0x66, 0x67,
            0x68, 0x69, 0x03, 0x0C, 0x12, 0x13, 0x15, 0x15, 0x17, 0x18, 0x19, 0x19, 0x1C, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x2F, 0x5F,
            0x6C, 0x91, 0x90, 0x5C, 0x5D, 0x6A, 0x6B, 0x6D, 0x6E, 0x6F, 0xBB, 0x0D, 0xA1, 0xA3, 0xA5, 0xAD, 0xAF, 0xAE
        };

        /// <summary>
        /// The mask's low 3 bits are the action (0 move, 1 down, 2 up, 3 wheel), the rest the
        /// button (1 left, 2 right, 4 middle, 8 back, 16 forward); only a move carries a position.
        /// </summary>
        internal static void Mouse(Hbb.MouseEvent mouse)
        {
            int type = mouse.Mask & 7, button = mouse.Mask >> 3;
            if (type == 3)
            {
                if (mouse.Y != 0) SendMouse(MouseWheel, mouse.Y * 120);
                if (mouse.X != 0) SendMouse(MouseHorizontalWheel, mouse.X * 120);
                return;
            }
            if (type == 0) SetCursorPos(mouse.X, mouse.Y);
            if (type != 1 && type != 2) return;
            bool up = type == 2;
            switch (button)
            {
                case 1: SendMouse(up ? 0x04 : 0x02, 0); break;
                case 2: SendMouse(up ? 0x10 : 0x08, 0); break;
                case 4: SendMouse(up ? 0x40 : 0x20, 0); break;
                case 8: SendMouse(up ? MouseXUp : MouseXDown, 1); break;
                case 16: SendMouse(up ? MouseXUp : MouseXDown, 2); break;
            }
        }

        /// <summary>
        /// Text is typed as Unicode; control keys by their virtual key; Map mode carries a scan
        /// code, Translate a virtual key in the upper 16 bits.
        /// </summary>
        internal static void Key(Hbb.KeyEvent key)
        {
            if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.Seq)
            {
                foreach (char c in key.Seq) { SendKey(0, c, KeyUnicode); SendKey(0, c, KeyUnicode | KeyUp); }
                return;
            }
            if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.ControlKey && key.ControlKey == Hbb.ControlKey.LockScreen)
            {
                LockWorkStation();
                return;
            }
            ushort vk = 0, scan = 0;
            int flags = 0;
            if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.ControlKey && (int)key.ControlKey < ControlKeys.Length) vk = ControlKeys[(int)key.ControlKey];
            else if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.Chr && key.Mode == Hbb.KeyboardMode.Map)
            {
                scan = (ushort)(key.Chr & 0xFF);
                flags = KeyScanCode | ((key.Chr & 0xFF00) == 0xE000 ? KeyExtended : 0);
            }
            else if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.Chr && key.Mode == Hbb.KeyboardMode.Translate) vk = (ushort)(key.Chr >> 16);
            else if (key.UnionCase == Hbb.KeyEvent.UnionOneofCase.Chr)
            {
                short found = VkKeyScan((char)key.Chr);
                if (found == -1) { scan = (ushort)key.Chr; flags = KeyUnicode; }
                else vk = (ushort)(found & 0xFF);
            }
            if (vk == 0 && scan == 0) return;
            bool press = key.Press;
            if (press) foreach (Hbb.ControlKey modifier in key.Modifiers) SendKey(Modifier(modifier), 0, 0);
            if (press || key.Down) SendKey(vk, scan, flags);
            if (press || !key.Down) SendKey(vk, scan, flags | KeyUp);
            if (press) foreach (Hbb.ControlKey modifier in key.Modifiers) SendKey(Modifier(modifier), 0, KeyUp);
        }

        private static ushort Modifier(Hbb.ControlKey key) => (int)key < ControlKeys.Length ? ControlKeys[(int)key] : (ushort)0;

        /// <summary>The clipboard needs an STA thread.</summary>
        internal static void SetClipboardText(string text)
        {
            var thread = new Thread(() =>
            {
                try { if (string.IsNullOrEmpty(text)) System.Windows.Forms.Clipboard.Clear(); else System.Windows.Forms.Clipboard.SetText(text); }
                catch (ExternalException error) { WpfClientLog.Info("Incoming clipboard text not set: " + error.Message); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(2000);
        }

        /// <summary>The clipboard text, or null when it holds none or cannot be opened.</summary>
        internal static string ClipboardText()
        {
            string text = null;
            var thread = new Thread(() =>
            {
                try { if (System.Windows.Forms.Clipboard.ContainsText()) text = System.Windows.Forms.Clipboard.GetText(); }
                catch (ExternalException error) { WpfClientLog.Info("Host clipboard text not read: " + error.Message); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(2000);
            return text;
        }

        /// <summary>Changes whenever any program writes the clipboard.</summary>
        internal static uint ClipboardSequence() => GetClipboardSequenceNumber();

        /// <summary>
        /// Runs <paramref name="input"/> on the one input thread: BlockInput holds for the thread
        /// that called it, and while it holds only that thread's SendInput reaches applications.
        /// </summary>
        internal static void Post(Action input)
        {
            lock (Queue)
                if (worker == null)
                {
                    worker = new Thread(() =>
                    {
                        foreach (Action next in Queue.GetConsumingEnumerable())
                            try { next(); }
                            catch (Exception error) { WpfClientLog.Error("Host input failed.", error); }
                    }) { IsBackground = true, Name = "Host input" };
                    worker.Start();
                }
            Queue.Add(input);
        }

        /// <summary>
        /// Blocks or unblocks the local keyboard and mouse; false when Windows refuses (it needs
        /// elevation).
        /// </summary>
        internal static Task<bool> BlockAsync(bool on)
        {
            var done = new TaskCompletionSource<bool>();
            Post(() => done.TrySetResult(BlockInput(on)));
            return done.Task;
        }

        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static Thread worker;

        internal static void CursorPosition(out int x, out int y)
        {
            GetCursorPos(out Point point);
            x = point.X;
            y = point.Y;
        }

        private static void SendMouse(int flags, int data)
        {
            var input = new Input { Type = InputMouse };
            input.Data.Mouse.Flags = flags;
            input.Data.Mouse.MouseData = data;
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input)));
        }

        private static void SendKey(ushort vk, ushort scan, int flags)
        {
            // Right Ctrl/Alt, the navigation cluster and arrows, Print Screen, Break, Num Lock,
            // numpad divide and the Windows and menu keys are extended keys: without the flag they
            // read as their numpad or left-hand twins.
            if (scan == 0 && (vk >= 0x21 && vk <= 0x28 || vk >= 0x2C && vk <= 0x2E || vk >= 0x5B && vk <= 0x5D
                || vk == 0x03 || vk == 0x6F || vk == 0x90 || vk == 0xA3 || vk == 0xA5)) flags |= KeyExtended;
            var input = new Input { Type = InputKeyboard };
            input.Data.Keyboard.Vk = vk;
            input.Data.Keyboard.Scan = scan;
            input.Data.Keyboard.Flags = flags;
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input)));
        }

        [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct Input { public int Type; public InputData Data; }
        [StructLayout(LayoutKind.Explicit)] private struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int Dx, Dy, MouseData, Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Vk, Scan; public int Flags, Time; public IntPtr Extra; }

        [DllImport("user32.dll")] private static extern int SendInput(int count, Input[] inputs, int size);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern short VkKeyScan(char c);
        [DllImport("user32.dll")] private static extern bool LockWorkStation();
        [DllImport("user32.dll")] private static extern bool BlockInput(bool block);
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    }
}
