/*
 * Disposable voice capture source that reads into byte packets, plus a delegate that sends one
 * packet tagged with session, round, token, rate and channels.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal interface IVoiceCaptureSource : IDisposable
    {
        int Rate { get; }
        int Channels { get; }
        void Start();
        int Read(byte[] packet);
    }

    internal delegate int VoiceAudioSend(ulong session, uint round, ulong token,
        int rate, int channels, byte[] packet, int length);
}
