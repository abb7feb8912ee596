/*
 * Keeps the per-user Run registry value in step with the auto-start option. The value launches the
 * executable with --tray, plus -logs when the write-logs option is Y. ApplyConfigured reads the
 * options through the bridge and calls Apply. Apply writes or deletes the value and, when
 * disabling, also deletes a Startup-folder shortcut. Registry and file errors are logged and do
 * not propagate.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DalraVio.Client.Wpf.Services
{
    internal static class StartupRegistrationService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DalraVio";
        private const string OptionKey = "wpf-auto-start-on-login";
        internal const string WriteLogsOptionKey = "wpf-write-logs";
        private const string MigratedOptionKey = "wpf-auto-start-migrated-on";
        private const string StartupShortcutFileName = "DalraVio Tray.lnk";

        public static void ApplyConfigured(IMainWindowBridge bridge)
        {
            if (bridge == null || !bridge.IsAvailable)
            {
                return;
            }

            bool writeLogs = string.Equals(bridge.GetOption(WriteLogsOptionKey), "Y", StringComparison.OrdinalIgnoreCase);
            // Until the migrated flag is Y, the option is forced to Y and autostart is enabled
            // once. After that only an explicit N disables it, so a missing or empty option still
            // enables autostart.
            if (!string.Equals(bridge.GetOption(MigratedOptionKey), "Y", StringComparison.OrdinalIgnoreCase))
            {
                bridge.SetOption(OptionKey, "Y");
                bridge.SetOption(MigratedOptionKey, "Y");
                Apply(true, writeLogs);
                return;
            }

            Apply(!string.Equals(bridge.GetOption(OptionKey), "N", StringComparison.OrdinalIgnoreCase), writeLogs);
        }

        public static void Apply(bool enabled, bool writeLogs)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    // CreateSubKey opens or creates the key. A null result skips the update
                    // without logging.
                    if (key != null)
                    {
                        if (enabled)
                        {
                            key.SetValue(ValueName, RunValue(GetExecutablePath(), writeLogs), RegistryValueKind.String);
                        }
                        else
                        {
                            // Passing false means a missing value is not an error.
                            key.DeleteValue(ValueName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to update DalraVio autostart registration: " + ex.Message);
            }

            // This runs even when the registry update failed, so disabling still clears the
            // shortcut.
            if (!enabled)
            {
                RemoveStartupShortcut();
            }
        }

        internal static string RunValue(string executablePath, bool writeLogs)
        {
            // Example: path C:\Apps\Client.exe with writeLogs set gives "C:\Apps\Client.exe"
            // --tray -logs. The quotes keep a path containing spaces as one argument.
            string value = "\"" + executablePath + "\" --tray";
            if (writeLogs)
            {
                value += " -logs";
            }

            return value;
        }

        private static void RemoveStartupShortcut()
        {
            try
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (string.IsNullOrWhiteSpace(startup))
                {
                    return;
                }

                string shortcutPath = Path.Combine(startup, StartupShortcutFileName);
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to remove DalraVio Startup shortcut: " + ex.Message);
            }
        }

        private static string GetExecutablePath()
        {
            try
            {
                string path = Process.GetCurrentProcess().MainModule.FileName;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }
            }
            catch
            {
            }

            // Falls back to the assembly location when reading the process module throws or
            // returns a blank path.
            return typeof(StartupRegistrationService).Assembly.Location;
        }
    }
}
