/*
 * Reports recent crashes of the client executable from the Windows Application event log into the
 * client log, on a thread-pool thread. LogRecent queries the log newest-first and hands each
 * record to Describe. Describe returns a one-line summary only when the record names the
 * executable. The scan stops after MaxEvents reported records or at the first record id the marker
 * file already covers. ReadMarker and WriteMarker keep the highest record id read in a file under
 * local application data, and treat any read or write failure as "no marker", so such a failure
 * only makes crashes get reported again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IOException = System.IO.IOException;

namespace DalraVio.Client.Wpf.Services;

    /// <summary>
    /// Reads the Application event log for crash records of DalraVio.exe from the last 24 hours and
    /// writes at most MaxEvents of them to the client log, remembering the newest record id so a
    /// later run reports only newer crashes.
    /// </summary>
    internal static class ProcessCrashReport
    {
        /// <summary>
        /// Caps the records reported per run; records that Describe filters out do not count toward
        /// it.
        /// </summary>
        private const int MaxEvents = 5;
        /// <summary>
        /// Longest text Trim keeps before it appends an ellipsis.
        /// </summary>
        private const int MaxText = 600;
        /// <summary>
        /// XPath filter evaluated by the event log service: three providers, three event ids, and a
        /// window of 86,400,000 ms (24 h) measured back from now.
        /// </summary>
        private const string Query = "*[System[Provider[@Name='Application Error' or " +
            "@Name='Windows Error Reporting' or @Name='.NET Runtime'] and " +
            "(EventID=1000 or EventID=1001 or EventID=1026) and " +
            "TimeCreated[timediff(@SystemTime) <= 86400000]]]";
        /// <summary>
        /// The marker file holds one record id written as plain invariant digits.
        /// </summary>
        private static readonly string MarkerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalraVio", "crash-report-last.txt");

        /// <summary>
        /// Returns at once; the work runs on a pool thread, and any exception becomes one log line,
        /// because an exception escaping a pool work item would end the process.
        /// </summary>
        internal static void LogRecentAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { LogRecent(); }
                catch (Exception e) { WpfClientLog.Info(
                    "WPF crash report unavailable: " + e.GetType().Name +
                    ": " + e.Message); }
            });
        }

        private static void LogRecent()
        {
            int reported = 0;
            // 0 means nothing has been reported yet, or the marker could not be read.
            long marker = ReadMarker();
            long newest = 0;
            var query = new EventLogQuery("Application", PathType.LogName, Query);
            // Newest-first order is required: the loop stops at the first already-reported id,
            // which is only correct if every newer id came before it.
            query.ReverseDirection = true;
            using (var reader = new EventLogReader(query))
            {
                for (EventRecord record = reader.ReadEvent();
                     record != null && reported < MaxEvents;
                     record = reader.ReadEvent())
                {
                    // Each record is disposed after use, including records that are skipped or
                    // that end the loop through break.
                    using (record)
                    {
                        // A record without an id counts as 0, which always ends the scan at the
                        // check below.
                        long id = record.RecordId ?? 0L;
                        // Only the first record read can still see newest as 0. If even the newest
                        // id is below the marker, the stored id cannot belong to this log's
                        // numbering, so it is dropped and the whole 24 h window becomes eligible
                        // again.
                        if (newest == 0 && id < marker) marker = 0;
                        // The newest id is tracked even for records Describe skips, so unrelated
                        // records are not scanned again next run.
                        newest = Math.Max(newest, id);
                        // Example: with marker 500 and records read as 520, 510, 500, records 520
                        // and 510 are described, 500 stops the loop, and 520 is saved.
                        if (id <= marker) break;
                        // A null result means the record is not about the executable.
                        string text = Describe(record);
                        if (text == null) continue;
                        reported++;
                        WpfClientLog.Info(string.Format(CultureInfo.InvariantCulture,
                            "WPF crash report time={0:yyyy-MM-dd HH:mm:ss.fff} " +
                            "provider={1} id={2} {3}",
                            record.TimeCreated, record.ProviderName,
                            record.Id, text));
                    }
                }
            }
            // The marker is written only when something newer than it was read; a marker reset to
            // 0 is replaced by the newest id.
            if (newest > marker) WriteMarker(newest);
            // The two messages tell "nothing found in the window" apart from "nothing after the
            // saved id".
            if (reported == 0)
                WpfClientLog.Info(marker == 0
                    ? "WPF crash report: no DalraVio.exe crash in the last 24 h."
                    : "WPF crash report: no new DalraVio.exe crash in the last 24 h " +
                      "(reported up to record=" + marker.ToString(CultureInfo.InvariantCulture) + ").");
        }

        /// <summary>
        /// Returns 0 when the file is missing, cannot be read, or holds anything but plain digits
        /// after trimming (NumberStyles.None rejects signs and inner spaces). Other exception types
        /// reach the handler in LogRecentAsync.
        /// </summary>
        private static long ReadMarker()
        {
            try
            {
                long value;
                return File.Exists(MarkerPath) &&
                    long.TryParse(File.ReadAllText(MarkerPath).Trim(),
                        NumberStyles.None, CultureInfo.InvariantCulture, out value)
                    ? value : 0;
            }
            catch (Exception e) when (e is IOException ||
                                      e is UnauthorizedAccessException) { return 0; }
        }

        /// <summary>
        /// Creates the folder first. IO and access failures are swallowed and the old marker stays,
        /// so the same crashes may be reported again on the next run.
        /// </summary>
        private static void WriteMarker(long id)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                File.WriteAllText(MarkerPath, id.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is IOException ||
                                      e is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns null when the record is not about DalraVio.exe. 1000 is read by property
        /// position, 1001 by joining all non-empty properties with '|', anything else by its
        /// rendered message.
        /// </summary>
        private static string Describe(EventRecord record)
        {
            // Properties come in the event's own order, and the indexes used below depend on that
            // order.
            IList<EventProperty> values = record.Properties;
            // A 1000 record with fewer than 8 properties falls through to the rendered-message
            // path at the end.
            if (record.Id == 1000 && values.Count >= 8)
            {
                // Property 0 must equal the executable name exactly, ignoring case; a crash of any
                // other program returns null.
                if (!IsDalraVio(Value(values, 0))) return null;
                // Properties 8 and 11 are optional and print as '?' when absent. Properties 6 and
                // 7 go through Hex because the format string already writes the 0x prefix.
                return string.Format(CultureInfo.InvariantCulture,
                    "app_version={0} module={1} module_version={2} exception=0x{3} " +
                    "offset=0x{4} pid={5} module_path={6}",
                    Value(values, 1), Value(values, 3), Value(values, 4),
                    Hex(values[6].Value), Hex(values[7].Value),
                    values.Count > 8 ? Value(values, 8) : "?",
                    values.Count > 11 ? Value(values, 11) : "?");
            }
            if (record.Id == 1001)
            {
                var all = new System.Text.StringBuilder();
                for (int i = 0; i < values.Count; i++)
                {
                    string v = Value(values, i);
                    // Empty properties are dropped so that no '||' appears in the joined text.
                    if (v.Length == 0) continue;
                    if (all.Length != 0) all.Append('|');
                    all.Append(v);
                }
                string text = all.ToString();
                // The match is a case-insensitive substring anywhere in the joined text.
                if (text.IndexOf("DalraVio.exe", StringComparison.OrdinalIgnoreCase) < 0)
                    return null;
                return "wer=" + Trim(text);
            }
            // FormatDescription can return null; that is treated as empty text, so the record is
            // skipped.
            string message = record.FormatDescription() ?? "";
            if (message.IndexOf("DalraVio.exe", StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            // Line breaks become spaces so that each report stays on one log line.
            return "text=" + Trim(message.Replace("\r", " ").Replace("\n", " "));
        }

        private static bool IsDalraVio(string name)
        {
            return string.Equals(name, "DalraVio.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Formats with the invariant culture; a null value becomes an empty string.
        /// </summary>
        private static string Value(IList<EventProperty> values, int index)
        {
            return Convert.ToString(values[index].Value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// int and uint become 8 zero-padded hex digits, and a negative int shows its
        /// two's-complement bits (-1 gives ffffffff). long and ulong are written without padding.
        /// Any other value is converted to text and loses a leading 0x or 0X.
        /// </summary>
        private static string Hex(object value)
        {
            if (value is uint) return ((uint)value).ToString("x8", CultureInfo.InvariantCulture);
            if (value is int) return ((int)value).ToString("x8", CultureInfo.InvariantCulture);
            if (value is ulong) return ((ulong)value).ToString("x", CultureInfo.InvariantCulture);
            if (value is long) return ((long)value).ToString("x", CultureInfo.InvariantCulture);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
        }

        private static string Trim(string text)
        {
            // Example: 700 characters become the first 600 followed by '…'.
            return text.Length <= MaxText ? text : text.Substring(0, MaxText) + "…";
        }

    }
