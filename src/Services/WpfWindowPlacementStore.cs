using System;
using System.Globalization;
using System.IO;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Saves the viewer toolbar position for this user as one line "left;top;centered" in
    /// %LocalAppData%\DalraVio\viewer-toolbar.txt. A missing or malformed file reads as no
    /// placement.
    /// </summary>
    internal static class WpfWindowPlacementStore
    {
        private static readonly string ToolbarPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalraVio", "viewer-toolbar.txt");

        internal static bool TryReadToolbar(out double left, out double top, out bool centered)
        {
            left = top = 0d;
            centered = false;
            try
            {
                if (!File.Exists(ToolbarPath)) return false;
                var parts = File.ReadAllText(ToolbarPath).Trim().Split(';');
                return parts.Length == 3
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
                    && bool.TryParse(parts[2], out centered)
                    && !double.IsNaN(left) && !double.IsInfinity(left) && !double.IsNaN(top) && !double.IsInfinity(top);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                WpfClientLog.Info("WPF toolbar placement could not be read: " + ex.Message);
                return false;
            }
        }

        internal static void SaveToolbar(double left, double top, bool centered)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ToolbarPath));
                File.WriteAllText(ToolbarPath, string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", left, top, centered));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                WpfClientLog.Info("WPF toolbar placement could not be saved: " + ex.Message);
            }
        }
    }
}
