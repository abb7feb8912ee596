using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The inbound Windows Firewall rule that lets peers reach this program directly (P2P): one
    /// allow rule for this executable, any protocol and port, read and written with netsh
    /// advfirewall. The state is cached because the main window asks for it every second.
    /// </summary>
    internal static class WindowsFirewallStatusService
    {
        internal const string RuleName = "DalraVio";
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);
        private static readonly object Gate = new object();
        private static readonly object RepairGate = new object();
        private static bool _portsOpen;
        private static DateTime _checkedUtc = DateTime.MinValue;
        private static int _refreshing;
        private static bool _elevationDeclined;

        internal static void StartPortCache() => RefreshInBackground();

        internal static bool AreCurrentProcessPortsOpen()
        {
            lock (Gate)
            {
                if (DateTime.UtcNow - _checkedUtc > CacheLifetime)
                    RefreshInBackground();
                return _portsOpen;
            }
        }

        /// <summary>
        /// Adds the rule when this process is elevated; otherwise asks once per run, through UAC,
        /// for an elevated copy of the program started with --repair-firewall.
        /// </summary>
        internal static bool TryEnsureCurrentProcessPortsOpen()
        {
            // One repair at a time, so the startup preflight and a session's repair never prompt
            // twice.
            lock (RepairGate)
                return EnsureOpen();
        }

        private static bool EnsureOpen()
        {
            if (Refresh())
                return true;
            if (WindowsElevation.IsElevated())
                return AddRule();
            if (_elevationDeclined)
                return false;
            try
            {
                using (var repair = Process.Start(new ProcessStartInfo(ExecutablePath(), "--repair-firewall") { UseShellExecute = true, Verb = "runas" }))
                {
                    if (repair is null)
                        return false;
                    repair.WaitForExit();
                }
            }
            catch (Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                // The user declined the UAC prompt: not asked again in this run.
                _elevationDeclined = true;
                return false;
            }
            return Refresh();
        }

        /// <summary>The --repair-firewall route: true when the rule stands afterwards.</summary>
        internal static bool TryOpenCurrentProcessPortsIfElevated(bool showPrompt)
        {
            var opened = Refresh() || WindowsElevation.IsElevated() && AddRule();
            if (!opened && showPrompt)
                MessageBox.Show("Не удалось открыть порты DalraVio в брандмауэре Windows. Запустите DalraVio от имени администратора.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return opened;
        }

        private static bool AddRule()
        {
            // A rule of the same name for an older install path is replaced, not added beside it.
            Netsh("advfirewall firewall delete rule name=\"" + RuleName + "\"", out _);
            Netsh("advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow enable=yes profile=any program=\"" + ExecutablePath() + "\"", out _);
            return Refresh();
        }

        private static bool Refresh()
        {
            // netsh's text is localized, so only its exit code and the program path are read.
            var open = Netsh("advfirewall firewall show rule name=\"" + RuleName + "\" dir=in verbose", out var output) == 0
                       && output.IndexOf(ExecutablePath(), StringComparison.OrdinalIgnoreCase) >= 0;
            lock (Gate)
            {
                _portsOpen = open;
                _checkedUtc = DateTime.UtcNow;
            }
            return open;
        }

        private static void RefreshInBackground()
        {
            if (Interlocked.Exchange(ref _refreshing, 1) == 1)
                return;
            Task.Run(() =>
            {
                try { Refresh(); }
                catch (Exception error) { WpfClientLog.Info("Firewall state check failed: " + error.Message); }
                finally { Interlocked.Exchange(ref _refreshing, 0); }
            });
        }

        private static int Netsh(string arguments, out string output)
        {
            output = string.Empty;
            try
            {
                using (var netsh = Process.Start(new ProcessStartInfo("netsh.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    if (netsh is null)
                        return -1;
                    output = netsh.StandardOutput.ReadToEnd();
                    return netsh.WaitForExit(15000) ? netsh.ExitCode : -1;
                }
            }
            catch (Win32Exception error)
            {
                WpfClientLog.Info("netsh could not run: " + error.Message);
                return -1;
            }
        }

        private static string ExecutablePath()
        {
            using (var process = Process.GetCurrentProcess())
                return process.MainModule.FileName;
        }
    }
}
