/*
 * Buffers terminal events passed to Submit and delivers them through the dispatch callback in
 * small batches. Submit parses each JSON envelope and drops other generations and other terminals.
 * It decodes data payloads to bytes, merges small outputs into the tail entry and collapses lost
 * output into a single gap entry. A malformed envelope adds a fault entry and stops all further
 * intake. The scheduled flag keeps at most one Drain pending, and Drain slices large outputs into
 * 64 KiB pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>Bounded, coalesced UI delivery queue for terminal JSON events.</summary>
    internal sealed class TerminalEventInbox : IDisposable
    {
        internal const int MaximumQueuedBytes = 8 * 1024 * 1024, MaximumQueuedEvents = 128, MaximumControlChars = 16 * 1024;
        internal const int SliceBytes = 64 * 1024;
        private const int MaximumEnvelopeChars = 5783552;
        private sealed class Entry
        {
            /// <summary>
            /// Json is the envelope passed to deliver. Bytes holds Length valid bytes, of which
            /// Offset have already been delivered. Gap marks a gap entry so that consecutive gaps
            /// collapse.
            /// </summary>
            internal string Json; internal byte[] Bytes; internal int Length, Offset; internal bool Gap;
        }
        private readonly Action<Action> dispatch;
        private readonly Action<string, byte[], bool> deliver;
        private readonly int terminalId, generation;
        private readonly string dataJson, gapJson, faultJson;
        private bool scheduled, disposed, faulted;
        private int queuedBytes;
        private readonly object gate = new object();
        private readonly LinkedList<Entry> queue = new LinkedList<Entry>();

        internal TerminalEventInbox(int terminalId, int generation, Action<Action> dispatch, Action<string, byte[], bool> deliver)
        {
            this.terminalId = terminalId; this.generation = generation;
            this.dispatch = dispatch ?? throw new ArgumentNullException("dispatch");
            this.deliver = deliver ?? throw new ArgumentNullException("deliver");
            string id = terminalId.ToString(CultureInfo.InvariantCulture);
            // The three fixed envelopes are built once with the terminal id in invariant culture.
            // Data slices, gaps and faults therefore need no per-event JSON.
            dataJson = "{\"terminal_id\":" + id + ",\"type\":\"data\"}";
            gapJson = "{\"terminal_id\":" + id + ",\"type\":\"error\",\"output_gap\":true,\"message\":\"Часть вывода терминала пропущена: повреждённый пакет или переполнение очереди.\"}";
            faultJson = "{\"terminal_id\":" + id + ",\"type\":\"inbox-fault\"}";
        }

        internal int QueuedBytes { get { lock (gate) return queuedBytes; } }
        internal int QueuedEvents { get { lock (gate) return queue.Count; } }

        internal void Submit(int generation, string json)
        {
            bool schedule = false;
            lock (gate)
            {
                // Once faulted, the inbox ignores everything until disposal. Other generations are
                // dropped silently.
                if (disposed || faulted || generation != this.generation) return;
                if (json == null || json.Length > MaximumEnvelopeChars) { Fault(); }
                else
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumEnvelopeChars, RecursionLimit = 16 };
                    Dictionary<string, object> envelope = null;
                    try { envelope = serializer.Deserialize<Dictionary<string, object>>(json); }
                    catch (ArgumentException) { } catch (InvalidOperationException) { }
                    object value;
                    if (envelope == null || !envelope.TryGetValue("terminal_id", out value) || !(value is int)) Fault();
                    else
                    {
                        // Events for another terminal are dropped without queuing or scheduling.
                        if ((int)value != terminalId) return;
                        if (!envelope.TryGetValue("type", out value) || !(value is string)) Fault();
                        else
                        {
                            string type = (string)value;
                            if (type == "data")
                            {
                                object compressedValue;
                                // Bad or undecodable data only loses output, so it becomes a gap
                                // rather than a fault.
                                if (!envelope.TryGetValue("data", out value) || !(value is string)) Gap();
                                else if (!envelope.TryGetValue("compressed", out compressedValue) || !(compressedValue is bool)) Gap();
                                else
                                {
                                    byte[] bytes;
                                    if (!TerminalOutputDecoder.TryDecode((string)value, (bool)compressedValue, out bytes)) Gap();
                                    else if (bytes.Length != 0 && !TryAppend(bytes))
                                    {
                                        // New entries stop at 126. Past that point only a gap,
                                        // merged with any preceding gap, and a final fault can
                                        // join. The queue therefore never exceeds
                                        // MaximumQueuedEvents.
                                        if (queue.Count >= MaximumQueuedEvents - 2 || bytes.Length > MaximumQueuedBytes - queuedBytes) Gap();
                                        else
                                        {
                                            queue.AddLast(new Entry { Json = dataJson, Bytes = bytes, Length = bytes.Length });
                                            queuedBytes += bytes.Length;
                                        }
                                    }
                                }
                            }
                            else if (type == "opened" || type == "closed" || type == "error")
                            {
                                // Control events keep their original JSON and are never merged.
                                // When one is too long or the queue is full, the inbox faults.
                                if (json.Length > MaximumControlChars || queue.Count >= MaximumQueuedEvents - 2) Fault();
                                else queue.AddLast(new Entry { Json = json });
                            }
                            else return;
                        }
                    }
                }
                // Only the submit that finds no drain pending schedules one. dispatch is called
                // after the lock is released.
                if (!scheduled && queue.Count != 0) { scheduled = true; schedule = true; }
            }
            if (schedule) Schedule();
        }

        /// <summary>
        /// Merges into the tail only while the tail is a data entry under 64 KiB. All of the new
        /// bytes must fit within both the slice size and the byte budget. Otherwise the caller
        /// queues a new entry or a gap.
        /// </summary>
        private bool TryAppend(byte[] bytes)
        {
            var last = queue.Last;
            if (last == null) return false;
            Entry tail = last.Value;
            if (tail.Bytes == null || tail.Gap || tail.Length >= SliceBytes) return false;
            int capacity = SliceBytes - tail.Length;
            if (bytes.Length > capacity) return false;
            if (queuedBytes > MaximumQueuedBytes - bytes.Length) return false;
            int needed = checked(tail.Length + bytes.Length);
            if (tail.Bytes.Length < needed)
            {
                // The buffer doubles, or grows to exactly what is needed. For example, a 1000-byte
                // buffer holding 1000 bytes plus 500 incoming gives needed 1500 and a 2000-byte
                // buffer.
                long size = (long)tail.Bytes.Length << 1;
                if (size < needed) size = needed;
                var grown = new byte[size];
                Buffer.BlockCopy(tail.Bytes, 0, grown, 0, tail.Length);
                tail.Bytes = grown;
            }
            Buffer.BlockCopy(bytes, 0, tail.Bytes, tail.Length, bytes.Length);
            tail.Length = needed; queuedBytes += bytes.Length;
            return true;
        }

        private void Gap()
        {
            if (queue.Last == null || !queue.Last.Value.Gap) queue.AddLast(new Entry { Json = gapJson, Gap = true });
        }
        private void Fault() { faulted = true; queue.AddLast(new Entry { Json = faultJson }); }

        private void Schedule()
        {
            // If dispatch throws InvalidOperationException, the inbox disposes itself and its
            // queue is dropped.
            try { dispatch(Drain); }
            catch (InvalidOperationException) { Dispose(); }
        }

        private void Drain()
        {
            try
            {
                // Each dispatched call makes at most eight deliveries. The finally block schedules
                // another call while entries remain, even after deliver throws.
                for (int progress = 0; progress < 8; progress++)
                {
                    string json; byte[] bytes = null;
                    lock (gate)
                    {
                        if (disposed || queue.Count == 0) return;
                        Entry entry = queue.First.Value;
                        json = entry.Json;
                        if (entry.Bytes != null)
                        {
                            int count = Math.Min(SliceBytes, entry.Length - entry.Offset);
                            // Each slice is a fresh copy, so later appends into the tail buffer
                            // cannot change bytes already handed out.
                            bytes = new byte[count];
                            Buffer.BlockCopy(entry.Bytes, entry.Offset, bytes, 0, count);
                            entry.Offset += count;
                            // The byte budget is released only once the whole entry is delivered.
                            // A partly drained 4 MiB entry still counts in full.
                            if (entry.Offset == entry.Length) { queuedBytes -= entry.Length; queue.RemoveFirst(); }
                        }
                        else queue.RemoveFirst();
                    }
                    // deliver runs without gate held, and the last argument is always false here.
                    deliver(json, bytes, false);
                }
            }
            finally
            {
                bool more;
                lock (gate) { more = !disposed && queue.Count != 0; if (!more) scheduled = false; }
                if (more) Schedule();
            }
        }

        public void Dispose()
        {
            lock (gate) { disposed = true; queue.Clear(); queuedBytes = 0; }
        }
    }
}
