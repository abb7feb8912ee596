/*
 * Disposable contract for decoding one byte packet into a caller-supplied float sample buffer.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal interface IAudioPacketDecoder : IDisposable
    {
        int Decode(byte[] packet, float[] samples);
    }
}
