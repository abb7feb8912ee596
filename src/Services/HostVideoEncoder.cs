using System;
using System.Runtime.InteropServices;
using Google.Protobuf;
using Hbb;
using static DalraVio.Client.Wpf.Services.ManagedWindowsCameraSource;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Encodes BGRA frames to H.264 with the Media Foundation H.264 encoder MFT (synchronous, NV12
    /// in). A new encoder starts with a key frame, so a key frame is asked for by making a new one.
    /// </summary>
    internal sealed class HostVideoEncoder : IDisposable
    {
        private const int NeedMoreInput = unchecked((int)0xC00D6D72), StreamChange = unchecked((int)0xC00D6D61);
        private static readonly Guid EncoderClass = new Guid("6CA50344-051A-4DED-9779-A43305165E35");
        private static Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static Guid Subtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"), H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        private static Guid Nv12 = new Guid("3231564E-0000-0010-8000-00AA00389B71"), FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static Guid FrameRate = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"), Bitrate = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        private static Guid Interlace = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"), Aspect = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static Guid CleanPoint = new Guid("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
        private readonly int framesPerSecond;
        private IMFTransform transform;

        /// <summary>A <paramref name="bitrate"/> of 0 takes 2 bits a second a pixel.</summary>
        internal HostVideoEncoder(int width, int height, int framesPerSecond, int bitrate = 0)
        {
            Width = width;
            Height = height;
            this.framesPerSecond = framesPerSecond;
            Throw(MFStartup(0x20070, 0), "Media Foundation startup");
            try
            {
                transform = (IMFTransform)Activator.CreateInstance(System.Type.GetTypeFromCLSID(EncoderClass, true));
                Throw(transform.SetOutputType(0, MediaType(H264, bitrate != 0 ? bitrate : width * height * 2), 0), "H.264 output type");
                Throw(transform.SetInputType(0, MediaType(Nv12, 0), 0), "NV12 input type");
                Throw(transform.ProcessMessage(0x10000000, IntPtr.Zero), "begin streaming");
                Throw(transform.ProcessMessage(0x10000003, IntPtr.Zero), "start of stream");
            }
            catch { Dispose(); throw; }
        }

        internal int Width { get; }
        internal int Height { get; }

        private IMFMediaType MediaType(Guid subtype, int bitrate)
        {
            Throw(MFCreateMediaType(out IMFMediaType type), "media type");
            Throw(type.SetGUID(ref MajorType, ref Video), "major type");
            Throw(type.SetGUID(ref Subtype, ref subtype), "subtype");
            Throw(type.SetUINT64(ref FrameSize, (long)Width << 32 | (uint)Height), "frame size");
            Throw(type.SetUINT64(ref FrameRate, (long)framesPerSecond << 32 | 1), "frame rate");
            Throw(type.SetUINT32(ref Interlace, 2), "progressive");
            Throw(type.SetUINT64(ref Aspect, 1L << 32 | 1), "pixel aspect");
            if (bitrate != 0) Throw(type.SetUINT32(ref Bitrate, bitrate), "bitrate");
            return type;
        }

        /// <summary>
        /// Encodes one frame (<paramref name="stride"/> bytes a row, at least Width x Height);
        /// gives the packets ready so far.
        /// </summary>
        internal EncodedVideoFrames Encode(byte[] bgra, int stride, long milliseconds)
        {
            byte[] nv12 = ToNv12(bgra, stride, Width, Height);
            Throw(MFCreateMemoryBuffer(nv12.Length, out IMFMediaBuffer buffer), "input buffer");
            Throw(MFCreateSample(out IMFSample sample), "input sample");
            try
            {
                Throw(buffer.Lock(out IntPtr data, out _, out _), "input lock");
                Marshal.Copy(nv12, 0, data, nv12.Length);
                buffer.Unlock();
                buffer.SetCurrentLength(nv12.Length);
                sample.AddBuffer(buffer);
                sample.SetSampleTime(milliseconds * 10000);
                sample.SetSampleDuration(10000000 / framesPerSecond);
                Throw(transform.ProcessInput(0, sample, 0), "encode");
            }
            finally { Release(sample); Release(buffer); }
            var packets = new EncodedVideoFrames();
            while (Drain(milliseconds, packets)) { }
            return packets;
        }

        private bool Drain(long milliseconds, EncodedVideoFrames packets)
        {
            Throw(transform.GetOutputStreamInfo(0, out OutputStreamInfo info), "output info");
            IMFSample sample = null;
            var output = new OutputDataBuffer[1];
            if ((info.Flags & 0x100) == 0)
            {
                Throw(MFCreateMemoryBuffer(Math.Max(info.Size, Width * Height * 2), out IMFMediaBuffer buffer), "output buffer");
                Throw(MFCreateSample(out sample), "output sample");
                sample.AddBuffer(buffer);
                Release(buffer);
                output[0].Sample = Marshal.GetComInterfaceForObject(sample, typeof(IMFSample));
            }
            try
            {
                int result = transform.ProcessOutput(0, 1, output, out _);
                if (output[0].Events != IntPtr.Zero) Marshal.Release(output[0].Events);
                if (result == NeedMoreInput) return false;
                if (result == StreamChange)
                {
                    Throw(transform.GetOutputAvailableType(0, 0, out IMFMediaType type), "output type change");
                    Throw(transform.SetOutputType(0, type, 0), "output type change");
                    Release(type);
                    return true;
                }
                Throw(result, "encoder output");
                if (sample == null) sample = (IMFSample)Marshal.GetObjectForIUnknown(output[0].Sample);
                Throw(sample.ConvertToContiguousBuffer(out IMFMediaBuffer encoded), "output buffer");
                try
                {
                    Throw(encoded.Lock(out IntPtr data, out _, out int length), "output lock");
                    byte[] bytes = new byte[length];
                    Marshal.Copy(data, bytes, 0, length);
                    encoded.Unlock();
                    bool key = sample.GetUINT32(ref CleanPoint, out int clean) >= 0 && clean != 0;
                    if (length != 0) packets.Frames.Add(new EncodedVideoFrame { Data = ByteString.CopyFrom(bytes), Key = key, Pts = milliseconds });
                }
                finally { Release(encoded); }
                return true;
            }
            finally
            {
                if (output[0].Sample != IntPtr.Zero) Marshal.Release(output[0].Sample);
                Release(sample);
            }
        }

        /// <summary>
        /// BT.601 limited-range NV12; each chroma sample comes from the top-left pixel of its 2x2
        /// block.
        /// </summary>
        private static byte[] ToNv12(byte[] bgra, int stride, int width, int height)
        {
            byte[] nv12 = new byte[width * height * 3 / 2];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = y * stride + x * 4, b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                    nv12[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if ((x & 1) != 0 || (y & 1) != 0) continue;
                    int uv = width * height + (y / 2) * width + x;
                    nv12[uv] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    nv12[uv + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            return nv12;
        }

        /// <summary>The encoded packets a frame carries, whatever its codec.</summary>
        internal static EncodedVideoFrames GetPackets(VideoFrame frame)
        {
            switch (frame.UnionCase)
            {
                case VideoFrame.UnionOneofCase.Vp9S: return frame.Vp9S;
                case VideoFrame.UnionOneofCase.H264S: return frame.H264S;
                case VideoFrame.UnionOneofCase.H265S: return frame.H265S;
                case VideoFrame.UnionOneofCase.Vp8S: return frame.Vp8S;
                case VideoFrame.UnionOneofCase.Av1S: return frame.Av1S;
                default: return new EncodedVideoFrames();
            }
        }

        public void Dispose()
        {
            if (transform == null) return;
            Release(transform);
            transform = null;
            MFShutdown();
        }

        [StructLayout(LayoutKind.Sequential)] private struct OutputStreamInfo { public int Flags, Size, Alignment; }
        [StructLayout(LayoutKind.Sequential)] private struct OutputDataBuffer { public int StreamId; public IntPtr Sample; public int Status; public IntPtr Events; }

        [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFTransform
        {
            [PreserveSig] int GetStreamLimits(out int inputMinimum, out int inputMaximum, out int outputMinimum, out int outputMaximum);
            [PreserveSig] int GetStreamCount(out int inputs, out int outputs);
            [PreserveSig] int GetStreamIDs(int inputSize, IntPtr inputs, int outputSize, IntPtr outputs);
            [PreserveSig] int GetInputStreamInfo(int stream, IntPtr info);
            [PreserveSig] int GetOutputStreamInfo(int stream, out OutputStreamInfo info);
            [PreserveSig] int GetAttributes(out IntPtr attributes);
            [PreserveSig] int GetInputStreamAttributes(int stream, out IntPtr attributes);
            [PreserveSig] int GetOutputStreamAttributes(int stream, out IntPtr attributes);
            [PreserveSig] int DeleteInputStream(int stream);
            [PreserveSig] int AddInputStreams(int count, IntPtr ids);
            [PreserveSig] int GetInputAvailableType(int stream, int index, out IMFMediaType type);
            [PreserveSig] int GetOutputAvailableType(int stream, int index, out IMFMediaType type);
            [PreserveSig] int SetInputType(int stream, IMFMediaType type, int flags);
            [PreserveSig] int SetOutputType(int stream, IMFMediaType type, int flags);
            [PreserveSig] int GetInputCurrentType(int stream, out IMFMediaType type);
            [PreserveSig] int GetOutputCurrentType(int stream, out IMFMediaType type);
            [PreserveSig] int GetInputStatus(int stream, out int flags);
            [PreserveSig] int GetOutputStatus(out int flags);
            [PreserveSig] int SetOutputBounds(long lower, long upper);
            [PreserveSig] int ProcessEvent(int stream, IntPtr mediaEvent);
            [PreserveSig] int ProcessMessage(int message, IntPtr parameter);
            [PreserveSig] int ProcessInput(int stream, IMFSample sample, int flags);
            [PreserveSig] int ProcessOutput(int flags, int count, [In, Out] OutputDataBuffer[] buffers, out int status);
        }

        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateMemoryBuffer(int length, out IMFMediaBuffer buffer);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateSample(out IMFSample sample);
    }
}
