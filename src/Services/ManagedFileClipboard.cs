/*
 * Moves file clipboard contents between this client and a remote session, in both directions. On
 * the sending side, TryCapture turns the local file drop list into a flat list of slash-separated
 * relative names with sizes, limited by file count, name length and an 8 GB total. It then either
 * packs everything into one inline payload or leaves the list for SendStream, which sends Begin,
 * Chunk and Commit (or Abort) records through a caller-supplied send callback. CreateFilesOffer
 * and AnswerContents form a separate request/response path: the offer stores its list in static
 * state under OutgoingGate, and later contents requests read sizes or byte ranges from that list.
 * On the receiving side, Apply unpacks an inline payload into a temp folder and publishes it as
 * the drop list, while Receiver stages a streamed transfer and hands back drop paths only after
 * Commit finds every file complete.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    internal static class ManagedFileClipboard
    {
        /// <summary>
        /// First int32 of an inline payload; Unpack rejects any payload that starts with a
        /// different value.
        /// </summary>
        private const int Magic = 0x31464341;
        /// <summary>
        /// First int32 of every streamed record. IsStreamPayload and Receiver.Accept use it to tell
        /// streamed records apart from inline payloads.
        /// </summary>
        private const int StreamMagic = 0x32464341;
        /// <summary>
        /// Limit on list entries, with directories counted like files. Collect, Unpack and
        /// Receiver.Begin all enforce it.
        /// </summary>
        private const int MaximumFiles = 64;
        /// <summary>
        /// Upper bound on the UTF-8 byte length of a relative name, checked when capturing,
        /// unpacking and receiving.
        /// </summary>
        private const int MaximumNameBytes = 1024;
        /// <summary>
        /// Record kinds, written right after StreamMagic and dispatched on in Receiver.Accept.
        /// </summary>
        private const int KindBegin = 1;
        private const int KindChunk = 2;
        private const int KindCommit = 3;
        private const int KindAbort = 4;
        /// <summary>
        /// Size of the read buffer in SendStream, and also the largest chunk that Receiver.Chunk
        /// will accept.
        /// </summary>
        private const int ChunkBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Applies both to a single file and to the running total of one selection: in Collect when
        /// capturing and in Receiver.Begin when receiving.
        /// </summary>
        internal const long MaximumSessionCopyBytes = 8L * 1024 * 1024 * 1024;

        // File-content requests carry a flag: one asks for the file size,
        // two asks for a byte range.
        internal const int FileContentsSize = 1;
        internal const int FileContentsRange = 2;
        /// <summary>
        /// Largest range AnswerContents returns for one request. With the current constants, the
        /// inline-size cap minus the reserve is larger, so this value is the one that applies.
        /// </summary>
        internal const int ContentsChunkBytes = 4 * 1024 * 1024;
        /// <summary>
        /// MsgFlags values for a file-contents response. Replies start as ContentsFail and change
        /// to ContentsOk only on success.
        /// </summary>
        internal const int ContentsOk = 1;
        internal const int ContentsFail = 2;
        /// <summary>
        /// Headroom subtracted from MaximumInlineBytes when AnswerContents sizes a reply.
        /// </summary>
        private const int ClipboardReserveBytes = 4096;

        /// <summary>
        /// Serializes access to outgoingFiles between CreateFilesOffer, which writes it, and
        /// AnswerContents, which reads it.
        /// </summary>
        private static readonly object OutgoingGate = new object();
        /// <summary>
        /// Null until the first offer. This class replaces the list as a whole and does not edit
        /// it, so AnswerContents can copy the reference under the lock and read it after releasing
        /// the lock.
        /// </summary>
        private static List<StreamEntry> outgoingFiles;
        /// <summary>
        /// Ceiling on inline payload bytes. PackedSize and PackInline compare against it, Unpack
        /// enforces it per entry and in total, and AnswerContents derives its chunk limit from it.
        /// </summary>
        private static int MaximumInlineBytes => 33550336;

        /// <summary>
        /// Returns only the inline packet. That is null when the selection was refused or
        /// unreadable, and also when it was too large to send inline.
        /// </summary>
        internal static Hbb.Cliprdr Capture()
        {
            return TryCapture().Packet;
        }

        /// <summary>
        /// Outcomes: no file drop list gives an empty capture with HasFileDropList false. A
        /// size-limit breach or no readable entries gives a UserMessage and no files. A selection
        /// that fits inline sets both Packet and StreamFiles. Anything larger sets only StreamFiles
        /// and TotalBytes. Exceptions are logged by message only and turned into the generic
        /// refusal.
        /// </summary>
        internal static FileClipboardCapture TryCapture()
        {
            FileClipboardCapture capture = new FileClipboardCapture();
            try
            {
                if (!Clipboard.ContainsFileDropList()) return capture;
                StringCollection drops = Clipboard.GetFileDropList();
                if (drops == null || drops.Count == 0) return capture;
                capture.HasFileDropList = true;

                List<StreamEntry> entries = new List<StreamEntry>();
                long total = 0;
                // Case-insensitive, and shared across all drops. If "Report.txt" is taken, a
                // second drop named "report.TXT" becomes "report (2).TXT" through UniqueRelative.
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // One instance is shared by every recursive Collect call. Once Oversized is set,
                // all loops stop and the whole capture is refused rather than partly sent.
                CollectSkip skip = new CollectSkip();
                // Drops beyond MaximumFiles entries are ignored without a message. Entries added
                // by recursing into folders count toward the same limit.
                for (int i = 0; i < drops.Count && entries.Count < MaximumFiles; i++)
                {
                    string source = drops[i];
                    if (string.IsNullOrWhiteSpace(source)) continue;
                    // Trailing separators are removed first; otherwise a folder path ending in a
                    // separator would give an empty leaf and be skipped.
                    string leaf = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrEmpty(leaf)) continue;
                    Collect(source, leaf.Replace('\\', '/'), entries, names, ref total, skip);
                    if (skip.Oversized) break;
                }

                if (skip.Oversized)
                {
                    // Total distinguishes the case where the running total crossed the limit (Size
                    // then holds that total) from a single file over the limit.
                    capture.UserMessage = skip.Total
                        ? OversizedTotalMessage(skip.Size)
                        : OversizedMessage(skip.Name, skip.Size);
                    WpfClientLog.Info(
                        "WPF file clipboard capture refused oversized file: "
                        + skip.Name + " size=" + skip.Size);
                    return capture;
                }

                // Reached when every drop was missing, unreadable, had an invalid name, or was an
                // empty folder whose name could not be made unique.
                if (entries.Count == 0)
                {
                    capture.UserMessage = UnavailableMessage();
                    WpfClientLog.Info("WPF file clipboard capture skipped: no readable files in the drop list.");
                    return capture;
                }

                capture.TotalBytes = total;
                capture.StreamFiles = entries;
                // PackedSize works from the sizes recorded in Collect. Only when the estimate fits
                // are the file contents read into memory.
                if (PackedSize(entries) <= MaximumInlineBytes)
                {
                    Hbb.Cliprdr inline = PackInline(entries);
                    // PackInline returns null if a file cannot be read or its length changed since
                    // Collect. StreamFiles is cleared as well, so the caller gets neither an
                    // inline packet nor a list to stream.
                    if (inline == null)
                    {
                        capture.UserMessage = UnavailableMessage();
                        capture.StreamFiles = null;
                        return capture;
                    }
                    capture.Packet = inline;
                    WpfClientLog.Info(
                        "WPF file clipboard captured " + entries.Count + " item(s), " + total + " bytes inline.");
                    return capture;
                }

                // Packet stays null here. StreamFiles and TotalBytes carry the list for SendStream
                // or CreateFilesOffer.
                WpfClientLog.Info(
                    "WPF file clipboard captured " + entries.Count + " item(s), " + total
                    + " bytes for delayed Windows copy.");
                return capture;
            }
            catch (Exception exception)
            {
                // Do not re-emit raw clipboard contents; file data can include
                // sensitive documents, archives, and opaque application formats.
                capture.HasFileDropList = true;
                capture.UserMessage = UnavailableMessage();
                WpfClientLog.Info("WPF file clipboard capture failed: " + exception.Message);
                return capture;
            }
        }

        /// <summary>
        /// Sends one Begin with the full list, then the bytes of each file in list order as
        /// ChunkBytes-sized chunks with explicit offsets, then Commit. Every record passes through
        /// SendOrWait, so a full queue blocks the caller instead of failing at once. progress
        /// receives cumulative text after every chunk, and pump is invoked after every chunk so the
        /// caller can run work between them. Returns true only once Commit has been accepted.
        /// </summary>
        internal static bool SendStream(FileClipboardCapture capture, Func<Hbb.Cliprdr, bool> send,
            Action<string> progress, Action pump)
        {
            if (capture == null || capture.StreamFiles == null || capture.StreamFiles.Count == 0 || send == null) return false;
            // Zero is skipped because Receiver uses transferId 0 for its idle state.
            int transferId = Environment.TickCount;
            if (transferId == 0) transferId = 1;
            // No Abort follows a refused Begin, since the receiver never started the transfer.
            if (!SendOrWait(send, Wrap(WriteBegin(transferId, capture.StreamFiles))))
            {
                WpfClientLog.Info("WPF file clipboard stream begin was refused.");
                return false;
            }

            // A single buffer is reused for every chunk. WriteChunk and Wrap copy the bytes that
            // were read into a new payload, so later reads do not change packets already handed to
            // send.
            byte[] buffer = new byte[ChunkBytes];
            long sent = 0;
            // index is the position in the full list including directories. That keeps chunk
            // indexes equal to the positions Receiver.Begin recorded, even though directories send
            // no chunks.
            for (int index = 0; index < capture.StreamFiles.Count; index++)
            {
                StreamEntry entry = capture.StreamFiles[index];
                if (entry.Directory) continue;
                try
                {
                    using (FileStream stream = new FileStream(entry.Path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        long offset = 0;
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Each chunk carries its offset. Receiver.Chunk accepts it only when
                            // the offset equals the byte count already written for that file.
                            if (!SendOrWait(send, Wrap(WriteChunk(transferId, index, offset, buffer, read))))
                            {
                                // Do not retry after Abort: some remote Windows
                                // clipboard pumps retain an Abort and then treat
                                // every later request for the same file as a
                                // sequence-number error.
                                send(Wrap(WriteAbort(transferId)));
                                WpfClientLog.Info("WPF file clipboard stream chunk was refused.");
                                return false;
                            }
                            // sent accumulates across all files, so progress reads as overall
                            // bytes against TotalBytes.
                            offset += read;
                            sent += read;
                            if (progress != null)
                            {
                                progress(TransferProgressMessage(entry.Name, sent, capture.TotalBytes));
                            }
                            if (pump != null) pump();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // FileSource waits for this Abort before falling back to RDP.
                    // Returning false without it can block paste for a minute.
                    send(Wrap(WriteAbort(transferId)));
                    WpfClientLog.Info("WPF file clipboard stream read failed: " + exception.Message);
                    return false;
                }
            }
            // Commit is what makes the receiver publish the files. A refused Commit ends here
            // without an Abort.
            if (!SendOrWait(send, Wrap(WriteCommit(transferId))))
            {
                WpfClientLog.Info("WPF file clipboard stream commit was refused.");
                return false;
            }
            WpfClientLog.Info("WPF file clipboard stream sent " + capture.StreamFiles.Count + " item(s), "
                + sent + " bytes.");
            return true;
        }

        // Wait for the writer lane instead of treating one full queue as a
        // permanent failure while a large Windows paste is still consuming data.
        private static bool SendOrWait(Func<Hbb.Cliprdr, bool> send, Hbb.Cliprdr packet)
        {
            // 400 attempts with a 25 ms sleep each bound the wait to about ten seconds of sleeping
            // per packet, plus the time spent in send. The calling thread is blocked for all of
            // it.
            for (int attempt = 0; attempt < 400; attempt++)
            {
                if (send(packet)) return true;
                Thread.Sleep(25);
            }
            return false;
        }

        // Human-readable status text for the 8 GB file-copy limit refusal path.
        internal static string OversizedMessage(string name, long sizeBytes)
        {
            // An empty name falls back to the selection-total wording.
            if (string.IsNullOrEmpty(name))
                return OversizedTotalMessage(sizeBytes);
            return "Файл «" + name + "» занимает " + FormatSize(sizeBytes)
                + " при лимите буфера сессии 8 ГБ. Вставка отменена.";
        }

        // Human-readable status text when one file fits but the selection total does not.
        internal static string OversizedTotalMessage(long sizeBytes)
        {
            return "Выбранные файлы занимают " + FormatSize(sizeBytes)
                + " при лимите буфера сессии 8 ГБ. Вставка отменена.";
        }

        /// <summary>
        /// Generic refusal text, used when nothing was readable, when inline packing failed, or
        /// when capture threw.
        /// </summary>
        internal static string UnavailableMessage()
        {
            return "Файлы недоступны для копирования через сессию. Вставка отменена.";
        }

        // Russian progress text for large managed file-clipboard transfers.
        internal static string TransferProgressMessage(string name, long sent, long total)
        {
            // Without a name, a generic word stands in for the quoted file name.
            string label = string.IsNullOrEmpty(name) ? "файла" : "«" + name + "»";
            return "Передача " + label + ": " + FormatSize(sent) + " из " + FormatSize(total) + ".";
        }

        /// <summary>
        /// Builds a file list message with backslash names, a trailing backslash on directories and
        /// size 0 for directories. It also stores the same list as outgoingFiles, so a later
        /// contents request's ListIndex refers to positions in this offer. A null or unnamed entry
        /// rejects the whole offer and leaves the previous outgoingFiles in place.
        /// </summary>
        internal static Hbb.Cliprdr CreateFilesOffer(List<StreamEntry> files)
        {
            if (files == null || files.Count == 0) return null;
            List<StreamEntry> safe = new List<StreamEntry>(files.Count);
            Hbb.CliprdrFiles offer = new Hbb.CliprdrFiles();
            for (int i = 0; i < files.Count; i++)
            {
                StreamEntry entry = files[i];
                if (entry == null || string.IsNullOrEmpty(entry.Name)) return null;
                safe.Add(entry);
                string remote = entry.Name.Replace('/', '\\');
                if (entry.Directory && !remote.EndsWith("\\", StringComparison.Ordinal))
                    remote += "\\";
                offer.Files.Add(new Hbb.CliprdrFile
                {
                    Name = remote,
                    Size = (ulong)(entry.Directory ? 0 : Math.Max(0L, entry.Size))
                });
            }
            // Published only after every entry has been validated, so readers never see a partly
            // built list.
            lock (OutgoingGate) outgoingFiles = safe;
            return new Hbb.Cliprdr { Files = offer };
        }

        /// <summary>
        /// The response echoes the request's StreamId and stays ContentsFail unless a step below
        /// succeeds, including when the file read throws. A size request gets the recorded size as
        /// eight BitConverter bytes. A range request gets at most one chunk of file data from the
        /// recorded position.
        /// </summary>
        internal static Hbb.Cliprdr AnswerContents(Hbb.CliprdrFileContentsRequest request)
        {
            Hbb.CliprdrFileContentsResponse response = new Hbb.CliprdrFileContentsResponse
            {
                MsgFlags = ContentsFail
            };
            if (request == null) return new Hbb.Cliprdr { FileContentsResponse = response };
            response.StreamId = request.StreamId;
            List<StreamEntry> files;
            lock (OutgoingGate) files = outgoingFiles;
            try
            {
                // Answers Fail when no offer has been made or the index lies outside the offered
                // list.
                if (files == null || request.ListIndex < 0 || request.ListIndex >= files.Count)
                    return new Hbb.Cliprdr { FileContentsResponse = response };
                StreamEntry entry = files[request.ListIndex];
                int flags = request.DwFlags;
                // Size is reported only when the size flag is set and the range flag is clear. A
                // request with both flags set is handled as a range read.
                if ((flags & FileContentsSize) != 0 && (flags & FileContentsRange) == 0)
                {
                    ulong size = (ulong)(entry.Directory ? 0 : Math.Max(0L, entry.Size));
                    response.RequestedData = ByteString.CopyFrom(BitConverter.GetBytes(size));
                    response.MsgFlags = ContentsOk;
                    return new Hbb.Cliprdr { FileContentsResponse = response };
                }
                // Directories have no content, so a range request for one gets an empty successful
                // reply.
                if (entry.Directory)
                {
                    response.RequestedData = ByteString.Empty;
                    response.MsgFlags = ContentsOk;
                    return new Hbb.Cliprdr { FileContentsResponse = response };
                }

                // Each 32-bit half goes through uint so a negative int does not sign-extend. For
                // example, low = -1 and high = 1 give 0x1FFFFFFFF, which is 8,589,934,591.
                ulong position = (uint)request.NPositionLow | (((ulong)(uint)request.NPositionHigh) << 32);
                int wanted = request.CbRequested;
                if (wanted < 0) wanted = 0;
                // Keep the reply below the inline payload limit.
                int chunkLimit = Math.Min(ContentsChunkBytes, MaximumInlineBytes - ClipboardReserveBytes);
                if (wanted > chunkLimit) wanted = chunkLimit;
                long fileSize = entry.Size < 0 ? 0 : entry.Size;
                // A position past the end is moved to the end, which leaves remaining at 0 and
                // produces an empty successful reply.
                if (position > (ulong)fileSize) position = (ulong)fileSize;
                long remaining = fileSize - (long)position;
                if (remaining < 0) remaining = 0;
                // Limits are based on the recorded size, not the file's current length. For
                // example, size 10,000, position 8,192 and 4,096 requested gives remaining 1,808,
                // so 1,808 bytes are read.
                if (wanted > remaining) wanted = (int)remaining;
                byte[] bytes = wanted == 0 ? Array.Empty<byte>() : new byte[wanted];
                if (wanted > 0)
                {
                    using (FileStream stream = new FileStream(entry.Path, FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        stream.Position = (long)position;
                        int total = 0;
                        // Read may return fewer bytes than requested, so it is looped. It stops
                        // early at end of file if the file shrank, and the reply is then trimmed
                        // to the bytes actually read.
                        while (total < wanted)
                        {
                            int read = stream.Read(bytes, total, wanted - total);
                            if (read <= 0) break;
                            total += read;
                        }
                        if (total != wanted)
                        {
                            byte[] exact = new byte[total];
                            Buffer.BlockCopy(bytes, 0, exact, 0, total);
                            bytes = exact;
                        }
                    }
                }
                response.RequestedData = ByteString.CopyFrom(bytes);
                response.MsgFlags = ContentsOk;
                return new Hbb.Cliprdr { FileContentsResponse = response };
            }
            catch (Exception exception)
            {
                WpfClientLog.Info("WPF file clipboard contents reply failed: " + exception.Message);
                return new Hbb.Cliprdr { FileContentsResponse = response };
            }
        }

        /// <summary>
        /// Handles only the inline format. A streamed record fails the Magic check in Unpack and
        /// returns false. Any exception is logged and also reported as false.
        /// </summary>
        internal static bool Apply(Hbb.Cliprdr packet)
        {
            try
            {
                if (packet == null || packet.FormatDataResponse == null) return false;
                ByteString data = packet.FormatDataResponse.FormatData;
                // Fewer than 8 bytes cannot hold the magic and count header.
                if (data == null || data.Length < 8) return false;
                List<Entry> files = Unpack(data.ToByteArray());
                if (files == null || files.Count == 0) return false;
                return PublishTempFiles(files);
            }
            catch (Exception exception)
            {
                WpfClientLog.Info("WPF file clipboard apply failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Assembles the first four bytes little-endian, matching how BinaryWriter wrote
        /// StreamMagic. Nothing after the header is validated here.
        /// </summary>
        internal static bool IsStreamPayload(Hbb.Cliprdr packet)
        {
            ByteString data = packet != null && packet.FormatDataResponse != null
                ? packet.FormatDataResponse.FormatData : null;
            return data != null && data.Length >= 8
                && (data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24) == StreamMagic;
        }

        /// <summary>
        /// Uses binary units and ru-RU number formatting, so the decimal separator is a comma. For
        /// example, 1,610,612,736 bytes gives "1,5 ГБ" and 1,536 gives "1,5 КБ"; negative input is
        /// shown as zero bytes.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 0) bytes = 0;
            CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes >= 1024L * 1024L * 1024L)
                return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##", culture) + " ГБ";
            if (bytes >= 1024L * 1024L)
                return (bytes / (1024.0 * 1024.0)).ToString("0.#", culture) + " МБ";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("0.#", culture) + " КБ";
            return bytes.ToString(culture) + " Б";
        }

        /// <summary>
        /// Recursive and depth-first. A folder first adds its own entry, then its subfolders in
        /// full, then its files, and every entry counts toward MaximumFiles. Only file sizes are
        /// added to total, which is shared by reference across the whole walk.
        /// </summary>
        private static void Collect(string path, string relative, List<StreamEntry> files,
            HashSet<string> names, ref long total, CollectSkip skip)
        {
            if (string.IsNullOrWhiteSpace(path) || files.Count >= MaximumFiles || skip.Oversized) return;
            relative = NormalizeRelative(relative);
            // Paths whose relative name fails NormalizeRelative are skipped silently.
            if (relative == null) return;
            if (Directory.Exists(path))
            {
                // The trailing slash keeps folder names apart from file names in the set. relative
                // then takes the deduplicated name, so children are listed under a renamed folder
                // such as "Photos (2)".
                string folderName = UniqueRelative(relative + "/", names, true);
                if (string.IsNullOrEmpty(folderName)) return;
                relative = folderName.TrimEnd('/');
                files.Add(new StreamEntry { Path = path, Name = folderName, Size = 0, Directory = true });
                string[] folders;
                // If subfolders cannot be listed, there are treated as none. If files cannot be
                // listed, the folder entry stays but none of its files are added.
                try { folders = Directory.GetDirectories(path); } catch (Exception) { folders = Array.Empty<string>(); }
                for (int index = 0; index < folders.Length && files.Count < MaximumFiles && !skip.Oversized; index++)
                    Collect(folders[index], relative + "/" + Path.GetFileName(folders[index]),
                        files, names, ref total, skip);
                string[] children;
                try { children = Directory.GetFiles(path); } catch (Exception) { return; }
                for (int index = 0; index < children.Length && files.Count < MaximumFiles && !skip.Oversized; index++)
                    Collect(children[index], relative + "/" + Path.GetFileName(children[index]),
                        files, names, ref total, skip);
                return;
            }
            // A path that is neither an existing folder nor an existing file is skipped.
            if (!File.Exists(path)) return;
            FileInfo info;
            try { info = new FileInfo(path); }
            catch (Exception) { return; }
            // A single file over the limit stops the whole walk and refuses the capture.
            if (info.Length < 0 || info.Length > MaximumSessionCopyBytes)
            {
                skip.Oversized = true;
                skip.Name = Path.GetFileName(path);
                skip.Size = info.Length;
                WpfClientLog.Info(
                    "WPF file clipboard skipped oversized file: " + skip.Name + " size=" + info.Length);
                return;
            }
            // For example, a running total of 7 GB plus a 1.5 GB file gives 8.5 GB, so Total is
            // set and Size records the 8.5 GB sum.
            if (total + info.Length > MaximumSessionCopyBytes)
            {
                skip.Oversized = true;
                skip.Total = true;
                skip.Name = Path.GetFileName(path);
                skip.Size = total + info.Length;
                WpfClientLog.Info("WPF file clipboard reached the session copy limit.");
                return;
            }
            // Names are claimed only after the size checks, so a refused file never takes a slot
            // in names.
            string name = UniqueRelative(relative, names, false);
            if (string.IsNullOrEmpty(name)) return;
            int nameBytes = Encoding.UTF8.GetByteCount(name);
            // Re-checked because the " (n)" suffix can push a name past MaximumNameBytes. Such a
            // file is skipped, but its name stays in the set.
            if (nameBytes < 1 || nameBytes > MaximumNameBytes) return;
            files.Add(new StreamEntry { Path = path, Name = name, Size = info.Length, Directory = false });
            total += info.Length;
        }

        /// <summary>
        /// Mirrors the PackInline layout: 8 header bytes, then for each entry a 4-byte name length,
        /// the name, an 8-byte length and the content. For example, one 100-byte "a.txt" gives 8 +
        /// 4 + 5 + 8 + 100 = 125. It returns as soon as the limit is exceeded.
        /// </summary>
        private static long PackedSize(List<StreamEntry> files)
        {
            long size = 8;
            for (int i = 0; i < files.Count; i++)
            {
                size += 4 + Encoding.UTF8.GetByteCount(files[i].Name) + 8 + files[i].Size;
                if (size > MaximumInlineBytes) return size;
            }
            return size;
        }

        /// <summary>
        /// Layout in BinaryWriter little-endian order: Magic, count, then for each entry the name
        /// length, the UTF-8 name, an int64 length and the bytes. Directory names keep their
        /// trailing slash from Collect, which Unpack uses to recognize them.
        /// </summary>
        private static Hbb.Cliprdr PackInline(List<StreamEntry> files)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(files.Count);
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] name = Encoding.UTF8.GetBytes(files[i].Name);
                    writer.Write(name.Length);
                    writer.Write(name);
                    if (files[i].Directory)
                    {
                        writer.Write(0L);
                        continue;
                    }
                    byte[] bytes;
                    try { bytes = File.ReadAllBytes(files[i].Path); }
                    catch (Exception) { return null; }
                    // A length different from the one Collect recorded rejects the whole packet.
                    if (bytes.Length != files[i].Size) return null;
                    writer.Write((long)bytes.Length);
                    writer.Write(bytes);
                }
                writer.Flush();
                // Final check on the real size, since PackedSize only estimated it from recorded
                // values.
                if (buffer.Length > MaximumInlineBytes) return null;
                return Wrap(buffer.ToArray());
            }
        }

        /// <summary>
        /// Layout: StreamMagic, KindBegin, id, count, then for each entry the name length, name,
        /// int64 size and a one-byte directory flag. Receiver.Begin reads the fields in exactly
        /// this order.
        /// </summary>
        private static byte[] WriteBegin(int transferId, List<StreamEntry> files)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(StreamMagic);
                writer.Write(KindBegin);
                writer.Write(transferId);
                writer.Write(files.Count);
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] name = Encoding.UTF8.GetBytes(files[i].Name);
                    writer.Write(name.Length);
                    writer.Write(name);
                    writer.Write(files[i].Size);
                    writer.Write((byte)(files[i].Directory ? 1 : 0));
                }
                writer.Flush();
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Writes only the first count bytes of the shared buffer, after the file index, int64
        /// offset and count.
        /// </summary>
        private static byte[] WriteChunk(int transferId, int fileIndex, long offset, byte[] bytes, int count)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(StreamMagic);
                writer.Write(KindChunk);
                writer.Write(transferId);
                writer.Write(fileIndex);
                writer.Write(offset);
                writer.Write(count);
                writer.Write(bytes, 0, count);
                writer.Flush();
                return buffer.ToArray();
            }
        }

        private static byte[] WriteCommit(int transferId)
        {
            return WriteControl(KindCommit, transferId);
        }

        private static byte[] WriteAbort(int transferId)
        {
            return WriteControl(KindAbort, transferId);
        }

        /// <summary>
        /// Produces a 12-byte record, which is the minimum length Receiver.Accept requires.
        /// </summary>
        private static byte[] WriteControl(int kind, int transferId)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(StreamMagic);
                writer.Write(kind);
                writer.Write(transferId);
                writer.Flush();
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Inline payloads and streamed records both travel in the FormatDataResponse field,
        /// distinguished only by their leading magic value.
        /// </summary>
        private static Hbb.Cliprdr Wrap(byte[] payload)
        {
            return new Hbb.Cliprdr
            {
                FormatDataResponse = new Hbb.CliprdrServerFormatDataResponse
                {
                    FormatData = ByteString.CopyFrom(payload)
                }
            };
        }

        /// <summary>
        /// Writes every entry under a new folder named with a fresh GUID inside the temp path, then
        /// places only the top-level items on the clipboard.
        /// </summary>
        private static bool PublishTempFiles(List<Entry> files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "DalraVioClipboard", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            StringCollection drops = new StringCollection();
            HashSet<string> topLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < files.Count; i++)
            {
                string relative = files[i].Name.Replace('/', Path.DirectorySeparatorChar);
                string path = Path.GetFullPath(Path.Combine(folder, relative));
                // Each resolved path must stay under root. Any path that leaves it returns false
                // before the clipboard is set.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
                if (files[i].Directory) Directory.CreateDirectory(path);
                else
                {
                    string parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    File.WriteAllBytes(path, files[i].Bytes ?? Array.Empty<byte>());
                }
                // Only top-level items are put in the drop list. For example, "Docs/",
                // "Docs/a.txt" and "b.txt" produce two drops, the Docs folder and b.txt, with
                // topLevel removing repeats.
                int slash = files[i].Name.IndexOf('/');
                string first = slash < 0 ? files[i].Name.TrimEnd('/') : files[i].Name.Substring(0, slash);
                if (!string.IsNullOrEmpty(first))
                {
                    string fullFirst = Path.Combine(folder, first);
                    if (topLevel.Add(fullFirst)) drops.Add(fullFirst);
                }
            }
            if (drops.Count == 0) return false;
            // Like the other WPF Clipboard calls here, this needs an STA thread.
            Clipboard.SetFileDropList(drops);
            WpfClientLog.Info("WPF file clipboard applied " + files.Count + " item(s) for paste.");
            return true;
        }

        /// <summary>
        /// Returns the name unchanged if it is unused. Otherwise it tries " (2)" through " (999)"
        /// before the extension, and returns null when all of them are taken. Directory names lose
        /// their trailing slash for the split and get it back on the candidate, so "Photos/"
        /// becomes "Photos (2)/" and "v1.0/" becomes "v1 (2).0/".
        /// </summary>
        private static string UniqueRelative(string name, HashSet<string> names, bool directory)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (names.Add(name)) return name;
            string clean = directory ? name.TrimEnd('/') : name;
            int slash = clean.LastIndexOf('/');
            string parent = slash >= 0 ? clean.Substring(0, slash + 1) : string.Empty;
            string leaf = slash >= 0 ? clean.Substring(slash + 1) : clean;
            string stem = Path.GetFileNameWithoutExtension(leaf);
            string extension = Path.GetExtension(leaf);
            for (int index = 2; index < 1000; index++)
            {
                string candidate = parent + stem + " (" + index + ")" + extension
                    + (directory ? "/" : string.Empty);
                if (names.Add(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Returns null to reject. Backslashes become slashes and outer slashes are trimmed. Any
        /// colon, any "..", control characters, wildcard, quote, angle-bracket and pipe characters,
        /// or a result over MaximumNameBytes reject the name, so "a..b" is rejected too.
        /// </summary>
        private static string NormalizeRelative(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = name.Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(name) || name.IndexOf(':') >= 0 || name.Contains("..")) return null;
            for (int i = 0; i < name.Length; i++)
            {
                char value = name[i];
                if (value == '/') continue;
                if (value < 32 || "*?\"<>|".IndexOf(value) >= 0) return null;
            }
            int bytes = Encoding.UTF8.GetByteCount(name);
            return bytes <= MaximumNameBytes ? name : null;
        }

        /// <summary>
        /// Reverses PackInline, and any violation rejects the whole payload. The per-entry and
        /// running-total caps keep the checked cast to int in range. A short ReadBytes at the end
        /// fails the length comparison, while a truncated header makes the reader throw, which
        /// Apply catches. Bytes after the last entry are ignored.
        /// </summary>
        private static List<Entry> Unpack(byte[] payload)
        {
            if (payload == null || payload.Length < 8) return null;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (reader.ReadInt32() != Magic) return null;
                int count = reader.ReadInt32();
                if (count < 1 || count > MaximumFiles) return null;
                List<Entry> entries = new List<Entry>(count);
                long total = 0;
                for (int index = 0; index < count; index++)
                {
                    int nameBytes = reader.ReadInt32();
                    if (nameBytes < 1 || nameBytes > MaximumNameBytes) return null;
                    string rawName = Encoding.UTF8.GetString(reader.ReadBytes(nameBytes));
                    // A trailing slash marks a directory entry.
                    bool directory = rawName.EndsWith("/", StringComparison.Ordinal);
                    // The directory flag comes from the trailing slash. The name is normalized
                    // without it, and the slash is added back afterwards.
                    string name = NormalizeRelative(directory ? rawName.TrimEnd('/') : rawName);
                    if (name == null) return null;
                    if (directory) name += "/";
                    long length = reader.ReadInt64();
                    if (length < 0 || length > MaximumInlineBytes) return null;
                    if (directory && length != 0) return null;
                    total += length;
                    if (total > MaximumInlineBytes) return null;
                    byte[] bytes = reader.ReadBytes(checked((int)length));
                    if (bytes.Length != length) return null;
                    entries.Add(new Entry { Name = name, Bytes = bytes, Directory = directory });
                }
                return entries;
            }
        }

        /// <summary>
        /// Result of TryCapture. Packet is set only in the inline case, and StreamFiles is set
        /// whenever capture succeeded.
        /// </summary>
        internal sealed class FileClipboardCapture
        {
            internal Hbb.Cliprdr Packet;
            internal bool HasFileDropList;
            internal string UserMessage;
            internal long TotalBytes;
            internal List<StreamEntry> StreamFiles;
        }

        /// <summary>
        /// Path is the local source path and stays unset for entries built by Receiver.Begin. Name
        /// is the slash-separated relative name, with a trailing slash for directories built by
        /// Collect.
        /// </summary>
        internal sealed class StreamEntry
        {
            internal string Path;
            internal string Name;
            internal long Size;
            internal bool Directory;
        }

        /// <summary>
        /// Shared across the recursion in Collect. When Total is true, Size holds the running total
        /// that exceeded the limit rather than one file's size.
        /// </summary>
        private sealed class CollectSkip
        {
            internal bool Oversized;
            internal bool Total;
            internal string Name;
            internal long Size;
        }

        /// <summary>
        /// One unpacked inline item. Directories carry an empty Bytes array.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal byte[] Bytes;
            internal bool Directory;
        }

        /// <summary>
        /// Keeps one streamed transfer at a time, with every record serialized on gate. Begin
        /// replaces any transfer in progress with a new staging folder. Chunks must arrive in order
        /// for each file, and Commit needs every file complete. The folder published by the
        /// previous commit is deleted when a later transfer commits.
        /// </summary>
        internal sealed class Receiver : IDisposable
        {
            private readonly object gate = new object();
            /// <summary>
            /// 0 while idle; AbortLocked resets it to 0.
            /// </summary>
            private int transferId;
            /// <summary>
            /// Staging folder of the transfer in progress, or null once it has been committed or
            /// aborted.
            /// </summary>
            private string folder;
            /// <summary>
            /// Folder from the last successful commit, whose paths were returned as drops.
            /// </summary>
            private string publishedFolder;
            /// <summary>
            /// files, streams and written are parallel arrays indexed by position in the Begin
            /// list. Directory slots in streams stay null.
            /// </summary>
            private List<StreamEntry> files;
            private FileStream[] streams;
            private long[] written;
            private bool committed;

            /// <summary>
            /// Returns 0 when a record is rejected or ignored, and also for Abort. Returns 1 for an
            /// accepted Begin or Chunk, and 2 when Commit succeeds, with drops then holding the
            /// top-level paths. The header is read before taking the lock because it touches only
            /// the local reader.
            /// </summary>
            internal int Accept(byte[] payload, out StringCollection drops)
            {
                drops = null;
                if (payload == null || payload.Length < 12) return 0;
                using (MemoryStream buffer = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (reader.ReadInt32() != StreamMagic) return 0;
                    int kind = reader.ReadInt32();
                    int id = reader.ReadInt32();
                    lock (gate)
                    {
                        // Begin is accepted in any state and replaces whatever transfer was
                        // active.
                        if (kind == KindBegin) return Begin(id, reader) ? 1 : 0;
                        // Every other record needs an active, uncommitted transfer with a matching
                        // id. Stray or late records are dropped.
                        if (files == null || id != transferId || committed) return 0;
                        if (kind == KindChunk) return Chunk(reader) ? 1 : 0;
                        if (kind == KindCommit)
                        {
                            StringCollection value;
                            string previous;
                            if (!Commit(out value, out previous)) return 0;
                            drops = value;
                            if (!string.IsNullOrEmpty(previous))
                            {
                                // The previously published folder is removed once a new one takes
                                // its place.
                                try { Directory.Delete(previous, true); } catch (Exception) { }
                            }
                            return 2;
                        }
                        if (kind == KindAbort)
                        {
                            AbortLocked();
                            return 0;
                        }
                        return 0;
                    }
                }
            }

            /// <summary>
            /// Builds a Commit record carrying the current id, or 1 when idle.
            /// </summary>
            internal Hbb.Cliprdr RememberPacket()
            {
                lock (gate) return Wrap(WriteCommit(transferId == 0 ? 1 : transferId));
            }

            /// <summary>
            /// Discards any staging in progress. publishedFolder is left as it is.
            /// </summary>
            public void Dispose()
            {
                lock (gate) AbortLocked();
            }

            /// <summary>
            /// Aborts first, so a Begin that fails leaves the receiver idle. Sizes are checked per
            /// file and in total against the 8 GB limit. The directory flag comes from the explicit
            /// byte, while a trailing slash is stripped only to normalize the name. State fields
            /// are assigned only after every directory has been created and every file opened.
            /// </summary>
            private bool Begin(int id, BinaryReader reader)
            {
                AbortLocked();
                int count = reader.ReadInt32();
                if (count < 1 || count > MaximumFiles) return false;
                List<StreamEntry> entries = new List<StreamEntry>(count);
                long total = 0;
                for (int index = 0; index < count; index++)
                {
                    int nameBytes = reader.ReadInt32();
                    if (nameBytes < 1 || nameBytes > MaximumNameBytes) return false;
                    string raw = Encoding.UTF8.GetString(reader.ReadBytes(nameBytes));
                    long size = reader.ReadInt64();
                    bool directory = reader.ReadByte() != 0;
                    if (size < 0 || size > MaximumSessionCopyBytes) return false;
                    if (directory && size != 0) return false;
                    total += size;
                    if (total > MaximumSessionCopyBytes) return false;
                    string name = NormalizeRelative(raw.EndsWith("/", StringComparison.Ordinal)
                        ? raw.TrimEnd('/') : raw);
                    if (name == null) return false;
                    if (directory) name += "/";
                    entries.Add(new StreamEntry { Name = name, Size = size, Directory = directory });
                }
                string value = Path.Combine(Path.GetTempPath(), "DalraVioClipboard", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(value);
                string root = Path.GetFullPath(value);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    root += Path.DirectorySeparatorChar;
                // Indexed like entries, with directory slots left null.
                FileStream[] opened = new FileStream[count];
                try
                {
                    for (int index = 0; index < count; index++)
                    {
                        string relative = entries[index].Name.Replace('/', Path.DirectorySeparatorChar);
                        string path = Path.GetFullPath(Path.Combine(value, relative));
                        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("clipboard path escaped the staging folder");
                        if (entries[index].Directory) Directory.CreateDirectory(path);
                        else
                        {
                            string parent = Path.GetDirectoryName(path);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            // FileMode.Create truncates any existing file. FileShare.Read lets
                            // other readers open the file while it is being written.
                            opened[index] = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any path escape or IO error closes the streams opened so far and deletes the
                    // staging folder, so a failed Begin leaves no files behind.
                    for (int index = 0; index < opened.Length; index++)
                    {
                        try { if (opened[index] != null) opened[index].Dispose(); } catch (Exception) { }
                    }
                    try { Directory.Delete(value, true); } catch (Exception) { }
                    return false;
                }
                transferId = id;
                folder = value;
                files = entries;
                streams = opened;
                written = new long[count];
                committed = false;
                WpfClientLog.Info("WPF file clipboard stream begin id=" + id + " items=" + count + " bytes=" + total);
                return true;
            }

            /// <summary>
            /// The chunk must target a non-directory entry, be at most ChunkBytes long, start
            /// exactly at the bytes already written, and not run past the declared size. For
            /// example, a 10 MiB file after two 4 MiB chunks needs offset 8,388,608 and a count of
            /// at most 2,097,152. A rejected chunk leaves the transfer active.
            /// </summary>
            private bool Chunk(BinaryReader reader)
            {
                int index = reader.ReadInt32();
                long offset = reader.ReadInt64();
                int count = reader.ReadInt32();
                if (index < 0 || index >= files.Count || files[index].Directory) return false;
                if (count < 0 || count > ChunkBytes) return false;
                if (offset != written[index]) return false;
                if (offset + count > files[index].Size) return false;
                byte[] bytes = reader.ReadBytes(count);
                if (bytes.Length != count || streams[index] == null) return false;
                streams[index].Write(bytes, 0, count);
                written[index] += count;
                return true;
            }

            /// <summary>
            /// Every file must have exactly its declared size written before its stream is closed.
            /// Drop paths are then the distinct top-level items, each checked to lie inside the
            /// staging folder. On success the staging folder becomes publishedFolder and the old
            /// one is returned for deletion. files is kept, so the committed flag is what blocks
            /// later records.
            /// </summary>
            private bool Commit(out StringCollection drops, out string previousFolder)
            {
                drops = null;
                previousFolder = null;
                for (int index = 0; index < files.Count; index++)
                {
                    if (files[index].Directory) continue;
                    if (streams[index] == null || written[index] != files[index].Size) return false;
                    streams[index].Dispose();
                    streams[index] = null;
                }
                StringCollection values = new StringCollection();
                HashSet<string> top = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    root += Path.DirectorySeparatorChar;
                for (int index = 0; index < files.Count; index++)
                {
                    int slash = files[index].Name.IndexOf('/');
                    string first = slash < 0 ? files[index].Name.TrimEnd('/') : files[index].Name.Substring(0, slash);
                    if (string.IsNullOrEmpty(first)) continue;
                    string child = Path.GetFullPath(Path.Combine(folder, first));
                    if (!child.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
                    if (top.Add(child)) values.Add(child);
                }
                if (values.Count == 0) return false;
                committed = true;
                streams = null;
                previousFolder = publishedFolder;
                publishedFolder = folder;
                folder = null;
                drops = values;
                WpfClientLog.Info("WPF file clipboard stream committed " + files.Count + " item(s) for paste.");
                return true;
            }

            /// <summary>
            /// Callers must hold gate. Closes any open streams, clears transfer state and deletes
            /// the staging folder. publishedFolder is untouched, so paths from an earlier commit
            /// stay on disk.
            /// </summary>
            private void AbortLocked()
            {
                if (streams != null)
                {
                    for (int index = 0; index < streams.Length; index++)
                    {
                        try { if (streams[index] != null) streams[index].Dispose(); } catch (Exception) { }
                    }
                }
                streams = null;
                written = null;
                files = null;
                committed = false;
                transferId = 0;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    try { Directory.Delete(folder, true); } catch (Exception) { }
                }
                folder = null;
            }
        }
    }
}
