using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Keeps the system and display awake while any named holder ("incoming", "running") is
    /// present. SetThreadExecutionState is per thread, so one background thread owns the state and
    /// applies each change; callers never wait on Windows.
    /// </summary>
    internal static class DisplayWakeLock
    {
        private const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, int> Holders = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly AutoResetEvent Changed = new AutoResetEvent(false);
        private static Thread _owner;
        private static bool _pulse;

        internal static bool IsHeld { get { lock (Sync) return Holders.Count != 0; } }

        internal static void AddHolder(string name)
        {
            lock (Sync)
            {
                Holders.TryGetValue(name, out var count);
                Holders[name] = count + 1;
                Wake();
            }
        }

        internal static void RemoveHolder(string name)
        {
            lock (Sync)
            {
                if (!Holders.TryGetValue(name, out var count)) return;
                if (count > 1) Holders[name] = count - 1; else Holders.Remove(name);
                Wake();
            }
        }

        /// <summary>Resets the idle timers once more while the lock is held.</summary>
        internal static void Pulse()
        {
            lock (Sync) { _pulse = true; Wake(); }
        }

        private static void Wake()
        {
            if (_owner == null)
            {
                _owner = new Thread(Run) { IsBackground = true, Name = "DalraVio wake lock" };
                _owner.Start();
            }
            Changed.Set();
        }

        private static void Run()
        {
            bool applied = false;
            while (true)
            {
                Changed.WaitOne();
                bool held, pulse;
                lock (Sync) { held = Holders.Count != 0; pulse = _pulse; _pulse = false; }
                try
                {
                    if (held != applied || (held && pulse))
                        SetThreadExecutionState(held ? Continuous | SystemRequired | DisplayRequired : Continuous);
                    applied = held;
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    WpfClientLog.Info("Display wake lock is unavailable: " + ex.Message);
                }
            }
        }

        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    }
}
