/*
 * Runs each recursive remote delete as a small state machine. Start registers a job under its
 * logical id and a fresh cleanup id, then sends the listing request. HandleListing validates the
 * JSON listing and moves the job to the Files phase. HandleStatus accepts each confirmation for
 * the expected file index and sends the next removeFile; after the last file it sends
 * removeDirectory under the cleanup id. The confirmation for that id finishes the job. Every entry
 * point takes the sync lock, so the send and report callbacks run while it is held. CheckTimeouts
 * must be called periodically to fail jobs whose deadline passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services;

    // Runs one logical delete while expanded file actions are executing. The
    // protocol operation id routes unordered file results; the separate
    // cleanup id is only echoed in the directory removal result.
    internal sealed class RemoteDirectoryDeletion
    {
        /// <summary>
        /// Start refuses a new job once this many are active.
        /// </summary>
        internal const int MaximumJobs = 16;
        /// <summary>
        /// A listing with more entries than this is rejected as a whole.
        /// </summary>
        internal const int MaximumFiles = 10000;
        /// <summary>
        /// Cap on the summed length of all entry names in one listing, 1,048,576 characters.
        /// </summary>
        internal const int MaximumNameCharacters = 1 << 20;
        /// <summary>
        /// 16,777,216 characters; also passed to the serializer as its MaxJsonLength.
        /// </summary>
        internal const int MaximumJsonCharacters = 16 << 20;
        /// <summary>
        /// 120,000 ms, i.e. 2 minutes, counted in clock units, so clock must return milliseconds.
        /// Every send renews the deadline.
        /// </summary>
        internal const long ReplyTimeoutMilliseconds = 120000;
        /// <summary>
        /// Supplies cleanup ids; a value that is 0 or collides with any active id makes Start
        /// refuse.
        /// </summary>
        private readonly Func<int> nextId;
        /// <summary>
        /// Each send callback returns false when the command could not be sent; Send turns false,
        /// or an exception, into a failed job.
        /// </summary>
        private readonly Func<int, string, bool> list;
        private readonly Func<int, string, bool> removeDirectory;
        private readonly Func<int, string, int, bool> removeFile;
        private readonly Func<long> clock;
        /// <summary>
        /// Called as report(logical id, percent 0–100, status text, finished).
        /// </summary>
        private readonly Action<int, int, string, bool> report;
        /// <summary>
        /// When set, Start accepts only Windows-style roots, the listing must echo is_local as
        /// true, and the final confirmation must carry file number -1 instead of 0.
        /// </summary>
        private readonly bool isLocal;
        /// <summary>
        /// jobs is keyed by logical id and cleanup by cleanup id; both maps hold the same Job
        /// object, and Finish removes it from both.
        /// </summary>
        private readonly Dictionary<int, Job> jobs = new Dictionary<int, Job>();
        private readonly Dictionary<int, Job> cleanup = new Dictionary<int, Job>();
        private readonly object sync = new object();
        /// <summary>
        /// Once set by Close it is never cleared, so every entry point refuses from then on.
        /// </summary>
        private bool closed;
        private enum Phase { Listing, Files, Directory }

        /// <summary>
        /// Index is the next file awaiting confirmation. PrefixBytes is the UTF-8 size of Prefix,
        /// or -1. Names becomes null once the job finishes. LastProgress throttles progress
        /// reports.
        /// </summary>
        private sealed class Job
        {
            internal int Id; internal int CleanupId; internal int Index; internal int PrefixBytes;
            internal string Path; internal string Prefix; internal string[] Names;
            internal Phase Phase; internal long Deadline; internal long LastProgress;
        }

        internal int ActiveCount { get { lock (sync) return jobs.Count; } }
        /// <summary>
        /// Counts BeginReset calls without a matching EndReset; Start refuses while it is nonzero.
        /// </summary>
        private long pendingResets;

        /// <summary>
        /// Maps a cleanup id to its job's logical id and a logical id to itself; any unknown id
        /// gives 0. Cleanup ids are checked first.
        /// </summary>
        internal int LogicalId(int operationId)
        {
            lock (sync)
            {
                Job job;
                return cleanup.TryGetValue(operationId, out job)
                    ? job.Id : jobs.ContainsKey(operationId) ? operationId : 0;
            }
        }

        internal RemoteDirectoryDeletion(Func<int> nextId, Func<int, string, bool> list,
                                         Func<int, string, int, bool> removeFile,
                                         Func<int, string, bool> removeDirectory,
                                         Action<int, int, string, bool> report, Func<long> clock,
                                         bool isLocal = false)
        {
            // Every delegate is required; isLocal is the only optional argument.
            this.nextId = nextId ?? throw new ArgumentNullException("nextId");
            this.list = list ?? throw new ArgumentNullException("list");
            this.removeFile = removeFile ?? throw new ArgumentNullException("removeFile");
            this.removeDirectory = removeDirectory ?? throw new ArgumentNullException("removeDirectory");
            this.report = report ?? throw new ArgumentNullException("report");
            this.clock = clock ?? throw new ArgumentNullException("clock");
            this.isLocal = isLocal;
        }

        internal bool Start(int id, string path) { lock (sync) { return StartCore(id, path); } }
        private bool StartCore(int id, string path)
        {
            // Also rejects ids already in use as a logical or cleanup id, unsafe roots (see
            // SafeRoot), and, in local mode, non-Windows paths (&& binds tighter than ||).
            if (closed || pendingResets != 0 || id == 0 || jobs.Count >= MaximumJobs || jobs.ContainsKey(id) ||
                cleanup.ContainsKey(id) || !SafeRoot(path) || isLocal && !IsWindows(path)) return false;
            // When the cleanup id is rejected, nothing has been registered yet, so the refusal
            // leaves no state behind.
            int cleanupId = nextId(); if (cleanupId == 0 || cleanupId == id || jobs.ContainsKey(cleanupId) || cleanup.ContainsKey(cleanupId))
                return false;
            // The lease starts when the delete is accepted, before the listing
            // result. The bounded root preflight cannot stall behind listing.
            var job = new Job { Id = id, CleanupId = cleanupId, Path = path,
                Deadline = clock() + ReplyTimeoutMilliseconds };
            // Trailing separators are trimmed and exactly one separator matching the path style is
            // appended, e.g. '/srv/tmp//' becomes '/srv/tmp/'.
            job.Prefix = path.TrimEnd('/', '\\') + (IsWindows(path) ? "\\" : "/");
            // Can be -1 if the extra separator pushes the prefix past the limit; HandleListing
            // then rejects the listing at its first entry.
            job.PrefixBytes = RemoteFileActionBuilder.PathBytes(job.Prefix);
            // The job is registered before sending because Send only acts on a job that is still
            // the registered one for its id.
            jobs.Add(id, job); cleanup.Add(cleanupId, job);
            // Start returns true even when sending fails, since Send has then already finished the
            // job and reported the failure.
            Send(job, () => list(id, path)); return true;
        }

        /// <summary>
        /// Returns false when closed or when the id belongs to no job; otherwise true, meaning the
        /// message was consumed, even when it failed the job.
        /// </summary>
        internal bool HandleListing(int id, string json) { lock (sync) { return HandleListingCore(id, json); } }
        private bool HandleListingCore(int id, string json)
        {
            if (closed || !jobs.TryGetValue(id, out var job)) return false;
            // An immediate older lease can still have an already queued reply
            // for a recent operation that reused the bounded id. Only the one
            // listing phase may receive a duplicate; final cleanup replies
            // must still use their exact expected message and file number.
            if (job.Phase != Phase.Listing) return true;
            try {
                if (json == null || json.Length > MaximumJsonCharacters || !ValidJsonUnicode(json))
                    throw new ArgumentException();
                // RecursionLimit 16 bounds the nesting depth the serializer accepts.
                var deserializer = new JavaScriptSerializer { MaxJsonLength = MaximumJsonCharacters,
                    RecursionLimit = 16 };
                // The message must echo this job's id, its exact root path and the local mode,
                // have only_count false, and carry an entries array within MaximumFiles whose
                // length matches num_entries. Any number that does not deserialize as int fails.
                // Every mismatch throws and fails the job.
                if (!(deserializer.DeserializeObject(json) is Dictionary<string, object> message) ||
                    !message.TryGetValue("id", out var messageId) || !(messageId is int) || (int)messageId != id ||
                    !message.TryGetValue("path", out var rootPath) ||
                    !string.Equals(rootPath as string, job.Path, StringComparison.Ordinal) ||
                    !message.TryGetValue("is_local", out var local) || !(local is bool) ||
                    (bool)local != isLocal ||
                    !message.TryGetValue("only_count", out var counted) || !(counted is bool) ||
                    (bool)counted || !message.TryGetValue("entries", out var rawEntries) ||
                    !(rawEntries is object[] entries) || entries.Length > MaximumFiles ||
                    !message.TryGetValue("num_entries", out var number) ||
                    !(number is int) || (int)number != entries.Length) throw new ArgumentException();
                                // The root's style decides case-insensitive duplicate checks and
                                // the stricter Windows name rules.
                                bool windows = IsWindows(job.Path);
                // On Windows, '/' is replaced by '\' before a name is added, so 'a/b' and 'A\B'
                // count as the same entry.
                var names = new string[entries.Length]; var seen = new HashSet<string>(windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                long nameCharacters = 0;
                for (int i = 0; i < entries.Length; i++) {
                    // Each entry must be an object with a string name and an entry_type of 4, 5 or
                    // 2; anything else rejects the listing.
                    if (!(entries[i] is Dictionary<string, object> entry) || !entry.TryGetValue("name", out var name) ||
                        !(name is string) || !entry.TryGetValue("entry_type", out var kind) || !(kind is int) ||
                        (int)kind != 4 && (int)kind != 5 && (int)kind != 2)
                        throw new ArgumentException();
                    names[i] = (string)name;
                    nameCharacters += names[i].Length;
                    int encoded = RemoteFileActionBuilder.PathBytes(names[i]);
                    // Checks the running name total, name safety, uniqueness, encodability, and
                    // the full path size. Example: a 10-byte prefix plus a 131,063-byte name gives
                    // 131,073, which exceeds the 131,072-byte limit.
                    if (nameCharacters > MaximumNameCharacters ||
                        !SafeRelative(names[i], windows) ||
                        !seen.Add(windows ? names[i].Replace('/', '\\') : names[i]) ||
                        encoded < 0 || job.PrefixBytes < 0 || job.PrefixBytes + encoded >
                            RemoteFileActionBuilder.MaximumPathBytes) throw new ArgumentException();
                }
                // Names are stored only after every entry has passed.
                job.Names = names;
            } catch (ArgumentException) { Finish(job, "Ошибка: небезопасный или повреждённый список файлов.", false); return true; }
              catch (InvalidOperationException) { Finish(job, "Ошибка: повреждённый список файлов.", false); return true; }
            // An empty listing goes straight to the directory phase, because Advance finds no file
            // to send.
            job.Phase = Phase.Files; Advance(job); return true;
        }

        /// <summary>
        /// The id is the logical id for file results and the cleanup id for the directory result.
        /// </summary>
        internal bool HandleStatus(int id, int fileNumber, string error) { lock (sync) return HandleStatusCore(id, fileNumber, error); }
        private bool HandleStatusCore(int id, int fileNumber, string error)
        {
            if (closed) return false;
            bool final = cleanup.TryGetValue(id, out var job);
            if (!final && !jobs.TryGetValue(id, out job)) return false;
            // Replies for the wrong phase are consumed without effect; a file result arriving
            // while the job is still listing fails the job.
            if (final && job.Phase != Phase.Directory) return true;
            if (!final && job.Phase == Phase.Directory) return true;
            // Any error fails the whole job, and files already removed stay removed.
            if (error != null) { Finish(job, "Ошибка: " + error, false); return true; }
            // The directory result must carry -1 in local mode and 0 otherwise; any other number
            // fails the job.
            if (final) { if (fileNumber != (isLocal ? -1 : 0))
                    Finish(job, "Ошибка: неверное подтверждение удаления папки.", false);
                else Finish(job, "Готово", true);
            } else if (job.Phase == Phase.Files) {
                // Lower numbers repeat confirmed files and are ignored. Example: with Index 3,
                // number 2 is ignored, 4 fails the job, and 3 advances to file 4.
                if (fileNumber < job.Index) return true;
                if (fileNumber != job.Index) { Finish(job, "Ошибка: нарушен порядок подтверждений удаления.", false); return true; }
                job.Index++; Advance(job);
            } else Finish(job, "Ошибка: подтверждение получено до списка файлов.", false);
            return true;
        }

        /// <summary>
        /// Returns false for an unknown id; otherwise the job is reported as finished at its
        /// current progress.
        /// </summary>
        internal bool Cancel(int id) { lock (sync) return CancelCore(id); }
        private bool CancelCore(int id)
        {
            if (closed || !jobs.TryGetValue(id, out var job)) return false;
            // File-transfer JobError carries no file number, so Cancel cannot
            // distinguish an ordered confirmation from a current or late local
            // delete failure. Completed files remain intentionally non-rollbackable.
            Finish(job, "Отменено; уже отправленная операция может завершиться.", false); return true;
        }

        internal void CheckTimeouts() { lock (sync) CheckTimeoutsCore(); }
        /// <summary>
        /// Iterates over a copy because Finish removes entries from jobs, and changing a dictionary
        /// during enumeration throws.
        /// </summary>
        private void CheckTimeoutsCore() { if (closed) return; long now = clock();
            foreach (var job in jobs.Values.ToArray()) if (now >= job.Deadline) Finish(job,
                "Нет подтверждения удаления; возможны частичные изменения.", false); }
        /// <summary>
        /// Permanent: jobs are dropped without a final report and every later call is refused.
        /// </summary>
        internal void Close() { lock (sync) { closed = true; jobs.Clear(); cleanup.Clear(); } }
        /// <summary>
        /// Drops all jobs without reporting them, but still lets new jobs start.
        /// </summary>
        internal void Reset() { lock (sync) { jobs.Clear(); cleanup.Clear(); } }
        /// <summary>
        /// Like Reset, and it also blocks Start until a matching EndReset; nested calls are
        /// counted.
        /// </summary>
        internal void BeginReset() { lock (sync) { pendingResets++; jobs.Clear(); cleanup.Clear(); } }
        /// <summary>
        /// Extra calls never push the count below zero.
        /// </summary>
        internal void EndReset() { lock (sync) { if (pendingResets > 0) pendingResets--; } }

        private void Advance(Job job)
        {
            // Each step renews the deadline, so the timeout applies per reply rather than to the
            // whole delete.
            job.Deadline = clock() + ReplyTimeoutMilliseconds;
            if (job.Index < job.Names.Length) {
                long now = clock();
                // Progress is reported on the first file and then at most once per 1000 ms.
                // Example: 40 of 200 files gives 95×40/200 = 19 percent.
                if (job.Index == 0 || now - job.LastProgress >= 1000) {
                    job.LastProgress = now;
                    report(job.Id, Progress(job), "Удаление: " + job.Index + " / " + job.Names.Length, false);
                }
                // The full path is Prefix plus the listed name, and the file number is the current
                // Index.
                Send(job, () => removeFile(job.Id, job.Prefix + job.Names[job.Index], job.Index));
            } else { job.Phase = Phase.Directory; job.Names = new string[0];
                // A successful Empty directory reply may intentionally arrive
                // after this report and replace it without resetting this bar.
                report(job.Id, 95, "Ожидание подтверждения удаления папки", false);
                // Sent under the cleanup id, so its reply is routed through the cleanup map in
                // HandleStatus.
                Send(job, () => removeDirectory(job.CleanupId, job.Path)); }
        }

        /// <summary>
        /// Does nothing if the job has finished, or if its id now maps to a different job after a
        /// reset and reuse of that id.
        /// </summary>
        private void Send(Job job, Func<bool> send)
        {
            if (closed || !jobs.TryGetValue(job.Id, out var current) || !ReferenceEquals(current, job)) return;
            try { if (!send()) Finish(job, "Не удалось отправить команду удаления.", false); }
            catch (Exception) { Finish(job, "Ошибка отправки; результат операции может быть неизвестен.", false); }
        }

        /// <summary>
        /// Calling it again has no effect, because only the first Remove succeeds. Success reports
        /// 100; failure reports the progress reached so far.
        /// </summary>
        private void Finish(Job job, string status, bool success)
        {
            if (!jobs.Remove(job.Id)) return;
            cleanup.Remove(job.CleanupId);
            int value = success ? 100 : Progress(job); job.Names = null;
            report(job.Id, value, status, true);
        }
        /// <summary>
        /// Progress stays within 0–95 until the directory phase, which reports 95; only success
        /// reports 100.
        /// </summary>
        private static int Progress(Job job) { return job.Phase == Phase.Directory ? 95 : job.Names != null && job.Names.Length != 0 ? (int)(95L * job.Index / job.Names.Length) : 0; }
        /// <summary>
        /// Windows style means a leading backslash or a drive colon at index 1, as in 'C:\x'; '/x'
        /// is not Windows style.
        /// </summary>
        private static bool IsWindows(string path) { return path.StartsWith("\\", StringComparison.Ordinal) || path.Length > 1 && path[1] == ':'; }
        /// <summary>
        /// Accepts a backslash UNC path with at least server, share and one folder, a drive path
        /// with at least one folder, or (non-Windows only) an absolute '/' path with at least one
        /// component. Extended prefixes are unwrapped before the check; device paths, '//' forms
        /// and relative paths are refused, so 'C:\', '/' and a bare share can never be roots.
        /// Components after a drive must pass SafeRelative, and the drive itself is skipped because
        /// it contains ':'.
        /// </summary>
        internal static bool SafeRoot(string path)
        {
            if (string.IsNullOrEmpty(path) || RemoteFileActionBuilder.PathBytes(path) < 0 ||
                path.StartsWith("//", StringComparison.Ordinal)) return false;
            string normalized = path.Replace('\\', '/');
            if (normalized.StartsWith("//?/UNC/", StringComparison.OrdinalIgnoreCase))
                normalized = "//" + normalized.Substring(8);
            else if (normalized.StartsWith("//?/", StringComparison.Ordinal))
                normalized = normalized.Substring(4);
            if (normalized.StartsWith("//./", StringComparison.Ordinal)) return false;
            var parts = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            bool windows = IsWindows(path);
            if (!windows && path.IndexOf('\\') >= 0) return false;
            int start;
            if (normalized.StartsWith("//", StringComparison.Ordinal)) {
                if (parts.Length < 3) return false;
                start = 0;
            } else if (normalized.Length >= 3 &&
                       (normalized[0] >= 'A' && normalized[0] <= 'Z' ||
                        normalized[0] >= 'a' && normalized[0] <= 'z') &&
                       normalized[1] == ':' && normalized[2] == '/') {
                if (parts.Length < 2) return false;
                start = 1;
            } else if (normalized.StartsWith("/", StringComparison.Ordinal) && !windows) {
                if (parts.Length == 0) return false;
                start = 0;
            } else return false;
            return parts.Skip(start).All(part => SafeRelative(part, windows));
        }
        /// <summary>
        /// For every style this rejects empty names, a leading separator, NUL, any ':', and empty,
        /// '.' or '..' segments. Windows adds checks for a trailing dot or space, control
        /// characters, &lt;&gt;"|?*, and reserved device names.
        /// </summary>
        private static bool SafeRelative(string name, bool windows)
        {
            if (string.IsNullOrEmpty(name) || name[0] == '/' || name[0] == '\\' ||
                name.IndexOf('\0') >= 0 || name.IndexOf(':') >= 0) return false;
            foreach (var part in name.Split('/', '\\')) {
                if (part.Length == 0 || part == "." || part == "..") return false;
                if (windows && (part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.Any(c => c < ' ' || "<>\"|?*".IndexOf(c) >= 0))) return false;
                // The stem is the text before the first dot with trailing spaces removed, so
                // 'nul.txt' and 'Aux .log' are both refused on Windows; COM and LPT followed by
                // 1–9 or a superscript digit are refused too.
                string stem = part.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
                if (windows && (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                    stem == "CONIN$" || stem == "CONOUT$" ||
                    stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) ||
                                          stem.StartsWith("LPT", StringComparison.Ordinal)) &&
                    "123456789¹²³".IndexOf(stem[3]) >= 0)) return false;
            }
            return true;
        }
        internal static bool ValidJsonUnicode(string json)
        {
            for (int i = 0; i < json.Length; i++) {
                char ch = json[i];
                if (char.IsHighSurrogate(ch)) {
                    if (++i >= json.Length || !char.IsLowSurrogate(json[i])) return false;
                    continue;
                }
                if (char.IsLowSurrogate(ch)) return false;
                if (ch != '\\' || i + 1 >= json.Length) continue;
                ch = json[++i];
                if (ch != 'u') continue;
                if (!HexUnit(json, i + 1, out ch)) return false;
                i += 4;
                if (char.IsHighSurrogate(ch)) {
                    // Here i sits on the last hex digit of the first escape, so positions i+1 to
                    // i+6 must hold '\', 'u' and four hex digits.
                    if (i + 6 >= json.Length || json[i + 1] != '\\' || json[i + 2] != 'u' ||
                        !HexUnit(json, i + 3, out char low) || !char.IsLowSurrogate(low))
                        return false;
                    i += 6;
                } else if (char.IsLowSurrogate(ch)) return false;
            }
            return true;
        }
        /// <summary>
        /// Needs exactly four hex digits, in either case, starting at start; returns false when
        /// fewer than four characters remain.
        /// </summary>
        private static bool HexUnit(string json, int start, out char value)
        {
            int number = 0; value = '\0';
            if (start + 4 > json.Length) return false;
            for (int i = start; i < start + 4; i++) {
                char ch = json[i]; int digit = ch >= '0' && ch <= '9' ? ch - '0' :
                    ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;
                if (digit < 0) return false; number = number * 16 + digit;
            }
            value = (char)number; return true;
        }

    }
