using System;
using System.Diagnostics;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Short round/token/epoch authorization. A reject never commits its format.
    /// </summary>
    internal sealed class ManagedVoiceGate
    {
        /// <summary>
        /// Clock in milliseconds, used only to age audio frames. Tests can inject it through the
        /// second constructor.
        /// </summary>
        private readonly Func<long> milliseconds;
        private readonly object gate = new object();
        private uint round;
        private ulong token;
        private bool active;
        private bool requested;
        private bool formatted;
        private int pending;

        internal ManagedVoiceGate()
            : this(() => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)))
        {
        }

        internal ManagedVoiceGate(Func<long> milliseconds)
        {
            this.milliseconds = milliseconds ?? throw new ArgumentNullException("milliseconds");
        }

        internal void Reset(uint value)
        {
            lock (gate)
            {
                // Late Stop/reject for an older round must not clear a new round.
                if (value < round) return;
                active = requested = formatted = false;
                round = value;
            }
        }

        internal ulong Request()
        {
            lock (gate)
            {
                // Tokens only grow and never wrap, so a token already handed out is never issued
                // again.
                if (token == ulong.MaxValue) throw new InvalidOperationException("Voice tokens exhausted.");
                // A new request cancels any active or pending session. Clearing formatted means
                // the next session must send its format again.
                token++; active = formatted = false; requested = true; return token;
            }
        }

        internal bool Requested(ulong value) { lock (gate) return requested && token == value; }

        internal bool Accept(uint expectedRound, ulong expectedToken)
        {
            lock (gate)
            {
                // The round must already have been set by Reset, and the token must be the latest
                // one from Request.
                if (!requested || round != expectedRound || token != expectedToken) return false;
                requested = false; active = true; formatted = false;
                return true;
            }
        }

        internal bool Stop(ulong? expectedToken = null)
        {
            lock (gate)
            {
                // Passing no token stops whatever session is current. Passing a token stops only
                // that session.
                if (expectedToken.HasValue && token != expectedToken.Value) return false;
                active = requested = formatted = false;
                return true;
            }
        }

        internal int Admit(uint expectedRound, ulong expectedToken, int rate, int channels, byte[] bytes,
            int length, out Packet packet)
        {
            packet = null;
            // Bad arguments return -2 before taking the lock. Frames are limited to 4096 bytes.
            if (bytes == null || length < 0 || length > 4096 || length > bytes.Length) return -2;
            lock (gate)
            {
                // 0 means the round or token is stale, or the session is inactive. The caller
                // should drop the data rather than report it as an error.
                if (!active || round != expectedRound || token != expectedToken) return 0;
                // A zero length marks a format packet. It must come first and only once per
                // activation, with one of the listed rates and 1 or 2 channels. Audio frames need
                // a committed format and must pass rate and channels as 0.
                bool formatPacket = length == 0;
                bool bad = formatPacket
                    ? formatted || (rate != 8000 && rate != 12000 && rate != 16000 && rate != 24000 && rate != 48000) ||
                        channels < 1 || channels > 2
                    : !formatted || rate != 0 || channels != 0;
                // -2 means the input breaks the format rules. -1 means 20 packets are already
                // pending, so the caller should back off and retry.
                if (bad || pending >= 20) return bad ? -2 : -1;

                Hbb.Message message;
                if (formatPacket)
                {
                    message = new Hbb.Message { Misc = new Misc {
                        AudioFormat = new AudioFormat { SampleRate = (uint)rate, Channels = (uint)channels } } };
                }
                else
                {
                    message = new Hbb.Message { AudioFrame = new AudioFrame {
                        Data = Google.Protobuf.ByteString.CopyFrom(bytes, 0, length) } };
                }
                // The packet records the round, token and creation time so Current can later
                // recheck them against the gate.
                packet = new Packet(this, expectedRound, expectedToken, milliseconds(), formatPacket, message);
                // The format is committed only after the packet is created. Rejected can undo it
                // if the send fails.
                if (formatPacket) formatted = true;
                // Each admitted packet must be disposed exactly once, or pending never drops back
                // below 20.
                pending++;
                return 1;
            }
        }

        internal sealed class Packet : IDisposable
        {
            private readonly ManagedVoiceGate owner;
            private readonly uint round;
            private readonly ulong token;
            private readonly long at;
            private readonly bool format;
            private bool disposed;
            internal Hbb.Message Message { get; }

            internal Packet(ManagedVoiceGate owner, uint round, ulong token, long at, bool format, Hbb.Message message)
            { this.owner = owner; this.round = round; this.token = token; this.at = at; this.format = format; Message = message; }

            internal bool Current()
            {
                lock (owner.gate)
                {
                    // Audio frames expire after 200 ms; format packets never expire. A negative
                    // age from a clock going backwards counts as stale.
                    long age = owner.milliseconds() - at;
                    return !disposed && owner.active && owner.round == round && owner.token == token &&
                        (format || (age >= 0 && age <= 200));
                }
            }

            internal void Rejected()
            {
                lock (owner.gate)
                {
                    // Only a rejected format packet from the still-current session clears
                    // formatted. That lets the next zero-length packet resend the format.
                    if (!disposed && format && owner.round == round && owner.token == token) owner.formatted = false;
                }
                Dispose();
            }

            public void Dispose()
            {
                lock (owner.gate)
                {
                    // Repeat disposal is ignored so pending is decremented only once.
                    if (disposed) return;
                    disposed = true; owner.pending--;
                }
            }
        }
    }
}
