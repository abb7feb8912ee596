using System;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Keeps the display awake while an outgoing session or file transfer window is open. Each
    /// instance holds one "outgoing" reference on DisplayWakeLock until it is disposed.
    /// </summary>
    internal sealed class OutgoingSessionWakeLockService : IDisposable
    {
        private const string OptionKey = "keep-awake-during-outgoing-sessions";
        private int _disposed;

        private OutgoingSessionWakeLockService()
        {
            DisplayWakeLock.AddHolder("outgoing");
        }

        /// <summary>
        /// Returns null when the option is "N" (any case). A missing option or a bridge that
        /// cannot be read counts as enabled, as the settings panel shows it.
        /// </summary>
        internal static OutgoingSessionWakeLockService AcquireIfEnabled(DalraVioSessionBridge bridge)
        {
            string value;
            try
            {
                value = bridge?.GetOption(OptionKey) ?? string.Empty;
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to read outgoing wake lock option: " + ex.Message);
                value = string.Empty;
            }
            return string.Equals(value, "N", StringComparison.OrdinalIgnoreCase) ? null : new OutgoingSessionWakeLockService();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisplayWakeLock.RemoveHolder("outgoing");
            }
        }
    }
}
