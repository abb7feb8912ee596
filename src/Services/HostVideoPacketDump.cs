/*
 * Captures the opening packets of a host video stream into a raw file in a logs folder beside the
 * application, and logs a short breakdown of the first few. Each Append writes one packet: the
 * file is opened on the first packet and closed once the count reaches the limit, after which the
 * instance ignores further data. A static lock and a path-keyed table are shared by all instances,
 * so only one dump writes a given file at a time, and a newer dump on the same path closes the
 * older one first. Describe splits packets on Annex B start codes and reports NAL unit types and
 * parameter-set bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class HostVideoPacketDump
    {
        /// <summary>
        /// Only packets 1 to 3 of each dump are described in the log; later packets are written
        /// without a log line.
        /// </summary>
        private const int SummaryPackets = 3;
        /// <summary>
        /// Caps the hex printed for each parameter set, so a 200-byte SPS shows only its first 64
        /// bytes.
        /// </summary>
        private const int MaxHexBytes = 64;

        private static readonly object Gate = new object();
        /// <summary>
        /// Maps a file path, compared case-insensitively, to the dump that has it open; an entry
        /// exists only while that dump's file is open, and the table is read and changed only under
        /// Gate.
        /// </summary>
        private static readonly Dictionary<string, HostVideoPacketDump> Writing = new Dictionary<string, HostVideoPacketDump>(StringComparer.OrdinalIgnoreCase);
        private readonly string path;
        private readonly int limit;
        private readonly bool hevc;
        private readonly string label;
        private FileStream file;
        private int packets;
        private long bytes;
        /// <summary>
        /// Set both on failure and on a normal close; once set, Append returns at once, so an
        /// instance produces at most one file.
        /// </summary>
        private bool failed;

        internal HostVideoPacketDump(string path, int limit, bool hevc)
        {
            this.path = path;
            this.limit = limit;
            this.hevc = hevc;
            label = hevc ? "H.265" : "H.264";
        }

        internal static HostVideoPacketDump CreateH264(int limit)
        {
            return Create("h264-host-dump.h264", limit, false);
        }

        internal static HostVideoPacketDump CreateH265(int limit)
        {
            return Create("h265-host-dump.h265", limit, true);
        }

        private static HostVideoPacketDump Create(string name, int limit, bool hevc)
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            return new HostVideoPacketDump(Path.Combine(directory, name), limit, hevc);
        }

        internal void Append(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            // One static lock covers every instance, because the Writing table and the handoff of
            // a path between dumps span instances.
            lock (Gate)
            {
                if (failed)
                {
                    return;
                }
                try
                {
                    if (file == null)
                    {
                        HostVideoPacketDump previous;
                        // Another dump still writing this path is closed, with its summary tagged
                        // partial=1, before FileMode.Create truncates the file for this one.
                        if (Writing.TryGetValue(path, out previous) && !object.ReferenceEquals(previous, this))
                        {
                            previous.Close(" partial=1");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // FileShare.Read lets the file be opened for reading while it is still
                        // being written.
                        file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                        Writing[path] = this;
                    }
                    file.Write(data, 0, data.Length);
                    packets++;
                    bytes += data.Length;
                    if (packets <= SummaryPackets)
                    {
                        WpfClientLog.Info("WPF host " + label + " packet " + Describe(packets, data, hevc));
                    }
                    // With a limit of 100, the 100th packet closes the file; a limit of zero or
                    // less closes it right after the first packet.
                    if (packets >= limit)
                    {
                        Close(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // On any error the dump stops for good: the stream is released, and the table
                    // entry is removed only if it still points at this instance, so another dump's
                    // claim on the path is not dropped.
                    failed = true;
                    WpfClientLog.Error("WPF host " + label + " dump failed path=" + path, ex);
                    try { if (file != null) file.Dispose(); } catch { }
                    file = null;
                    HostVideoPacketDump current;
                    if (Writing.TryGetValue(path, out current) && object.ReferenceEquals(current, this))
                    {
                        Writing.Remove(path);
                    }
                }
            }
        }

        private void Close(string suffix)
        {
            // Both callers reach this with the file open: Append right after a write, and a
            // takeover through Writing, which lists a dump only while its file is open.
            file.Dispose();
            file = null;
            failed = true;
            Writing.Remove(path);
            WpfClientLog.Info(string.Format(CultureInfo.InvariantCulture, "WPF host {0} dump written path={1} packets={2} bytes={3}{4}", label, path, packets, bytes, suffix));
        }

        /// <summary>
        /// Builds one line: index, total length, the first 16 bytes in hex, each NAL unit as
        /// type:length, then the hex of every parameter set. For H.264 data 00 00 00 01 67 ..., the
        /// unit starts at offset 4 and its header 0x67 masks to type 7, printed as sps. The data
        /// must not be null.
        /// </summary>
        internal static string Describe(int index, byte[] data, bool hevc)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(CultureInfo.InvariantCulture, "index={0} bytes={1} head={2} nals=", index, data.Length, Hex(data, 0, Math.Min(16, data.Length)));
            List<KeyValuePair<int, int>> nals = SplitAnnexB(data);
            if (nals.Count == 0)
            {
                builder.Append("none(no-start-code)");
            }
            for (int i = 0; i < nals.Count; i++)
            {
                if (i != 0) builder.Append(',');
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0}:{1}", NalType(data[nals[i].Key], hevc), nals[i].Value);
            }
            foreach (KeyValuePair<int, int> nal in nals)
            {
                int type = NalType(data[nal.Key], hevc);
                string name = ParameterSetName(type, hevc);
                if (name != null)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, " {0}={1}", name, Hex(data, nal.Key, Math.Min(MaxHexBytes, nal.Value)));
                }
            }
            return builder.ToString();
        }

        private static int NalType(byte header, bool hevc)
        {
            // H.264 keeps the type in the low five bits of the header byte; H.265 keeps it in bits
            // 1 to 6, so a header of 0x40 gives 32.
            return hevc ? ((header >> 1) & 0x3F) : (header & 0x1F);
        }

        private static string ParameterSetName(int type, bool hevc)
        {
            if (hevc)
            {
                switch (type)
                {
                    case 32: return "vps";
                    case 33: return "sps";
                    case 34: return "pps";
                    default: return null;
                }
            }
            switch (type)
            {
                case 7: return "sps";
                case 8: return "pps";
                default: return null;
            }
        }

        /// <summary>
        /// Returns (offset, length) pairs for the payload after each 00 00 01 start code. Zero
        /// bytes just before the next start code are trimmed, so the extra leading zero of a 4-byte
        /// start code does not count toward the previous unit; the last unit keeps its trailing
        /// zeros, and empty units are dropped, so every returned offset lies inside the array.
        /// </summary>
        private static List<KeyValuePair<int, int>> SplitAnnexB(byte[] data)
        {
            List<int> starts = new List<int>();
            for (int i = 0; i + 2 < data.Length; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    starts.Add(i + 3);
                    // Skips the rest of the matched start code so its bytes are not scanned again.
                    i += 2;
                }
            }
            List<KeyValuePair<int, int>> ranges = new List<KeyValuePair<int, int>>(starts.Count);
            for (int i = 0; i < starts.Count; i++)
            {
                int end = i + 1 < starts.Count ? starts[i + 1] - 3 : data.Length;
                while (i + 1 < starts.Count && end > starts[i] && data[end - 1] == 0)
                {
                    end--;
                }
                if (end > starts[i])
                {
                    ranges.Add(new KeyValuePair<int, int>(starts[i], end - starts[i]));
                }
            }
            return ranges;
        }

        private static string Hex(byte[] data, int offset, int count)
        {
            StringBuilder builder = new StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
            {
                builder.Append(data[offset + i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
