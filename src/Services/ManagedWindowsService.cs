using System;
using System.Diagnostics;
using System.IO;
using DalraVio.InstallPolicy;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Once per product version, repairs the installed DalraVio Windows service through sc.exe:
    /// automatic start, and started. The program ships no service of its own, so a missing service
    /// or a refused change is only logged and tried again on the next start.
    /// </summary>
    internal static class ManagedWindowsService
    {
        private const string ServiceName = "DalraVio";
        private const int AlreadyRunning = 1056;

        internal static void TryEnsureInstalledOnce()
        {
            var marker = Path.Combine(UserDataReset.DefaultRoot, "service-checked-" + ClientProductInfo.Version);
            try
            {
                if (File.Exists(marker))
                    return;
                var config = RunSc("config " + ServiceName + " start= auto");
                var start = config == 0 ? RunSc("start " + ServiceName) : config;
                if (start != 0 && start != AlreadyRunning)
                {
                    WpfClientLog.Info("DalraVio Windows service not repaired. sc_exit=" + start);
                    return;
                }
                Directory.CreateDirectory(UserDataReset.DefaultRoot);
                File.WriteAllText(marker, ClientProductInfo.Version);
                WpfClientLog.Info("DalraVio Windows service set to start automatically and started.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.ComponentModel.Win32Exception)
            {
                WpfClientLog.Info("DalraVio Windows service check failed: " + error.Message);
            }
        }

        private static int RunSc(string arguments)
        {
            using (var sc = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (sc is null || !sc.WaitForExit(15000))
                    return -1;
                return sc.ExitCode;
            }
        }
    }
}
