/*
 * Puts a list of remote files on the Windows clipboard as a lazy shell data object, whose bytes
 * are fetched only when a paste target reads them. Publish deep-copies the list, wraps it in
 * ShellFileDataObject, sets it on the UI thread with OleSetClipboard, and then records it in the
 * shared published field under Gate. The object offers three formats: a copy drop effect, a
 * FILEDESCRIPTORW group built from the list, and one IStream per file. A read on such a stream
 * sends a range request through the supplied send callback and blocks until Complete passes in the
 * response with the same stream id, or until the timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Google.Protobuf;
using Hbb;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace DalraVio.Client.Wpf.Services;

/// <summary>Publishes one inseparable Windows FileGroupDescriptorW and FileContents view.</summary>
internal static class ManagedShellFileClipboard
{
    /// <summary>
    /// Guards published, which Publish writes from the UI path and Complete reads from whichever
    /// thread delivers file-contents responses.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The most recently published data object; responses are routed only to it, so a replaced
    /// object no longer receives completions.
    /// </summary>
    private static ShellFileDataObject? published;

    private const uint FileDescriptorAttributes = 0x00000004;
    private const uint FileDescriptorSize = 0x00000040;
    private const uint FileDescriptorProgressUi = 0x00004000;
    private const uint FileDescriptorUnicode = 0x80000000;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeNormal = 0x00000080;
    /// <summary>
    /// Size of one FILEDESCRIPTORW: flags at 0, attributes at 36, size high and low at 64 and 68,
    /// and a 260-WCHAR name at 72 (72 + 520 = 592).
    /// </summary>
    private const int FileDescriptorBytes = 592;
    private const int FileNameChars = 260;
    private const int DropEffectCopy = 1;
    /// <summary>
    /// Each range read waits up to one minute for its response before failing the stream read.
    /// </summary>
    private const int ContentsTimeoutMilliseconds = 60000;
    private const int DvEFormatEtc = unchecked((int)0x80040064);
    private const int DvETymed = unchecked((int)0x80040069);
    private const int OleAdviseNotSupported = unchecked((int)0x80040003);
    private const int DataSameFormat = 0x00040130;
    private const int StgReadFault = unchecked((int)0x8003001E);

    private static readonly ushort FileGroupFormat =
        (ushort)RegisterClipboardFormat("FileGroupDescriptorW");
    private static readonly ushort FileContentsFormat =
        (ushort)RegisterClipboardFormat("FileContents");
    private static readonly ushort DropEffectFormat =
        (ushort)RegisterClipboardFormat("Preferred DropEffect");

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(IDataObject? pDataObj);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string format);

    /// <summary>Publish the file list as a delayed Windows file clipboard.</summary>
    /// <returns>False when the list is empty or the clipboard refuses the data object.</returns>
    internal static bool Publish(CliprdrFiles files, Func<Cliprdr, bool> send)
    {
        // A null list, an empty list or a missing send callback all yield false, and nothing is
        // published.
        if (files?.Files is null || files.Files.Count == 0 || send is null)
        {
            return false;
        }
        // Protobuf Clone is a deep copy, so later changes to the caller's message cannot alter
        // descriptors or indexes already offered to the shell.
        var clones = new List<CliprdrFile>(files.Files.Count);
        for (var index = 0; index < files.Files.Count; index++)
        {
            if (files.Files[index] is null)
            {
                // A single null entry rejects the whole list rather than shifting indexes, because
                // list positions become the lindex and ListIndex values.
                return false;
            }
            clones.Add(files.Files[index].Clone());
        }
        var data = new ShellFileDataObject(clones, send);
        var ok = false;
        // Dispatcher.Invoke blocks until the delegate has run, so ok holds the real result when
        // the next check reads it.
        RunOnUi(() => ok = SetClipboard(data));
        if (!ok)
        {
            return false;
        }
        // The object is recorded only after OleSetClipboard succeeded, so a failed publish leaves
        // the previous object receiving completions.
        lock (Gate)
        {
            published = data;
        }
        WpfClientLog.Info(
            $"WPF published delayed Windows file clipboard items={clones.Count}.");
        return true;
    }

    /// <summary>
    /// Hands a file-contents response to the currently published object; returns false when none is
    /// published or no read is waiting on that stream id.
    /// </summary>
    internal static bool Complete(CliprdrFileContentsResponse? response)
    {
        ShellFileDataObject? data;
        lock (Gate)
        {
            data = published;
        }
        return data?.Complete(response) == true;
    }

    private static bool SetClipboard(IDataObject data)
    {
        // Up to eight attempts with a 40 ms pause after each failure, so a failing publish spends
        // about 320 ms sleeping before it gives up; an HRESULT of zero or above counts as success.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            if (OleSetClipboard(data) >= 0)
            {
                return true;
            }
            Thread.Sleep(40);
        }
        WpfClientLog.Info("WPF OleSetClipboard failed for delayed file copy.");
        return false;
    }

    /// <summary>
    /// Runs the action inline on the UI thread, or synchronously through the dispatcher at Send
    /// priority from any other thread; throws when no WPF application is running.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("Windows clipboard requires the DalraVio UI thread.");
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    /// <summary>
    /// A directory is marked only by a trailing forward or back slash in its name; an empty or null
    /// name is treated as a file.
    /// </summary>
    private static bool IsDirectory(CliprdrFile? file)
    {
        return file is not null &&
               !string.IsNullOrEmpty(file.Name) &&
               (file.Name.EndsWith("\\", StringComparison.Ordinal) ||
                file.Name.EndsWith("/", StringComparison.Ordinal));
    }

    /// <summary>
    /// Directories report zero bytes, and an unsigned size above long.MaxValue is clamped so stream
    /// arithmetic stays non-negative.
    /// </summary>
    private static long FileSize(CliprdrFile? file)
    {
        if (file is null || IsDirectory(file))
        {
            return 0;
        }
        return file.Size > long.MaxValue ? long.MaxValue : (long)file.Size;
    }

    /// <summary>
    /// Produces the shell relative path: "docs/sub/" becomes "docs\sub", an empty name becomes
    /// "file", and anything of 260 or more characters keeps its first 259 so a terminating zero
    /// still fits.
    /// </summary>
    private static string DescriptorName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "file";
        }
        name = name.Replace('/', '\\').TrimEnd('\\');
        return name.Length < FileNameChars ? name : name.Substring(0, FileNameChars - 1);
    }

    /// <summary>
    /// The HGLOBAL goes into an STGMEDIUM with no release object, so the receiver of the medium
    /// owns and frees it.
    /// </summary>
    private static IntPtr AllocUint(int value)
    {
        var pointer = Marshal.AllocHGlobal(sizeof(int));
        Marshal.WriteInt32(pointer, value);
        return pointer;
    }

    private static IntPtr AllocBytes(byte[] bytes)
    {
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>
    /// Writes the value little-endian, the byte order the descriptor fields use.
    /// </summary>
    private static void WriteInt(byte[] bytes, int offset, int value)
    {
        bytes[offset] = (byte)value;
        bytes[offset + 1] = (byte)(value >> 8);
        bytes[offset + 2] = (byte)(value >> 16);
        bytes[offset + 3] = (byte)(value >> 24);
    }

    private static void WriteUint(byte[] bytes, int offset, uint value)
    {
        WriteInt(bytes, offset, unchecked((int)value));
    }

    /// <summary>
    /// The COM data object handed to OleSetClipboard. It serves the formats and creates one
    /// FileContentStream per requested file, and it matches asynchronous content responses to
    /// blocked reads through the waiters table keyed by stream id.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class ShellFileDataObject : IDataObject
    {
        private readonly List<CliprdrFile> files;
        private readonly Func<Cliprdr, bool> send;
        /// <summary>
        /// Source of stream ids; every ReadRange call takes a fresh one through
        /// Interlocked.Increment, so concurrent reads never share an id.
        /// </summary>
        private int nextStreamId;
        private readonly object waitersGate = new();
        /// <summary>
        /// Pending reads keyed by stream id; entries live only for the duration of one ReadRange
        /// call.
        /// </summary>
        private readonly Dictionary<int, ContentsWaiter> waiters = new();

        internal ShellFileDataObject(List<CliprdrFile> files, Func<Cliprdr, bool> send)
        {
            this.files = files;
            this.send = send;
        }

        internal bool Complete(CliprdrFileContentsResponse? response)
        {
            if (response is null)
            {
                return false;
            }
            ContentsWaiter? waiter;
            lock (waitersGate)
            {
                // An unknown id, for example a response that arrives after its read timed out and
                // was removed, is ignored and reported as not matched.
                if (!waiters.TryGetValue(response.StreamId, out waiter))
                {
                    return false;
                }
            }
            // Only ContentsOk counts as success; any other value makes the waiting read fail.
            waiter.Ok = response.MsgFlags == ManagedFileClipboard.ContentsOk;
            // Fields are filled before Ready is set, so the reader that wakes on the event sees
            // the final Ok and Payload values.
            waiter.Payload = response.RequestedData?.ToByteArray() ?? Array.Empty<byte>();
            waiter.Ready.Set();
            return true;
        }

        /// <summary>
        /// Fetches count bytes of file index starting at position through one request and response
        /// round trip, blocking the calling shell thread until the matching Complete call, a send
        /// failure or the timeout.
        /// </summary>
        internal byte[] ReadRange(int index, long position, int count)
        {
            var streamId = Interlocked.Increment(ref nextStreamId);
            // After the counter wraps past int.MaxValue it climbs back through negative values;
            // zero is skipped and the next value is used, so zero is never issued as an id.
            if (streamId == 0)
            {
                streamId = Interlocked.Increment(ref nextStreamId);
            }
            var waiter = new ContentsWaiter();
            lock (waitersGate)
            {
                // The waiter is registered before the request is sent, so even an immediate
                // response finds it.
                waiters[streamId] = waiter;
            }
            try
            {
                // The 64-bit offset is split into halves: position 0x1_0000_0005 gives
                // NPositionLow 5 and NPositionHigh 1.
                var request = new Cliprdr
                {
                    FileContentsRequest = new CliprdrFileContentsRequest
                    {
                        StreamId = streamId,
                        ListIndex = index,
                        DwFlags = ManagedFileClipboard.FileContentsRange,
                        NPositionLow = unchecked((int)position),
                        NPositionHigh = unchecked((int)(position >> 32)),
                        CbRequested = count
                    }
                };
                // A refused send, a timeout, a non-success flag or a missing payload all surface
                // to COM as a stream read fault.
                if (!send(request))
                {
                    throw Marshal.GetExceptionForHR(StgReadFault)!;
                }
                if (!waiter.Ready.WaitOne(ContentsTimeoutMilliseconds) ||
                    !waiter.Ok || waiter.Payload is null)
                {
                    throw Marshal.GetExceptionForHR(StgReadFault)!;
                }
                return waiter.Payload;
            }
            finally
            {
                // Removing the entry first means a late Complete for this id finds nothing instead
                // of touching the disposed event.
                lock (waitersGate)
                {
                    waiters.Remove(streamId);
                }
                waiter.Ready.Dispose();
            }
        }

        /// <summary>
        /// Only the get direction is enumerable; the three formats are listed with lindex -1,
        /// meaning all items.
        /// </summary>
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET)
            {
                Marshal.ThrowExceptionForHR(DvEFormatEtc);
            }
            return new FormatEnumerator(new[]
            {
                Format(DropEffectFormat, -1, TYMED.TYMED_HGLOBAL),
                Format(FileGroupFormat, -1, TYMED.TYMED_HGLOBAL),
                Format(FileContentsFormat, -1, TYMED.TYMED_ISTREAM)
            });
        }

        private static FORMATETC Format(ushort clipboardFormat, int lindex, TYMED tymed)
        {
            return new FORMATETC
            {
                cfFormat = (short)clipboardFormat,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = lindex,
                tymed = tymed
            };
        }

        public int QueryGetData(ref FORMATETC format)
        {
            // The tymed field is a bit mask, so a caller that asks for several media passes as
            // long as the one this object supplies is included.
            var clipboardFormat = (ushort)format.cfFormat;
            if (format.dwAspect != DVASPECT.DVASPECT_CONTENT)
            {
                return DvEFormatEtc;
            }
            if (clipboardFormat == DropEffectFormat || clipboardFormat == FileGroupFormat)
            {
                if ((format.tymed & TYMED.TYMED_HGLOBAL) == 0)
                {
                    return DvETymed;
                }
                return 0;
            }
            if (clipboardFormat == FileContentsFormat)
            {
                if ((format.tymed & TYMED.TYMED_ISTREAM) == 0)
                {
                    return DvETymed;
                }
                // For FileContents, lindex must be -1 or a valid position in the file list.
                if (format.lindex != -1 && (format.lindex < 0 || format.lindex >= files.Count))
                {
                    return DvEFormatEtc;
                }
                return 0;
            }
            return DvEFormatEtc;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            return DataSameFormat;
        }

        /// <summary>
        /// Every request goes through QueryGetData first, so any unsupported format, medium or
        /// index is rejected with the format error before memory is allocated.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default;
            var clipboardFormat = (ushort)format.cfFormat;
            if (QueryGetData(ref format) != 0)
            {
                Marshal.ThrowExceptionForHR(DvEFormatEtc);
            }
            if (clipboardFormat == DropEffectFormat)
            {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = AllocUint(DropEffectCopy);
                return;
            }
            if (clipboardFormat == FileGroupFormat)
            {
                medium.tymed = TYMED.TYMED_HGLOBAL;
                // The group block is rebuilt on every request from the cloned list, so repeated
                // reads return identical bytes.
                medium.unionmember = AllocBytes(BuildGroup());
                return;
            }
            // A lindex of -1 is served as the first file.
            var index = format.lindex < 0 ? 0 : format.lindex;
            medium.tymed = TYMED.TYMED_ISTREAM;
            // The caller receives an IStream pointer for a new stream at position zero and becomes
            // responsible for releasing it.
            medium.unionmember = Marshal.GetComInterfaceForObject(
                new FileContentStream(this, index, FileSize(files[index])),
                typeof(IStream));
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        {
            Marshal.ThrowExceptionForHR(DvETymed);
        }

        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80004001));
        }

        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink? adviseSink,
            out int connection)
        {
            connection = 0;
            return OleAdviseNotSupported;
        }

        public void DUnadvise(int connection)
        {
            Marshal.ThrowExceptionForHR(OleAdviseNotSupported);
        }

        public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
        {
            enumAdvise = null;
            return OleAdviseNotSupported;
        }

        /// <summary>
        /// Layout: a four-byte item count followed by one 592-byte FILEDESCRIPTORW per file, with
        /// untouched fields, including the times, left zero.
        /// </summary>
        private byte[] BuildGroup()
        {
            var bytes = new byte[4 + files.Count * FileDescriptorBytes];
            WriteInt(bytes, 0, files.Count);
            for (var index = 0; index < files.Count; index++)
            {
                var offset = 4 + index * FileDescriptorBytes;
                var directory = IsDirectory(files[index]);
                var flags = FileDescriptorAttributes | FileDescriptorSize |
                    FileDescriptorProgressUi | FileDescriptorUnicode;
                WriteUint(bytes, offset, flags);
                WriteUint(bytes, offset + 36, directory
                    ? FileAttributeDirectory : FileAttributeNormal);
                var size = files[index].Size;
                // The raw unsigned size is split into halves: 0x1_0000_0010 writes 1 as high and
                // 0x10 as low.
                WriteUint(bytes, offset + 64, (uint)(size >> 32));
                WriteUint(bytes, offset + 68, (uint)size);
                var name = DescriptorName(files[index].Name);
                var nameBytes = Encoding.Unicode.GetBytes(name);
                // At most 259 UTF-16 characters are copied, and the buffer starts zeroed, so each
                // name stays zero-terminated.
                var copy = Math.Min(nameBytes.Length, (FileNameChars - 1) * sizeof(char));
                Buffer.BlockCopy(nameBytes, 0, bytes, offset + 72, copy);
            }
            return bytes;
        }
    }

    /// <summary>
    /// A read-only, seekable view of one remote file. Reads are forwarded to the owning data object
    /// in ranges of at most 4 MiB, and writes, resizing and locking are refused.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class FileContentStream : IStream
    {
        private readonly ShellFileDataObject owner;
        private readonly int index;
        private readonly long size;
        private long position;

        internal FileContentStream(ShellFileDataObject owner, int index, long size)
        {
            this.owner = owner;
            this.index = index;
            // A negative size is treated as zero, so the stream reports end of data at once.
            this.size = size < 0 ? 0 : size;
        }

        public void Read(byte[]? pv, int cb, IntPtr pcbRead)
        {
            var read = 0;
            try
            {
                // A null buffer, a non-positive count or a position at or past the end report zero
                // bytes read, which the reader takes as end of stream.
                if (pv is null || cb <= 0 || position >= size)
                {
                    WriteRead(pcbRead, 0);
                    return;
                }
                // Example: size 10 MiB, position 8 MiB and cb 16 MiB are cut first to 4 MiB and
                // then to the 2 MiB remaining.
                var remaining = size - position;
                var wanted = cb;
                const int requestLimit = 4 * 1024 * 1024;
                if (wanted > requestLimit)
                {
                    wanted = requestLimit;
                }
                if (wanted > remaining)
                {
                    wanted = (int)remaining;
                }
                var bytes = owner.ReadRange(index, position, wanted);
                // Only the bytes actually delivered and fitting the buffer are copied, and the
                // position advances by that amount, so a short reply yields a short read.
                read = Math.Min(bytes.Length, pv.Length);
                Buffer.BlockCopy(bytes, 0, pv, 0, read);
                position += read;
            }
            finally
            {
                // The read count is written even when ReadRange throws, reporting zero in that
                // case.
                WriteRead(pcbRead, read);
            }
        }

        public void Write(byte[]? pv, int cb, IntPtr pcbWritten)
        {
            // STG_E_INVALIDFUNCTION: the Windows clipboard view is read-only.
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
        }

        /// <summary>
        /// Origins 0, 1 and 2 are the set, current and end origins. The target is clamped to the
        /// range 0 to size: with size 100, origin 2 and move -10 give 90, while +50 gives 100.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long target;
            switch (dwOrigin)
            {
                case 0:
                    target = dlibMove;
                    break;
                case 1:
                    target = position + dlibMove;
                    break;
                case 2:
                    target = size + dlibMove;
                    break;
                default:
                    Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
                    // Satisfies C# definite assignment only; the throw above already leaves the
                    // method.
                    target = 0;
                    break;
            }
            if (target < 0)
            {
                target = 0;
            }
            if (target > size)
            {
                target = size;
            }
            position = target;
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead,
            IntPtr pcbWritten)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
        }

        public void Commit(int grfCommitFlags)
        {
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001));
        }

        /// <summary>
        /// Reports only the stream size, with no name or times.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg,
            int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG
            {
                type = 2,
                cbSize = size,
                grfMode = 0
            };
        }

        public void Clone(out IStream ppstm)
        {
            // The clone keeps the current position but seeks independently, and it shares the
            // owner, so its reads use the same waiter table.
            ppstm = new FileContentStream(owner, index, size) { position = position };
        }

        private static void WriteRead(IntPtr pcbRead, int read)
        {
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }
    }

    /// <summary>
    /// Walks the fixed format array for EnumFormatEtc, keeping its own cursor.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class FormatEnumerator : IEnumFORMATETC
    {
        private readonly FORMATETC[] formats;
        private int index;

        internal FormatEnumerator(FORMATETC[] formats)
        {
            this.formats = formats;
        }

        public void Clone(out IEnumFORMATETC newEnum)
        {
            newEnum = new FormatEnumerator(formats) { index = index };
        }

        public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            if (rgelt is null)
            {
                return 1;
            }
            var returned = 0;
            while (returned < celt && index < formats.Length)
            {
                rgelt[returned++] = formats[index++];
            }
            if (pceltFetched is not null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = returned;
            }
            // Returns zero only when all celt requested entries were filled, and one otherwise,
            // including at the end of the list.
            return returned == celt ? 0 : 1;
        }

        public int Skip(int celt)
        {
            // Skipping past the end clamps the cursor to the array length.
            index += celt;
            if (index > formats.Length)
            {
                index = formats.Length;
            }
            return index <= formats.Length ? 0 : 1;
        }

        public int Reset()
        {
            index = 0;
            return 0;
        }
    }

    /// <summary>
    /// One pending range read: Complete fills Ok and Payload and then sets Ready, and ReadRange
    /// waits on Ready and disposes it when it finishes.
    /// </summary>
    private sealed class ContentsWaiter
    {
        internal readonly ManualResetEvent Ready = new(false);
        internal bool Ok;
        internal byte[] Payload = Array.Empty<byte>();
    }
}
