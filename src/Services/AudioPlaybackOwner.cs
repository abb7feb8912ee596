using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Concentus;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Plays the peer's Opus audio for one viewer session generation. Events carry the media round
    /// of their owner ("audio-reset" = round, "audio-format" = round:rate:channels, "audio-packet"
    /// = round:base64, "audio-permission" = 1/0); data of another generation or round is dropped.
    /// Sound plays only while enabled locally and permitted by the peer.
    /// </summary>
    internal sealed class AudioPlaybackOwner : IDisposable
    {
        /// <summary>120 ms at 48 kHz, the longest Opus frame.</summary>
        private const int MaxFrameSamples = 5760;
        private readonly int generation;
        private readonly object gate = new object();
        private uint round;
        private bool enabled = true, permitted = true, disposed;
        private IAudioPacketDecoder? decoder;
        private IAudioPlaybackSink? sink;
        private float[] samples = new float[0];

        internal AudioPlaybackOwner(int sessionGeneration)
        {
            generation = sessionGeneration;
        }

        internal void SetEnabled(bool value)
        {
            lock (gate) { enabled = value; }
        }

        internal void Submit(int generation, string eventName, string payloadJson)
        {
            if (generation != this.generation) return;
            var parts = (payloadJson ?? string.Empty).Split(':');
            lock (gate)
            {
                if (disposed) return;
                try
                {
                    switch (eventName)
                    {
                        case "audio-permission":
                            permitted = payloadJson == "1";
                            break;
                        case "audio-reset":
                            if (TryRound(parts[0], out var next)) { round = next; CloseOutput(); }
                            break;
                        case "audio-format":
                            if (parts.Length == 3 && TryRound(parts[0], out var formatRound) && formatRound == round
                                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var rate)
                                && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count is 1 or 2)
                            {
                                CloseOutput();
                                samples = new float[MaxFrameSamples * count];
                                decoder = new OpusPacketDecoder(rate, count);
                                sink = new WaveOutSink(rate, count);
                            }
                            break;
                        case "audio-packet":
                            if (parts.Length == 2 && decoder != null && enabled && permitted
                                && TryRound(parts[0], out var packetRound) && packetRound == round)
                            {
                                var frames = decoder.Decode(Convert.FromBase64String(parts[1]), samples);
                                if (frames > 0) sink!.Write(samples, 0, frames);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A bad packet or a missing audio device ends playback for this round only.
                    WpfClientLog.Error("WPF audio playback failed; audio stays off until the next format.", ex);
                    CloseOutput();
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                CloseOutput();
            }
        }

        private static bool TryRound(string text, out uint value) =>
            uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value != 0;

        private void CloseOutput()
        {
            decoder?.Dispose();
            sink?.Dispose();
            decoder = null;
            sink = null;
        }

        private sealed class OpusPacketDecoder : IAudioPacketDecoder
        {
            private readonly IOpusDecoder opus;
            private readonly int channels;

            internal OpusPacketDecoder(int rate, int channels)
            {
                opus = OpusCodecFactory.CreateDecoder(rate, channels);
                this.channels = channels;
            }

            public int Decode(byte[] packet, float[] samples) => opus.Decode(packet, samples, samples.Length / channels, false);

            public void Dispose() => opus.Dispose();
        }

        /// <summary>
        /// Float PCM through the default waveOut device. Each write queues one buffer; finished
        /// buffers are freed on later writes, and past MaxQueued buffers new audio is dropped so
        /// latency cannot grow without bound.
        /// </summary>
        private sealed class WaveOutSink : IAudioPlaybackSink
        {
            private const int MaxQueued = 16, WaveHeaderDone = 1;
            private readonly int blockAlign;
            private readonly List<IntPtr> queued = new List<IntPtr>();
            private IntPtr device;

            [StructLayout(LayoutKind.Sequential)]
            private struct WaveFormat
            {
                internal short Tag, Channels;
                internal int SamplesPerSecond, AverageBytesPerSecond;
                internal short BlockAlign, BitsPerSample, ExtraSize;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct WaveHeader
            {
                internal IntPtr Data;
                internal int BufferLength, BytesRecorded;
                internal IntPtr User;
                internal int Flags, Loops;
                internal IntPtr Next, Reserved;
            }

            internal WaveOutSink(int rate, int channels)
            {
                blockAlign = channels * 4;
                var format = new WaveFormat
                {
                    Tag = 3, // IEEE float
                    Channels = (short)channels,
                    SamplesPerSecond = rate,
                    AverageBytesPerSecond = rate * blockAlign,
                    BlockAlign = (short)blockAlign,
                    BitsPerSample = 32,
                };
                var result = waveOutOpen(out device, -1, ref format, IntPtr.Zero, IntPtr.Zero, 0);
                if (result != 0) throw new InvalidOperationException("waveOutOpen failed: " + result);
            }

            public bool IsDefaultDevice => true;

            public int Write(float[] samples, int offset, int frames)
            {
                Reclaim(false);
                if (queued.Count >= MaxQueued) return 0;
                var bytes = frames * blockAlign;
                var header = new WaveHeader { Data = Marshal.AllocHGlobal(bytes), BufferLength = bytes };
                Marshal.Copy(samples, offset * (blockAlign / 4), header.Data, bytes / 4);
                var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
                Marshal.StructureToPtr(header, pointer, false);
                queued.Add(pointer);
                var size = Marshal.SizeOf<WaveHeader>();
                if (waveOutPrepareHeader(device, pointer, size) != 0 || waveOutWrite(device, pointer, size) != 0)
                {
                    waveOutReset(device); // marks the buffers still playing done, so freeing them is safe
                    Reclaim(true);
                    return 0;
                }
                return frames;
            }

            public void Dispose()
            {
                if (device == IntPtr.Zero) return;
                waveOutReset(device);
                Reclaim(true);
                waveOutClose(device);
                device = IntPtr.Zero;
            }

            private void Reclaim(bool all)
            {
                for (var i = queued.Count - 1; i >= 0; i--)
                {
                    var header = Marshal.PtrToStructure<WaveHeader>(queued[i]);
                    if (!all && (header.Flags & WaveHeaderDone) == 0) continue;
                    waveOutUnprepareHeader(device, queued[i], Marshal.SizeOf<WaveHeader>());
                    Marshal.FreeHGlobal(header.Data);
                    Marshal.FreeHGlobal(queued[i]);
                    queued.RemoveAt(i);
                }
            }

            [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr device, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
            [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);
            [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);
            [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr device, IntPtr header, int size);
            [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr device);
            [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr device);
        }
    }
}
