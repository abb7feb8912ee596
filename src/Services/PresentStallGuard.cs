using System.Diagnostics;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Throttles frame presents while the UI thread is stalled. A dispatch wait or a present longer
    /// than StallMilliseconds opens a skip window of SkipMilliseconds in which new presents are
    /// dropped, so frame jobs do not pile up on a busy dispatcher. Safe to call from any thread.
    /// </summary>
    internal static class PresentStallGuard
    {
        private const int StallMilliseconds = 250;
        private const int SkipMilliseconds = 100;
        private static readonly long StallTicks = Stopwatch.Frequency * StallMilliseconds / 1000;
        private static readonly long SkipTicks = Stopwatch.Frequency * SkipMilliseconds / 1000;
        private static long _skipUntil;
        private static long _skipped;

        internal static bool ShouldSkipPresent()
        {
            return Stopwatch.GetTimestamp() < Interlocked.Read(ref _skipUntil);
        }

        internal static void NoteSkipped()
        {
            // One log line per 100 skipped presents keeps a long stall visible without flooding.
            if (Interlocked.Increment(ref _skipped) % 100 == 1)
            {
                WpfClientLog.Info("WPF frame present skipped while the UI thread is stalled. skipped=" + Interlocked.Read(ref _skipped));
            }
        }

        internal static void NoteQueueWait(long ticks) => NoteStall(ticks);

        internal static void NotePresentDuration(long ticks) => NoteStall(ticks);

        private static void NoteStall(long ticks)
        {
            if (ticks > StallTicks)
            {
                Interlocked.Exchange(ref _skipUntil, Stopwatch.GetTimestamp() + SkipTicks);
            }
        }
    }
}
