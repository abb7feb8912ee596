using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>One bounded Media Foundation camera opened by the controlled client.</summary>
    internal sealed partial class ManagedWindowsCameraSource : IDisposable
    {
        /// <summary>
        /// Value of MF_SOURCE_READER_FIRST_VIDEO_STREAM, so the reader picks whichever video stream
        /// comes first.
        /// </summary>
        private const int SourceReaderFirstVideoStream = unchecked((int)0xfffffffc);
        private const int SourceReaderFlagEndOfStream = 0x00000002;
        private const int SourceReaderFlagStreamTick = 0x00000100;
        private const int MfVersion = 0x0002_0070;

        private static Guid DeviceSourceType = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
        private static Guid VideoCaptureSource = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
        private static Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static Guid VideoMajorType = new Guid("73646976-0000-0010-8000-00aa00389b71");
        private static Guid Subtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static Guid Rgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
        private static Guid FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static Guid MediaSourceId = new Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66");
        private static Guid EnableVideoProcessing = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

        [ComImport, Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFActivate : IMFAttributes
        {
            // COM interop lays out only the members an interface declares, so the IMFAttributes
            // members stand here again, in their vtable order, ahead of this interface's own.
            [PreserveSig] new int GetItem(ref Guid key, IntPtr value);
            [PreserveSig] new int GetItemType(ref Guid key, out int type);
            [PreserveSig] new int CompareItem(ref Guid key, IntPtr value, out bool result);
            [PreserveSig] new int Compare(IMFAttributes theirs, int matchType, out bool result);
            [PreserveSig] new int GetUINT32(ref Guid key, out int value);
            [PreserveSig] new int GetUINT64(ref Guid key, out long value);
            [PreserveSig] new int GetDouble(ref Guid key, out double value);
            [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
            [PreserveSig] new int GetStringLength(ref Guid key, out int length);
            [PreserveSig] new int GetString(ref Guid key, IntPtr value, int size, out int length);
            [PreserveSig] new int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
            [PreserveSig] new int GetBlobSize(ref Guid key, out int size);
            [PreserveSig] new int GetBlob(ref Guid key, IntPtr buffer, int size, out int length);
            [PreserveSig] new int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
            [PreserveSig] new int GetUnknown(ref Guid key, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object value);
            [PreserveSig] new int SetItem(ref Guid key, IntPtr value);
            [PreserveSig] new int DeleteItem(ref Guid key);
            [PreserveSig] new int DeleteAllItems();
            [PreserveSig] new int SetUINT32(ref Guid key, int value);
            [PreserveSig] new int SetUINT64(ref Guid key, long value);
            [PreserveSig] new int SetDouble(ref Guid key, double value);
            [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
            [PreserveSig] new int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
            [PreserveSig] new int SetBlob(ref Guid key, IntPtr buffer, int size);
            [PreserveSig] new int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
            [PreserveSig] new int LockStore();
            [PreserveSig] new int UnlockStore();
            [PreserveSig] new int GetCount(out int count);
            [PreserveSig] new int GetItemByIndex(int index, out Guid key, IntPtr value);
            [PreserveSig] new int CopyAllItems(IMFAttributes destination);
            [PreserveSig] int ActivateObject(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object value);
            [PreserveSig] int ShutdownObject();
            [PreserveSig] int DetachObject();
        }

        [ComImport, Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMFAttributes
        {
            [PreserveSig] int GetItem(ref Guid key, IntPtr value);
            [PreserveSig] int GetItemType(ref Guid key, out int type);
            [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
            [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out bool result);
            [PreserveSig] int GetUINT32(ref Guid key, out int value);
            [PreserveSig] int GetUINT64(ref Guid key, out long value);
            [PreserveSig] int GetDouble(ref Guid key, out double value);
            [PreserveSig] int GetGUID(ref Guid key, out Guid value);
            [PreserveSig] int GetStringLength(ref Guid key, out int length);
            [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
            [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
            [PreserveSig] int GetBlobSize(ref Guid key, out int size);
            [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int length);
            [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
            [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object value);
            [PreserveSig] int SetItem(ref Guid key, IntPtr value);
            [PreserveSig] int DeleteItem(ref Guid key);
            [PreserveSig] int DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int value);
            [PreserveSig] int SetUINT64(ref Guid key, long value);
            [PreserveSig] int SetDouble(ref Guid key, double value);
            [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
            [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
            [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
            [PreserveSig] int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
            [PreserveSig] int LockStore();
            [PreserveSig] int UnlockStore();
            [PreserveSig] int GetCount(out int count);
            [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
            [PreserveSig] int CopyAllItems(IMFAttributes destination);
        }

        /// <summary>
        /// Only the IMFAttributes members are called; its own methods follow CopyAllItems in the
        /// vtable.
        /// </summary>
        [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMFMediaType : IMFAttributes
        {
        }

        [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr data, out int maximumLength, out int currentLength);
            [PreserveSig] int Unlock();
            [PreserveSig] int GetCurrentLength(out int length);
            [PreserveSig] int SetCurrentLength(int length);
            [PreserveSig] int GetMaxLength(out int length);
        }

        [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IMFSample : IMFAttributes
        {
            // COM interop lays out only the members an interface declares, so the IMFAttributes
            // members stand here again, in their vtable order, ahead of this interface's own.
            [PreserveSig] new int GetItem(ref Guid key, IntPtr value);
            [PreserveSig] new int GetItemType(ref Guid key, out int type);
            [PreserveSig] new int CompareItem(ref Guid key, IntPtr value, out bool result);
            [PreserveSig] new int Compare(IMFAttributes theirs, int matchType, out bool result);
            [PreserveSig] new int GetUINT32(ref Guid key, out int value);
            [PreserveSig] new int GetUINT64(ref Guid key, out long value);
            [PreserveSig] new int GetDouble(ref Guid key, out double value);
            [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
            [PreserveSig] new int GetStringLength(ref Guid key, out int length);
            [PreserveSig] new int GetString(ref Guid key, IntPtr value, int size, out int length);
            [PreserveSig] new int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
            [PreserveSig] new int GetBlobSize(ref Guid key, out int size);
            [PreserveSig] new int GetBlob(ref Guid key, IntPtr buffer, int size, out int length);
            [PreserveSig] new int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
            [PreserveSig] new int GetUnknown(ref Guid key, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object value);
            [PreserveSig] new int SetItem(ref Guid key, IntPtr value);
            [PreserveSig] new int DeleteItem(ref Guid key);
            [PreserveSig] new int DeleteAllItems();
            [PreserveSig] new int SetUINT32(ref Guid key, int value);
            [PreserveSig] new int SetUINT64(ref Guid key, long value);
            [PreserveSig] new int SetDouble(ref Guid key, double value);
            [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
            [PreserveSig] new int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
            [PreserveSig] new int SetBlob(ref Guid key, IntPtr buffer, int size);
            [PreserveSig] new int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
            [PreserveSig] new int LockStore();
            [PreserveSig] new int UnlockStore();
            [PreserveSig] new int GetCount(out int count);
            [PreserveSig] new int GetItemByIndex(int index, out Guid key, IntPtr value);
            [PreserveSig] new int CopyAllItems(IMFAttributes destination);
            [PreserveSig] int GetSampleFlags(out int flags);
            [PreserveSig] int SetSampleFlags(int flags);
            [PreserveSig] int GetSampleTime(out long time);
            [PreserveSig] int SetSampleTime(long time);
            [PreserveSig] int GetSampleDuration(out long duration);
            [PreserveSig] int SetSampleDuration(long duration);
            [PreserveSig] int GetBufferCount(out int count);
            [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
            [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
            [PreserveSig] int RemoveBufferByIndex(int index);
            [PreserveSig] int RemoveAllBuffers();
            [PreserveSig] int GetTotalLength(out int length);
            [PreserveSig] int CopyToBuffer(IMFMediaBuffer buffer);
        }

        [ComImport, Guid("70AE66F2-C809-4E4F-8915-BDCB406B7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSourceReader
        {
            [PreserveSig] int GetStreamSelection(int stream, out bool selected);
            [PreserveSig] int SetStreamSelection(int stream, bool selected);
            [PreserveSig] int GetNativeMediaType(int stream, int index, out IMFMediaType mediaType);
            [PreserveSig] int GetCurrentMediaType(int stream, out IMFMediaType mediaType);
            [PreserveSig] int SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType mediaType);
            [PreserveSig] int SetCurrentPosition(ref Guid format, IntPtr position);
            [PreserveSig] int ReadSample(int stream, int flags, out int actualStream, out int streamFlags,
                out long timestamp, out IMFSample sample);
            [PreserveSig] int Flush(int stream);
            [PreserveSig] int GetServiceForStream(int stream, ref Guid service, ref Guid iid,
                [MarshalAs(UnmanagedType.IUnknown)] out object value);
            [PreserveSig] int GetPresentationAttribute(int stream, ref Guid key, IntPtr value);
        }

        private IMFActivate activation;
        private IMFSourceReader reader;
        private bool started;
        private bool disposed;

        internal int Width { get; private set; }
        internal int Height { get; private set; }
        /// <summary>
        /// RGB32 uses 4 bytes per pixel with no row padding, so a width of 640 gives a stride of
        /// 2560.
        /// </summary>
        internal int Stride { get { return checked(Width * 4); } }

        internal static ManagedWindowsCameraSource OpenFirst()
        {
            ManagedWindowsCameraSource result = new ManagedWindowsCameraSource();
            try
            {
                // If Open fails partway, Dispose releases whatever was acquired, including the
                // MFStartup call.
                result.Open();
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        private void Open()
        {
            Throw(MFStartup(MfVersion, 0), "Media Foundation startup");
            // Set straight after startup succeeds, so every later failure still reaches MFShutdown
            // in Dispose.
            started = true;
            IMFAttributes root;
            Throw(MFCreateAttributes(out root, 1), "camera attributes");
            IntPtr devices = IntPtr.Zero;
            int count = 0;
            try
            {
                Throw(root.SetGUID(ref DeviceSourceType, ref VideoCaptureSource), "camera source type");
                Throw(MFEnumDeviceSources(root, out devices, out count), "camera enumeration");
                if (count <= 0 || devices == IntPtr.Zero) throw new InvalidOperationException("No Windows camera is available.");
                // Only the first enumerated camera is used.
                IntPtr raw = Marshal.ReadIntPtr(devices);
                // The runtime wrapper holds its own reference. The finally block still releases
                // every raw array entry, including this one.
                activation = (IMFActivate)Marshal.GetObjectForIUnknown(raw);
                object source;
                Throw(activation.ActivateObject(ref MediaSourceId, out source), "camera activation");
                try
                {
                    // MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING lets the reader convert the camera's
                    // YUV (or decoded MJPG) to RGB32; the enumeration's attribute store, done with,
                    // carries it.
                    Throw(root.SetUINT32(ref EnableVideoProcessing, 1), "camera video processing");
                    Throw(MFCreateSourceReaderFromMediaSource(source, root, out reader), "camera reader");
                }
                finally { Release(source); }

                IMFMediaType rgb;
                Throw(MFCreateMediaType(out rgb), "camera media type");
                try
                {
                    Throw(rgb.SetGUID(ref MajorType, ref VideoMajorType), "camera major type");
                    Throw(rgb.SetGUID(ref Subtype, ref Rgb32), "camera RGB32 type");
                    // Asks the reader to deliver RGB32, so ReadFrame can assume 4 bytes per pixel.
                    Throw(reader.SetCurrentMediaType(SourceReaderFirstVideoStream, IntPtr.Zero, rgb), "camera RGB32 conversion");
                }
                finally { Release(rgb); }

                IMFMediaType current;
                Throw(reader.GetCurrentMediaType(SourceReaderFirstVideoStream, out current), "camera current media type");
                try
                {
                    long size;
                    Throw(current.GetUINT64(ref FrameSize, out size), "camera frame size");
                    // The frame size packs width in the high 32 bits and height in the low 32
                    // bits. For example, 0x00000280_000001E0 is 640 by 480.
                    Width = checked((int)((ulong)size >> 32));
                    Height = checked((int)((ulong)size & 0xffffffff));
                    // Each side must be between 16 and 4096, and the pixel count at most
                    // 16,777,216. That caps a frame at 64 MiB.
                    if (Width < 16 || Width > 4096 || Height < 16 || Height > 4096 ||
                        (long)Width * Height > 16777216L)
                        throw new InvalidOperationException("Camera frame dimensions are outside the managed bound.");
                }
                finally { Release(current); }
            }
            finally
            {
                Release(root);
                if (devices != IntPtr.Zero)
                {
                    // Each IMFActivate pointer in the array is released before the CoTaskMem array
                    // itself is freed.
                    for (int index = 0; index < count; index++)
                    {
                        IntPtr item = Marshal.ReadIntPtr(devices, index * IntPtr.Size);
                        if (item != IntPtr.Zero) Marshal.Release(item);
                    }
                    Marshal.FreeCoTaskMem(devices);
                }
            }
        }

        internal byte[] ReadFrame()
        {
            if (disposed || reader == null) throw new ObjectDisposedException("ManagedWindowsCameraSource");
            // The reader can report success without a sample, for example on a stream tick. Such
            // reads are retried up to 120 times before giving up.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                int actual, streamFlags;
                long timestamp;
                IMFSample sample;
                Throw(reader.ReadSample(SourceReaderFirstVideoStream, 0, out actual, out streamFlags,
                    out timestamp, out sample), "camera sample");
                if ((streamFlags & SourceReaderFlagEndOfStream) != 0) throw new InvalidOperationException("Camera stream ended.");
                if (sample == null)
                {
                    continue;
                }
                try
                {
                    IMFMediaBuffer media;
                    Throw(sample.ConvertToContiguousBuffer(out media), "camera buffer");
                    try
                    {
                        IntPtr data;
                        int maximum, length;
                        Throw(media.Lock(out data, out maximum, out length), "camera buffer lock");
                        try
                        {
                            int required = checked(Stride * Height);
                            // The buffer must hold at least Stride * Height bytes, and only that
                            // many are copied. The 128 MiB upper bound rejects implausible
                            // lengths.
                            if (data == IntPtr.Zero || length < required || length > 134217728)
                                throw new InvalidOperationException("Camera returned an invalid RGB32 buffer.");
                            byte[] bytes = new byte[required];
                            Marshal.Copy(data, bytes, 0, required);
                            return bytes;
                        }
                        finally { media.Unlock(); }
                    }
                    finally { Release(media); }
                }
                finally { Release(sample); }
            }
            throw new InvalidOperationException("Camera did not produce a video frame.");
        }

        public void Dispose()
        {
            // Dispose may run twice, for example after a failed OpenFirst and a later call. Only
            // the first call releases anything.
            if (disposed) return;
            disposed = true;
            Release(reader); reader = null;
            if (activation != null)
            {
                // A failure in ShutdownObject is ignored so the remaining release and MFShutdown
                // still run.
                try { activation.ShutdownObject(); }
                catch { }
                Release(activation); activation = null;
            }
            // MFShutdown runs only if MFStartup succeeded, keeping the two calls paired.
            if (started) { MFShutdown(); started = false; }
        }

        internal static void Throw(int hresult, string operation)
        {
            // Only negative HRESULTs are failures; positive success codes pass through.
            if (hresult < 0)
                throw new InvalidOperationException(operation + " failed (0x" + hresult.ToString("X8") + ").",
                    Marshal.GetExceptionForHR(hresult));
        }

        internal static void Release(object value)
        {
            // Drops every runtime reference to the COM object at once. Null and non-COM values are
            // ignored.
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }

        [DllImport("mfplat.dll", ExactSpelling = true)] internal static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true)] internal static extern int MFShutdown();
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);
        [DllImport("mfplat.dll", ExactSpelling = true)] internal static extern int MFCreateMediaType(out IMFMediaType mediaType);
        [DllImport("mf.dll", ExactSpelling = true)] private static extern int MFEnumDeviceSources(IMFAttributes attributes,
            out IntPtr devices, out int count);
        [DllImport("mfreadwrite.dll", ExactSpelling = true)] private static extern int MFCreateSourceReaderFromMediaSource(
            [MarshalAs(UnmanagedType.IUnknown)] object source, IMFAttributes attributes, out IMFSourceReader reader);
    }
}
