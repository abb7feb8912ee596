using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace DalraVio.InstallPolicy
{
    internal static class InstallCutover
    {
        internal static string DefaultPerUserInstallFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalraVio");

        /// <summary>
        /// The folder a silent MSI install goes to: the given one as a full path, else the per-user
        /// default.
        /// </summary>
        internal static string ResolveSilentInstallFolder(string targetDirectory)
        {
            if (string.IsNullOrWhiteSpace(targetDirectory)) return DefaultPerUserInstallFolder;
            string full = Path.GetFullPath(targetDirectory.Trim());
            string root = Path.GetPathRoot(full);
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>The drive root (e.g. C:\) for MSI's ROOTDRIVE property.</summary>
        internal static string ResolveRootDrive(string installFolder) => Path.GetPathRoot(Path.GetFullPath(installFolder));
    }

    internal static class LegacyCleanup
    {
        private const string ExecutableName = "DalraVio.exe";

        /// <summary>
        /// Points the existing desktop, Start menu and startup shortcuts at the executable in
        /// installFolder.
        /// </summary>
        internal static void RewriteProductShortcuts(string installFolder)
        {
            string target = Path.Combine(installFolder, ExecutableName);
            string[] shortcuts =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DalraVio.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "DalraVio", "DalraVio.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "DalraVio Tray.lnk")
            };
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);
            foreach (string path in shortcuts.Where(File.Exists))
            {
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { installFolder });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
        }

        /// <summary>
        /// Kills the given process and every other process running from installFolder, except this
        /// one.
        /// </summary>
        internal static void ForceStopInstalledProduct(string installFolder, int pid)
        {
            string folder = InstallCutover.ResolveSilentInstallFolder(installFolder) + Path.DirectorySeparatorChar;
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == self) continue;
                        if (process.Id == pid || process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException)
                    {
                        // Exited already, or belongs to another session: nothing to stop.
                    }
                }
            }
        }

        /// <summary>
        /// Uninstalls, with msiexec, the other installed DalraVio products that live in
        /// installFolder.
        /// </summary>
        internal static void TryUninstallRelatedProducts(string installFolder, string keepProductCode)
        {
            string folder = InstallCutover.ResolveSilentInstallFolder(installFolder);
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (RegistryKey uninstall = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall == null) continue;
                foreach (string code in uninstall.GetSubKeyNames().Where(name => name.StartsWith("{", StringComparison.Ordinal)))
                using (RegistryKey product = uninstall.OpenSubKey(code))
                {
                    string name = product?.GetValue("DisplayName") as string ?? string.Empty;
                    string location = (product?.GetValue("InstallLocation") as string ?? string.Empty).Trim();
                    if (!name.StartsWith("DalraVio", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(code, keepProductCode, StringComparison.OrdinalIgnoreCase) || location.Length == 0 ||
                        !string.Equals(InstallCutover.ResolveSilentInstallFolder(location), folder, StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (Process msiexec = Process.Start(new ProcessStartInfo("msiexec.exe", "/x " + code + " /qn /norestart") { UseShellExecute = false }))
                        msiexec?.WaitForExit();
                }
            }
        }
    }

    internal static class UserDataReset
    {
        /// <summary>The account's DalraVio data folder (settings store and local state).</summary>
        internal static string DefaultRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraVio");

        /// <summary>
        /// Moves the data folder aside so the next start begins afresh; false when there was none
        /// or it could not be moved.
        /// </summary>
        internal static bool Reset(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return false;
                Directory.Move(root, root + ".reset-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
