/*
 * Buffers log lines in memory and writes them from one background thread to logs/wpf-client.log
 * under the application base directory. Until beta participation is decided, lines go to a small
 * startup queue; ApplyBetaParticipation either moves them into the pending queue (beta) or
 * discards them. Producers enqueue under SyncRoot and signal Wake; the writer thread drains
 * batches, truncates the file when asked, and sets Drained once nothing is left, which is what
 * Flush waits on. All mutable state is guarded by SyncRoot, while the two events coordinate the
 * writer with producers and waiters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    internal static class WpfClientLog
    {
        // Bounded so a burst of traffic can never grow memory without limit.
        // Logging stays best effort instead of blocking a session.
        private const int MaxPendingLines = 8192;

        // Startup lines are held in memory only until participation is known.
        private const int MaxStartupLines = 256;
        /// <summary>
        /// The batch loop stops appending once the builder reaches this size, so a batch can
        /// overshoot by one line; the remaining lines go out on the next inner pass.
        /// </summary>
        private const int MaxBatchChars = 256 * 1024;
        private const int ExitFlushMilliseconds = 1000;
        private static readonly object SyncRoot = new object();
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly Queue<string> Startup = new Queue<string>();
        /// <summary>
        /// Auto-reset, so a Set that arrives while the writer is busy stays signaled; the next wait
        /// then returns at once, finds the queue empty and sets Drained.
        /// </summary>
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        /// <summary>
        /// Starts signaled because nothing is queued; reset whenever work is added, and set by the
        /// writer only when the queue is empty and no truncation is pending.
        /// </summary>
        private static readonly ManualResetEvent Drained = new ManualResetEvent(true);
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        private static Thread _writer;
        /// <summary>
        /// Counts lines refused because Pending was full; the writer reads and zeroes it, then
        /// appends one overflow line with the count.
        /// </summary>
        private static int _dropped;
        private static bool _isConfigured;
        private static bool _isEnabled;
        private static bool _betaFileStarted;
        private static bool _participationKnown;
        private static bool _resetFilePending;
        /// <summary>
        /// Set by --take-host; when beta turns on, it skips the truncation so the existing file
        /// keeps growing.
        /// </summary>
        private static bool _continueElevationJournal;

        internal static bool LoggingEnabled => IsEnabled();

        internal static bool CaptureStartupTiming
        {
            get
            {
                lock (SyncRoot)
                    // Startup capture occurs before persisted participation is
                    // known. Keep it bounded and memory-only until the decision
                    // arrives; beta writes it to the log file, non-beta discards it.
                    return !_participationKnown || _isEnabled;
            }
        }

        public static void Configure(string[] args)
        {
            lock (SyncRoot)
            {
                if (!_participationKnown)
                {
                    // Configure never turns logging on; only ApplyBetaParticipation does, and a
                    // decision already made is left alone.
                    _isEnabled = false;
                }
                if (args != null && Array.Exists(args, value => string.Equals(value, "--take-host", StringComparison.OrdinalIgnoreCase)))
                    _continueElevationJournal = true;
                _isConfigured = true;
            }
        }

        internal static void ApplyBetaParticipation(bool beta)
        {
            lock (SyncRoot)
            {
                _isConfigured = true;
                _participationKnown = true;
                _isEnabled = beta;
                // Only the first beta decision truncates the file and moves startup lines across;
                // later calls just update _isEnabled, and the Clear below discards startup lines
                // for non-beta.
                if (beta && !_betaFileStarted)
                {
                    _betaFileStarted = true;
                    // Re-entering SyncRoot here is fine because Monitor locks are reentrant, and
                    // _isEnabled is already true, so a reset is queued ahead of the moved lines.
                    if (!_continueElevationJournal) StartNewLogFile();
                    while (Startup.Count != 0) Pending.Enqueue(Startup.Dequeue());
                    if (Pending.Count != 0)
                    {
                        Drained.Reset();
                        // If the thread cannot start, the queued lines are dropped and Drained is
                        // set so Flush does not wait for work nobody will do.
                        if (_writer == null && !StartWriter())
                        {
                            Pending.Clear();
                            Drained.Set();
                        }
                    }
                }
                Startup.Clear();
            }
            Wake.Set();
        }

        internal static void Stop()
        {
            lock (SyncRoot)
            {
                // Marking participation known with logging off makes later Write calls return at
                // once; lines already pending still get the flush window to reach disk.
                _participationKnown = true;
                _isEnabled = false;
                Startup.Clear();
            }
            Flush(ExitFlushMilliseconds);
        }

        internal static void PrepareFullExit()
        {
            // The log is deleted only when logging was enabled, after Stop has flushed for up to a
            // second; if all three attempts fail, the file stays.
            if (!LoggingEnabled) return;
            Stop();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "wpf-client.log");
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try { File.Delete(path); break; }
                catch (IOException) { if (attempt < 2) Thread.Sleep(50); }
                catch (UnauthorizedAccessException) { if (attempt < 2) Thread.Sleep(50); }
            }
        }

        internal static void StartNewLogFile()
        {
            lock (SyncRoot)
            {
                if (!_isEnabled)
                    return;
                // The writer truncates on its next pass, before it appends that pass's batch.
                _resetFilePending = true;
                Drained.Reset();
                if (_writer == null && !StartWriter())
                {
                    _resetFilePending = false;
                    Drained.Set();
                    return;
                }
            }
            Wake.Set();
        }

        private static void ResetLogFile()
        {
            var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            var path = Path.Combine(directory, "wpf-client.log");
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    // FileMode.Create truncates an existing file or creates an empty one; the
                    // empty using block just closes the handle.
                    using (new FileStream(path, FileMode.Create)) { }
                    break;
                }
                catch (IOException) { if (attempt < 2) Thread.Sleep(50); }
                catch (UnauthorizedAccessException) { if (attempt < 2) Thread.Sleep(50); }
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        internal static long ProcessAgeMilliseconds()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    // Local wall-clock time minus process start; -1 if process details cannot be
                    // read.
                    return (long)(DateTime.Now - process.StartTime).TotalMilliseconds;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // Waits for the writer to drain, but never from the writer thread itself.
        internal static void Flush(int timeoutMilliseconds)
        {
            lock (SyncRoot)
            {
                // With no writer, nothing can be in flight, so there is nothing to wait for.
                if (_writer == null || ReferenceEquals(Thread.CurrentThread, _writer))
                    return;
            }
            // The wait result is ignored; on timeout this returns with lines possibly still
            // unwritten.
            Drained.WaitOne(timeoutMilliseconds);
        }

        private static void Write(string level, string message, Exception exception)
        {
            // Cheap early exit before formatting; the state is checked again under the lock
            // because the decision can change in between.
            if (!CaptureStartupTiming) return;
            string line;
            try { line = FormatLine(DateTime.Now, level, message, exception); }
            catch { return; } // never let a stray format value take the caller down
            lock (SyncRoot)
            {
                if (!_participationKnown)
                {
                    // Drops the oldest line when full, so the 256 most recent startup lines
                    // survive.
                    if (Startup.Count == MaxStartupLines) Startup.Dequeue();
                    Startup.Enqueue(line);
                    return;
                }
                if (!_isEnabled) return;
                // Unlike the startup queue, Pending refuses the newest line when full and counts
                // it.
                if (Pending.Count >= MaxPendingLines) { _dropped++; return; }
                Pending.Enqueue(line);
                Drained.Reset();
                if (_writer == null && !StartWriter())
                {
                    Pending.Clear();
                    Drained.Set();
                    return;
                }
            }
            Wake.Set();
        }

        private static string FormatLine(DateTime at, string level, string message, Exception exception)
        {
            // Gives a timestamp to the millisecond, the level in brackets, the message or an empty
            // string, then " | " and the exception's ToString when one is given.
            return string.Format(
                "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                at, level, message ?? string.Empty,
                exception != null ? " | " + exception : string.Empty);
        }

        private static bool StartWriter()
        {
            try
            {
                var thread = new Thread(WriterLoop) { IsBackground = true, Name = "DalraVio log writer" };
                thread.Start();
                // Assigned only after Start succeeds, so a failed start leaves _writer null and
                // the next producer tries again.
                _writer = thread;
                // Registered once, because _writer is never cleared and StartWriter only runs
                // while it is null.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Flush(ExitFlushMilliseconds);
                return true;
            }
            catch { return false; }
        }

        private static void WriterLoop()
        {
            var builder = new StringBuilder();
            while (true)
            {
                Wake.WaitOne();
                while (true)
                {
                    builder.Clear();
                    int dropped;
                    bool resetFile;
                    lock (SyncRoot)
                    {
                        if (Pending.Count == 0 && !_resetFilePending)
                        {
                            Drained.Set();
                            break;
                        }
                        // The reset flag is taken in the same lock as the batch, so truncation
                        // always precedes those lines.
                        resetFile = _resetFilePending;
                        _resetFilePending = false;
                        while (Pending.Count != 0 && builder.Length < MaxBatchChars)
                            builder.Append(Pending.Dequeue()).Append(Environment.NewLine);
                        dropped = _dropped;
                        _dropped = 0;
                    }
                    // Disk I/O happens outside the lock so producers are never blocked on the
                    // file.
                    if (resetFile) ResetLogFile();
                    if (dropped != 0)
                        builder.Append(FormatLine(DateTime.Now, "INFO", "WPF log queue overflow dropped=" + dropped, null)).Append(Environment.NewLine);
                    if (builder.Length != 0)
                        Append(builder.ToString());
                }
            }
        }

        private static void Append(string text)
        {
            // An IOException on the first two attempts is retried after 15 ms; a third IOException
            // or any other exception reaches the bare catch and the batch is lost.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(LogFilePath(directory), text, Utf8NoBom);
                    return;
                }
                catch (IOException) when (attempt < 2)
                {
                    // Retry briefly so a momentarily locked file does not silently lose active logs.
                    Thread.Sleep(15);
                }
                catch
                {
                    // Logging must never affect client availability.
                    return;
                }
            }
        }

        private static string LogFilePath(string logDirectory)
        {
            return Path.Combine(
                logDirectory,
                "wpf-client.log");
        }

        private static bool IsEnabled()
        {
            lock (SyncRoot)
            {
                // A read before Configure marks the class configured and keeps logging off.
                if (!_isConfigured)
                {
                    // Until configured, logging stays off.
                    _isEnabled = false;
                    _isConfigured = true;
                }
                return _isEnabled;
            }
        }
    }
}
