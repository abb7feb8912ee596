using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Light or dark palette shared by every window: one resource dictionary, merged into each
    /// attached window, whose brushes are swapped in place so DynamicResource users follow a
    /// change. The choice is the local option "wpf-appearance" ("dark" or "light"); anything else
    /// follows Windows.
    /// </summary>
    internal static class ClientThemeService
    {
        private const string PreferenceOptionKey = "wpf-appearance";
        private static readonly ResourceDictionary Palette = new ResourceDictionary();
        private static IClientSettingsFacade? _settings;

        internal static event EventHandler? Changed;

        internal static bool IsDark { get; private set; }

        internal static void Start()
        {
            Apply(SystemPrefersDark());
        }

        internal static void BindSettings(IClientSettingsFacade settings)
        {
            _settings = settings;
            var mode = settings?.GetLocalOption(PreferenceOptionKey);
            Apply(mode == "dark" || mode != "light" && SystemPrefersDark());
        }

        internal static void SetPreference(string mode, bool persist)
        {
            if (persist)
                _settings?.SetLocalOption(PreferenceOptionKey, mode);
            Apply(string.Equals(mode, "dark", StringComparison.OrdinalIgnoreCase));
        }

        internal static void Attach(Window window)
        {
            if (!window.Resources.MergedDictionaries.Contains(Palette))
                window.Resources.MergedDictionaries.Add(Palette);
            window.SetResourceReference(Window.BackgroundProperty, "WindowBackgroundBrush");
            window.SetResourceReference(Window.ForegroundProperty, "WindowForegroundBrush");
        }

        /// <summary>
        /// Rounds a borderless window: Windows 11 rounds it through DWM; older Windows, which
        /// refuses that attribute, gets a rounded window region fitted to the current size (so
        /// callers apply it again when the size changes).
        /// </summary>
        internal static void ApplyRoundedFrame(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;
            var round = 2; // DWMWCP_ROUND
            try
            {
                if (DwmSetWindowAttribute(handle, 33, ref round, sizeof(int)) == 0) // DWMWA_WINDOW_CORNER_PREFERENCE
                    return;
                if (GetWindowRect(handle, out var bounds))
                    SetWindowRgn(handle, CreateRoundRectRgn(0, 0, bounds.Right - bounds.Left + 1, bounds.Bottom - bounds.Top + 1, 16, 16), true);
            }
            catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException)
            {
            }
        }

        private static void Apply(bool dark)
        {
            var changed = dark != IsDark || Palette.Count == 0;
            IsDark = dark;
            Set("WindowBackgroundBrush", dark ? "#202124" : "#F7F8FA");
            Set("WindowForegroundBrush", dark ? "#E8EAED" : "#1F2328");
            Set("FillSecondaryBrush", dark ? "#2D2F33" : "#ECEEF2");
            Set("AccentBrush", "#2F6FED");
            Set("AccentPressedBrush", "#1F4FB8");
            Set("OverlayFrostBrush", dark ? "#CC202124" : "#CCF7F8FA");
            Set("TextPrimaryBrush", dark ? "#E8EAED" : "#1F2328");
            Set("TextOnAccentBrush", "#FFFFFF");
            Set("AccentSoftBrush", dark ? "#332F6FED" : "#1F2F6FED");
            Set("StrokeTertiaryBrush", dark ? "#5F6368" : "#C4C9D2");
            Set("SettingsNavPlateBrush", dark ? "#2D2F33" : "#ECEEF2");
            Set("SettingsNavPlateStrokeBrush", dark ? "#3C4043" : "#D5D9E0");
            Set("ToolbarIconHoverBrush", dark ? "#FFFFFF" : "#1F2328");
            Set("ViewerTabSelectedBrush", dark ? "#3C4043" : "#DDE3EE");
            Set("ViewerToolbarStrokeBrush", dark ? "#5F6368" : "#C4C9D2");
            // The remote session's dialog card and toolbar are dark in both themes, so these are too.
            Set("IncomingDialogBrush", "#80000000");
            Set("TextSecondaryBrush", "#D3D3D3");
            Set("TextTertiaryBrush", "#9AA0A6");
            Set("ViewerMenuTickOnFillBrush", "#8AB4F8");
            Set("ToolbarGripBrush", "#BDC1C6");
            if (changed)
                Changed?.Invoke(null, EventArgs.Empty);
        }

        private static void Set(string key, string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            Palette[key] = brush;
        }

        private static bool SystemPrefersDark()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception error) when (error is System.Security.SecurityException || error is UnauthorizedAccessException)
            {
                return false;
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool GetWindowRect(IntPtr window, out Rect bounds);
        // The system owns the region once it is set, so it is not deleted here.
        [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr window, IntPtr region, [MarshalAs(UnmanagedType.Bool)] bool redraw);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);
    }
}
