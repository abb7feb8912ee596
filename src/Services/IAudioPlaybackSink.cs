/*
 * Disposable audio output that accepts float sample frames and reports whether it uses the default
 * device.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal interface IAudioPlaybackSink : IDisposable
    {
        int Write(float[] samples, int offset, int frames);
        bool IsDefaultDevice { get; }
    }
}
