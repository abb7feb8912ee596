using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Beta-only watch on the UI dispatcher: a probe posted every second logs how long the
    /// dispatcher took to run it, and slow measured handlers and video queue waits are logged too.
    /// </summary>
    internal sealed partial class UiDispatcherDiagnostics : IDisposable
    {
        private const long StallMilliseconds = 250;
        private const long SlowHandlerMilliseconds = 50;
        private static UiDispatcherDiagnostics? _current;
        private readonly Dispatcher _dispatcher;
        private readonly Timer _probe;
        private long _maxVideoWaitTicks;
        private int _probePending;

        private UiDispatcherDiagnostics(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _probe = new Timer(_ => Probe(), null, 1000, 1000);
        }

        internal static UiDispatcherDiagnostics? Current => _current;

        internal static UiDispatcherDiagnostics? Start(Dispatcher dispatcher)
        {
            if (dispatcher is null)
                return null;
            var diagnostics = new UiDispatcherDiagnostics(dispatcher);
            Interlocked.Exchange(ref _current, diagnostics)?.Dispose();
            WpfClientLog.Info("UI dispatcher diagnostics started.");
            return diagnostics;
        }

        /// <summary>
        /// Records the wait of a video frame queued at the given Stopwatch timestamp.
        /// </summary>
        internal void VideoQueueWait(long queuedAt)
        {
            var wait = Stopwatch.GetTimestamp() - queuedAt;
            long seen;
            while (wait > (seen = Interlocked.Read(ref _maxVideoWaitTicks))
                   && Interlocked.CompareExchange(ref _maxVideoWaitTicks, wait, seen) != seen)
            {
            }
        }

        internal void Measure(string name, Action action)
        {
            var started = Stopwatch.GetTimestamp();
            var cpu = CurrentThreadCpu();
            try
            {
                action();
            }
            finally
            {
                var ms = Milliseconds(Stopwatch.GetTimestamp() - started);
                if (ms >= SlowHandlerMilliseconds)
                    WpfClientLog.Info("UI dispatcher slow handler. " + name + ", ms=" + ms + ", cpu_ms=" + (cpu < 0 ? -1 : (CurrentThreadCpu() - cpu) / 10000));
            }
        }

        private void Probe()
        {
            // One probe at a time, so a stalled dispatcher is reported once, when it runs again.
            if (Interlocked.Exchange(ref _probePending, 1) == 1)
                return;
            var posted = Stopwatch.GetTimestamp();
            _dispatcher.BeginInvoke(new Action(() =>
            {
                var ms = Milliseconds(Stopwatch.GetTimestamp() - posted);
                var videoMs = Milliseconds(Interlocked.Exchange(ref _maxVideoWaitTicks, 0));
                if (ms >= StallMilliseconds || videoMs >= StallMilliseconds)
                    WpfClientLog.Info("UI dispatcher stall. probe_ms=" + ms + ", video_wait_ms=" + videoMs + ", process_cpu_ms=" + CurrentProcessCpu() / 10000);
                Interlocked.Exchange(ref _probePending, 0);
            }), DispatcherPriority.Normal);
        }

        private static long Milliseconds(long ticks) => ticks * 1000 / Stopwatch.Frequency;

        public void Dispose()
        {
            _probe.Dispose();
            Interlocked.CompareExchange(ref _current, null, this);
        }
    }
}
