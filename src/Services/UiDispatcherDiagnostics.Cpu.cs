using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// CPU-time readings for timing logs, in 100-nanosecond ticks; -1 when unavailable.
    /// </summary>
    internal sealed partial class UiDispatcherDiagnostics
    {
        internal static long CurrentProcessCpu()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess()) return process.TotalProcessorTime.Ticks;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException)
            {
                return -1;
            }
        }

        internal static long CurrentThreadCpu()
        {
            try
            {
                return GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user) ? kernel + user : -1;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return -1;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetThreadTimes(IntPtr thread, out long creation, out long exit, out long kernel, out long user);
    }
}
