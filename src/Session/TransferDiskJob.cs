using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Hbb;

namespace DalraVio.Session
{
    /// <summary>
    /// Disk side of one file job under a root path. Manifest entries are files named relative to
    /// the root with '/' (one entry with an empty name when the root is a file). A sender opens
    /// each file with a digest, waits for the receiver's confirmation (skip or block offset), sends
    /// its blocks and ends the file with an empty block.
    /// </summary>
    internal sealed class TransferDiskJob : IDisposable
    {
        internal const int BlockSize = 128 * 1024;
        internal enum TransferDecision { Write, Skip, Refuse }

        internal sealed class Inspection
        {
            internal TransferDecision Decision;
            internal int Identical;
            internal ulong Transferred;
        }

        internal sealed class Progress
        {
            internal int FileNumber;
            internal int ManifestCount;
        }

        private readonly string root;
        private readonly bool receiving, overwrite;
        private readonly object gate = new object();
        private List<FileEntry> manifest = new List<FileEntry>();
        private int fileNumber;
        private FileStream current;
        private bool awaitingConfirm;
        private ulong modified;

        /// <param name="receiving">True when this side writes the files.</param>
        /// <param name="overwrite">Existing files are rewritten even when they look
        /// identical.</param>
        internal TransferDiskJob(string path, bool receiving, int fileNumber, bool overwrite)
        {
            root = path;
            this.receiving = receiving;
            this.fileNumber = Math.Max(0, fileNumber);
            this.overwrite = overwrite;
        }

        internal IEnumerable<FileEntry> Entries { get { lock (gate) return manifest.ToArray(); } }

        internal Progress Snapshot { get { lock (gate) return new Progress { FileNumber = fileNumber, ManifestCount = manifest.Count }; } }

        /// <summary>Lists the files to send.</summary>
        internal void Collect(bool includeHidden)
        {
            var found = new List<FileEntry>();
            if (File.Exists(root)) found.Add(Entry(new FileInfo(root), ""));
            else Walk(new DirectoryInfo(root), "", includeHidden, found);
            lock (gate) manifest = found;
        }

        private static void Walk(DirectoryInfo directory, string prefix, bool includeHidden, List<FileEntry> found)
        {
            foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos())
            {
                if (!includeHidden && (item.Attributes & FileAttributes.Hidden) != 0) continue;
                if (item is DirectoryInfo child) Walk(child, prefix + item.Name + "/", includeHidden, found);
                else found.Add(Entry((FileInfo)item, prefix + item.Name));
            }
        }

        private static FileEntry Entry(FileInfo file, string name) => new FileEntry
        {
            Name = name, EntryType = FileType.File, Size = (ulong)file.Length,
            IsHidden = (file.Attributes & FileAttributes.Hidden) != 0,
            ModifiedTime = (ulong)new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds()
        };

        internal void SetManifest(RepeatedField<FileEntry> files) { lock (gate) manifest = files.Select(file => file.Clone()).ToList(); }

        /// <summary>
        /// Where file <paramref name="number"/> of the manifest lives on this side.
        /// </summary>
        internal string Target(int number)
        {
            if (number < 0 || number >= manifest.Count) throw new InvalidDataException("No such file in the job.");
            string name = manifest[number].Name;
            if (name.Length == 0) return root;
            string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A file name leaves the job folder.");
            return full;
        }

        /// <summary>
        /// Receiver: what to do with file <paramref name="number"/> the sender announced.
        /// </summary>
        internal Inspection Inspect(int number, ulong fileSize, ulong lastModified)
        {
            lock (gate)
            {
                string target;
                try { target = Target(number); }
                catch (InvalidDataException) { return new Inspection { Decision = TransferDecision.Refuse }; }
                fileNumber = number;
                var existing = new FileInfo(target);
                bool identical = !overwrite && existing.Exists && (ulong)existing.Length == fileSize
                    && (ulong)new DateTimeOffset(existing.LastWriteTimeUtc).ToUnixTimeSeconds() == lastModified;
                return new Inspection { Decision = identical ? TransferDecision.Skip : TransferDecision.Write, Identical = identical ? 1 : 0 };
            }
        }

        /// <summary>
        /// Both sides: the receiver's answer for file <paramref name="number"/>; blocks resume at
        /// <paramref name="offsetBlk"/>.
        /// </summary>
        internal void Confirm(int number, bool skip, uint offsetBlk)
        {
            lock (gate)
            {
                if (!receiving && (!awaitingConfirm || number != fileNumber)) return;
                awaitingConfirm = false;
                if (skip) { Close(); if (!receiving) fileNumber++; return; }
                if (receiving)
                {
                    string target = Target(number);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Close();
                    current = new FileStream(target, offsetBlk == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write);
                }
                current.Position = Math.Min(current.Length, (long)offsetBlk * BlockSize);
            }
        }

        internal void Write(FileTransferBlock block, ulong fileSize, ulong lastModified)
        {
            lock (gate)
            {
                if (current == null) throw new InvalidDataException("A block arrived for no open file.");
                block.Data.WriteTo(current);
                modified = lastModified;
            }
        }

        /// <summary>
        /// Closes the open file; an aborted receive deletes it, a finished one takes the sender's
        /// time.
        /// </summary>
        internal void Finish(bool abort)
        {
            lock (gate)
            {
                string written = current?.Name;
                Close();
                if (!receiving || written == null) return;
                if (abort) File.Delete(written);
                else if (modified != 0) File.SetLastWriteTimeUtc(written, DateTimeOffset.FromUnixTimeSeconds((long)modified).UtcDateTime);
                modified = 0;
            }
        }

        /// <summary>
        /// Sender: opens the next file and gives its digest; null while a file is open or none is
        /// left.
        /// </summary>
        internal FileTransferDigest OpenDigest(int id)
        {
            lock (gate)
            {
                if (current != null || awaitingConfirm || fileNumber >= manifest.Count) return null;
                current = new FileStream(Target(fileNumber), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                awaitingConfirm = true;
                FileEntry entry = manifest[fileNumber];
                return new FileTransferDigest { Id = id, FileNum = fileNumber, FileSize = (ulong)current.Length, LastModified = entry.ModifiedTime };
            }
        }

        /// <summary>
        /// Sender: the next block of the confirmed file, an empty block at its end, or null when
        /// there is nothing to send.
        /// </summary>
        internal FileTransferBlock Read(int id)
        {
            lock (gate)
            {
                if (current == null || awaitingConfirm) return null;
                byte[] buffer = new byte[BlockSize];
                int read = current.Read(buffer, 0, buffer.Length);
                if (read == 0) { Close(); fileNumber++; }
                return new FileTransferBlock { Id = id, Data = ByteString.CopyFrom(buffer, 0, read) };
            }
        }

        private void Close()
        {
            current?.Dispose();
            current = null;
        }

        public void Dispose() { lock (gate) Close(); }
    }
}
