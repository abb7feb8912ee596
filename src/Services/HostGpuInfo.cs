/*
 * Builds a one-line description of the installed display adapters' drivers from the registry, for
 * diagnostics. The walk runs once per process through a Lazy and is exposed as Current, though
 * Describe can also be called directly to walk again. Errors degrade to "unknown" instead of
 * propagating.
 */
using System;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace DalraVio.Client.Wpf.Services
{
    // Describes the display adapters' drivers for the diagnostic line. One bounded registry walk, done once
    // per process.
    internal static class HostGpuInfo
    {
        private const string DisplayClass =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// Lazy's default thread-safe mode runs Describe at most once, even if several threads read
        /// Current at the same time.
        /// </summary>
        private static readonly Lazy<string> current = new Lazy<string>(Describe);

        internal static string Current => current.Value;

        // Every video adapter's driver as "<name> driver=<version> date=<date>", separated by "; ".
        // Failure degrades to "unknown"; nothing depends on the answer.
        internal static string Describe()
        {
            var found = new StringBuilder();
            try
            {
                using (var display = Registry.LocalMachine.OpenSubKey(DisplayClass))
                {
                    if (display == null)
                    {
                        return "unknown";
                    }
                    foreach (var key in display.GetSubKeyNames())
                    {
                        // Only four-character subkey names starting with a digit, such as "0000",
                        // are treated as adapter entries; other subkeys are skipped.
                        if (key.Length != 4 || !char.IsDigit(key[0]))
                        {
                            continue;
                        }
                        try
                        {
                            using (var adapter = display.OpenSubKey(key))
                            {
                                var name = adapter?.GetValue("DriverDesc") as string;
                                // Entries without a driver description are skipped, and missing
                                // version or date values are written as "?".
                                if (string.IsNullOrEmpty(name))
                                {
                                    continue;
                                }
                                if (found.Length != 0)
                                {
                                    found.Append("; ");
                                }
                                found.Append(name)
                                    .Append(" driver=").Append(adapter.GetValue("DriverVersion") as string ?? "?")
                                    .Append(" date=").Append(adapter.GetValue("DriverDate") as string ?? "?");
                            }
                        }
                        catch (SecurityException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure outside a single adapter, such as opening the class key, ends the
                // walk and reports only the exception type name.
                return "unknown (" + error.GetType().Name + ")";
            }
            return found.Length == 0 ? "unknown" : found.ToString();
        }
    }
}
