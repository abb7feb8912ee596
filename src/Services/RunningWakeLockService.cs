/*
 * Keeps one "running" holder on DisplayWakeLock in step with the keep-awake option. Refresh adds
 * or removes the holder when the option and the _held flag disagree. Release drops the holder
 * whatever the option says. TryReapply pulses the lock while anything holds it. Because _held is
 * guarded by Sync, repeated calls never stack holders.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>Holds the host display awake while the option is enabled, until this client releases it.</summary>
    internal static class RunningWakeLockService
    {
        internal const string OptionKey = "keep-awake-while-running";

        private static bool _held;

        /// <summary>
        /// The option is read before the lock is taken and then compared with _held. For example,
        /// two calls in a row with "Y" add the holder once, and the second call returns early.
        /// </summary>
        internal static void Refresh(IClientSettingsFacade settings)
        {
            var enabled = IsEnabled(settings);
            lock (Sync)
            {
                if (enabled == _held) return;
                if (enabled)
                {
                    DisplayWakeLock.AddHolder("running");
                    _held = true;
                }
                else
                {
                    DisplayWakeLock.RemoveHolder("running");
                    _held = false;
                }
            }
        }

        internal static bool TryReapply()
        {
            lock (Sync)
            {
                if (!_held && !DisplayWakeLock.IsHeld) return false; // never asserted
            }

            // Pulse runs outside the lock. The result is true whenever this service or some other
            // holder keeps the lock.
            DisplayWakeLock.Pulse();
            return true;
        }

        internal static void Release()
        {
            lock (Sync)
            {
                if (!_held) return;
                DisplayWakeLock.RemoveHolder("running");
                _held = false;
            }
        }

        private static readonly object Sync = new object();

        private static bool IsEnabled(IClientSettingsFacade settings)
        {
            try
            {
                return string.Equals(settings == null ? string.Empty : settings.GetOption(OptionKey), "Y", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to read running wake lock option: " + ex.Message);
                return false;
            }
        }
    }
}
