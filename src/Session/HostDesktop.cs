using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalraVio.Session
{
    /// <summary>
    /// Video codecs by their VideoFrame field number (the codec id the viewer's decoder receives).
    /// </summary>
    internal enum SessionVideoCodec : uint { Vp9 = 6, H264 = 10, H265 = 11, Vp8 = 12, Av1 = 13 }

    /// <summary>What one desktop capture saw besides the pixels.</summary>
    internal sealed class HostCaptureObservation
    {
        internal int PointerX { get; set; }
        internal int PointerY { get; set; }
    }

    /// <summary>One monitor of the host desktop, in virtual-screen coordinates.</summary>
    internal sealed class HostDisplay
    {
        internal string Name { get; private set; }
        internal int X { get; private set; }
        internal int Y { get; private set; }
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal bool Primary { get; private set; }

        /// <summary>The monitors, primary first; none where there is no Windows desktop.</summary>
        internal static HostDisplay[] Enumerate()
        {
            var found = new List<HostDisplay>();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return found.ToArray();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, dc, rect, data) =>
            {
                var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (GetMonitorInfo(monitor, ref info))
                    found.Add(new HostDisplay
                    {
                        Name = info.Device, X = info.Left, Y = info.Top, Width = info.Right - info.Left,
                        Height = info.Bottom - info.Top, Primary = (info.Flags & 1) != 0
                    });
                return true;
            }, IntPtr.Zero);
            found.Sort((a, b) => b.Primary.CompareTo(a.Primary));
            return found.ToArray();
        }

        /// <summary>
        /// The sizes the monitor's driver offers, distinct, in the driver's order.
        /// </summary>
        internal List<Hbb.Resolution> Modes()
        {
            var modes = new List<Hbb.Resolution>();
            var mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
            for (int i = 0; EnumDisplaySettings(Name, i, ref mode); i++)
                if (!modes.Exists(m => m.Width == mode.PelsWidth && m.Height == mode.PelsHeight))
                    modes.Add(new Hbb.Resolution { Width = mode.PelsWidth, Height = mode.PelsHeight });
            return modes;
        }

        /// <summary>
        /// The size kept in the registry, which a dynamic change (<see cref="TryResize"/>) leaves
        /// as it was.
        /// </summary>
        internal Hbb.Resolution Registered()
        {
            var mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
            return EnumDisplaySettings(Name, -2, ref mode) ? new Hbb.Resolution { Width = mode.PelsWidth, Height = mode.PelsHeight }
                : new Hbb.Resolution { Width = Width, Height = Height };
        }

        /// <summary>
        /// Changes the monitor's size until the session restores it or Windows restarts; false when
        /// the driver refuses.
        /// </summary>
        internal bool TryResize(int width, int height)
        {
            var mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)) };
            if (!EnumDisplaySettings(Name, -1, ref mode)) return false;
            mode.PelsWidth = width;
            mode.PelsHeight = height;
            mode.Fields = 0x80000 | 0x100000;
            return ChangeDisplaySettingsEx(Name, ref mode, IntPtr.Zero, 0, IntPtr.Zero) == 0;
        }

        /// <summary>
        /// Returns every monitor to its registry size after <see cref="TryResize"/>.
        /// </summary>
        internal static void RestoreSizes() => ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);

        private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields, PositionX, PositionY, Orientation, FixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency, IcmMethod, IcmIntent, MediaType, DitherType,
                Reserved1, Reserved2, PanningWidth, PanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfo
        {
            public int Size, Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom, Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        }

        [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string device, ref DevMode devMode, IntPtr window, int flags, IntPtr parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string device, IntPtr devMode, IntPtr window, int flags, IntPtr parameter);
    }

    /// <summary>One GDI copy of a monitor as top-down BGRA rows without padding.</summary>
    internal static class HostDesktopStill
    {
        internal static bool TryCopy(HostDisplay display, out byte[] bgraPixels, out int width, out int height)
        {
            bgraPixels = null;
            width = display?.Width ?? 0;
            height = display?.Height ?? 0;
            if (width <= 0 || height <= 0) return false;
            try
            {
                using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        graphics.CopyFromScreen(display.X, display.Y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        bgraPixels = new byte[checked(width * height * 4)];
                        for (int row = 0; row < height; row++)
                            Marshal.Copy(data.Scan0 + row * data.Stride, bgraPixels, row * width * 4, width * 4);
                    }
                    finally { bitmap.UnlockBits(data); }
                }
                return true;
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception || error is ExternalException || error is ArgumentException)
            {
                return false;
            }
        }
    }

    internal static class WindowsElevation
    {
        internal static bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
