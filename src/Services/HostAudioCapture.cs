using System;
using System.IO;
using System.Threading.Tasks;
using Concentus;
using Concentus.Enums;
using DalraVio.Session;
using Google.Protobuf;
using Hbb;
using NAudio.Wave;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Sends what this computer plays to the viewer of one desktop session while the Audio
    /// permission is on and the viewer has not turned sound off (OptionMessage.DisableAudio);
    /// it stops with either and when the session ends. The connection manager only switches the
    /// session's permission flags, so they are read every 250 ms, as the clipboard loop reads its
    /// own; a frame sent after the switch is refused at once.
    /// </summary>
    internal sealed class HostAudioCapture
    {
        private const int Period = 250;
        private readonly ManagedIncomingConnection connection;

        internal HostAudioCapture(ManagedIncomingConnection connection, bool muted)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Muted = muted;
            _ = Task.Run(PollAsync);
        }

        /// <summary>The viewer's DisableAudio; the capture stops at the next read.</summary>
        internal volatile bool Muted;

        private async Task PollAsync()
        {
            HostAudioStream? stream = null;
            IDisposable? capture = null;
            bool failed = false;
            try
            {
                while (true)
                {
                    if (Muted || (connection.Permissions & HostPermission.Audio) == 0)
                    {
                        Stop(ref capture, ref stream);
                        failed = false;
                    }
                    else if (capture == null && !failed)
                    {
                        try
                        {
                            stream = new HostAudioStream(message => connection.Host.SendAsync(message, HostPermission.Audio, connection.Lifetime));
                            capture = WindowsLoopback.Open(stream.Write);
                        }
                        catch (Exception error)
                        {
                            // No output device, or Windows refused the format: tried again once
                            // sound is switched off and on.
                            failed = true;
                            WpfClientLog.Error("Incoming session sound could not start.", error);
                        }
                    }
                    await Task.Delay(Period, connection.Lifetime).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is OperationCanceledException || error is ObjectDisposedException) { }
            // The capture thread is joined off the thread that ended the session.
            await Task.Yield();
            Stop(ref capture, ref stream);
        }

        /// <summary>The capture thread ends before its encoder goes.</summary>
        private static void Stop(ref IDisposable? capture, ref HostAudioStream? stream)
        {
            capture?.Dispose();
            stream?.Dispose();
            capture = null;
            stream = null;
        }

        /// <summary>
        /// WASAPI loopback of the default output device, the only Windows-only part: NAudio's
        /// capture asks Windows to convert the device's mix format to the stream's 48 kHz stereo
        /// float (it initialises with AUTOCONVERTPCM), and hands each read to the stream.
        /// </summary>
        private static class WindowsLoopback
        {
            internal static IDisposable Open(Action<float[], int> write)
            {
                var capture = new WasapiLoopbackCapture
                {
                    WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(HostAudioStream.Rate, HostAudioStream.Channels)
                };
                float[] samples = new float[0];
                capture.DataAvailable += (sender, read) =>
                {
                    int count = read.BytesRecorded / sizeof(float);
                    if (samples.Length < count) samples = new float[count];
                    Buffer.BlockCopy(read.Buffer, 0, samples, 0, count * sizeof(float));
                    write(samples, count);
                };
                try { capture.StartRecording(); }
                catch
                {
                    capture.Dispose();
                    throw;
                }
                return capture;
            }
        }
    }

    /// <summary>
    /// Turns 48 kHz stereo float PCM into what the viewer's AudioPlaybackOwner plays: one
    /// Misc.AudioFormat, then each 20 ms of sound as an Opus AudioFrame. Runs anywhere; only the
    /// capture that feeds it needs Windows.
    /// </summary>
    internal sealed class HostAudioStream : IDisposable
    {
        internal const int Rate = 48000, Channels = 2, FrameSamples = Rate / 50;
        private readonly Func<Message, Task> send;
        private readonly IOpusEncoder encoder
            = OpusCodecFactory.CreateEncoder(Rate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        private readonly float[] frame = new float[FrameSamples * Channels];
        private readonly byte[] packet = new byte[4000];
        private int filled;
        private bool announced;

        internal HostAudioStream(Func<Message, Task> send)
        {
            this.send = send ?? throw new ArgumentNullException(nameof(send));
        }

        /// <summary>
        /// Takes <paramref name="count"/> interleaved samples and sends every frame they complete,
        /// waiting for each send; the format goes before the first frame that is sent.
        /// </summary>
        internal void Write(float[] samples, int count)
        {
            for (int at = 0; at < count;)
            {
                int take = Math.Min(count - at, frame.Length - filled);
                Array.Copy(samples, at, frame, filled, take);
                at += take;
                filled += take;
                if (filled < frame.Length) return;
                filled = 0;
                int length = encoder.Encode(frame, FrameSamples, packet, packet.Length);
                if (!announced)
                    announced = Send(new Message { Misc = new Misc { AudioFormat = new AudioFormat { SampleRate = Rate, Channels = Channels } } });
                if (announced)
                    Send(new Message { AudioFrame = new AudioFrame { Data = ByteString.CopyFrom(packet, 0, length) } });
            }
        }

        /// <summary>
        /// False when the session refused the message (permission off) or has ended.
        /// </summary>
        private bool Send(Message message)
        {
            try
            {
                send(message).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception error) when (error is UnauthorizedAccessException || error is OperationCanceledException
                || error is ObjectDisposedException || error is InvalidOperationException || error is IOException)
            {
                return false;
            }
        }

        public void Dispose() => encoder.Dispose();
    }
}
