/*
 * Reference-counts incoming sessions in static state, so the display wake-lock holder "incoming"
 * is added when the first enabled session acquires and removed when the last one is disposed.
 * Sessions with the option turned off get an inactive instance whose disposal changes nothing.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Keeps the display awake while any accepted access session is connected.
    /// </summary>
    internal sealed class IncomingSessionWakeLockService : IDisposable
    {
        private const string KeepAwakeIncomingOptionKey = "keep-awake-during-incoming-sessions";

        private static readonly object Sync = new object();
        /// <summary>
        /// Number of active instances not yet disposed; read and changed only under Sync.
        /// </summary>
        private static int _activeCount;

        private readonly bool _active;
        private bool _disposed;

        private IncomingSessionWakeLockService(bool active)
        {
            _active = active;
        }

        internal static bool HasActive
        {
            get
            {
                lock (Sync)
                {
                    return _activeCount > 0;
                }
            }
        }

        public static IncomingSessionWakeLockService AcquireIfEnabled(
            ManagedRuntimeProfile profile)
        {
            // An inactive instance is still returned, so callers can dispose the result the same
            // way in both cases.
            if (!IsEnabled(profile))
            {
                return new IncomingSessionWakeLockService(false);
            }
            lock (Sync)
            {
                _activeCount++;
                if (_activeCount == 1)
                {
                    DisplayWakeLock.AddHolder("incoming");
                }
            }
            return new IncomingSessionWakeLockService(true);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set before the count changes, so a second Dispose cannot decrement twice.
            _disposed = true;
            if (!_active)
            {
                return;
            }
            lock (Sync)
            {
                if (_activeCount > 0)
                {
                    _activeCount--;
                }
                if (_activeCount == 0)
                {
                    DisplayWakeLock.RemoveHolder("incoming");
                }
            }
        }

        private static bool IsEnabled(ManagedRuntimeProfile profile)
        {
            try
            {
                // Enabled unless the option reads N in any letter case; a null profile or an empty
                // value leaves it enabled, and a read failure is logged and also treated as
                // enabled.
                return !string.Equals(
                    profile == null
                        ? string.Empty
                        : profile.GetOption(
                            DalraVio.Settings.SettingsSchema.Connection,
                            KeepAwakeIncomingOptionKey),
                    "N",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to read incoming wake lock option: " + ex.Message);
                return true;
            }
        }
    }
}
