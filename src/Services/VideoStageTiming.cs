/*
 * These classes support viewer input, voice and diagnostics. VideoStageTiming logs average and
 * maximum stage durations per window. The route and receipt classes forward keyboard and mouse
 * packets only for a matching session and epoch, and remember held keys and buttons so their
 * releases can be sent later. A voice owner runs microphone capture on one background worker and
 * streams packets through a send callback, gated by round and token checks; a native microphone
 * wrapper backs it, and VtScreen is a small text terminal grid. In the receipt and voice classes,
 * one lock guards all state, a retired or disposed flag stops further work, and send callbacks run
 * while that lock is held.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Accumulates durations over a window of at least five seconds, shared by every stage name
    /// passed to Record; all counters change under _sync, so several threads may record at once.
    /// </summary>
    internal sealed class VideoStageTiming
    {
        private readonly object _sync = new object();
        /// <summary>
        /// The window start is a raw Stopwatch timestamp, so the first window begins at
        /// construction rather than at the first Record call.
        /// </summary>
        private long _since = Stopwatch.GetTimestamp();
        private long _count;
        private double _totalMs;
        private double _maxMs;

        public void Record(string stage, long elapsedTicks)
        {
            string line = null;
            lock (_sync)
            {
                long now = Stopwatch.GetTimestamp();
                // Converts Stopwatch ticks to milliseconds, clamping negatives to zero; with a
                // Frequency of 10,000,000, elapsedTicks of 50,000 gives 5.0 ms.
                double ms = Math.Max(0, elapsedTicks) * 1000.0 /
                    Stopwatch.Frequency;
                _count++;
                _totalMs += ms;
                _maxMs = Math.Max(_maxMs, ms);
                double seconds = (now - _since) / (double)Stopwatch.Frequency;
                // The window closes on the first call at or after five seconds, so its length
                // depends on call rate. The logged stage is the one of that call, while calls, avg
                // and max cover every call since the last reset.
                if (seconds >= 5.0)
                {
                    line = string.Format(CultureInfo.InvariantCulture,
                        "WPF video timing stage={0} calls={1} avg_ms={2:F2} " +
                        "max_ms={3:F2} window_s={4:F2}",
                        stage, _count, _totalMs / _count, _maxMs, seconds);
                    _since = now;
                    _count = 0;
                    _totalMs = _maxMs = 0;
                }
            }
            // Logging happens after the lock is released, so a slow log write does not hold up
            // other recording threads.
            if (line != null) WpfClientLog.Info(line);
        }
    }

    /// <summary>
    /// Binds a send callback to one session and input epoch, and rejects packets addressed to any
    /// other id.
    /// </summary>
    internal sealed class ViewerInputRoute
    {
        private readonly ulong session;
        private readonly ulong epoch;
        private readonly Func<ulong, ulong, string, bool> send;

        internal ViewerInputRoute(ulong session, ulong epoch,
            Func<ulong, ulong, string, bool> send)
        {
            this.session = session;
            this.epoch = epoch;
            this.send = send ?? throw new ArgumentNullException(nameof(send));
        }

        internal bool Send(ulong id, string packet)
        {
            // A zero id, a zero epoch or a null packet is refused without calling send. Otherwise
            // the result is whatever the callback returns, and exceptions from it propagate.
            return id != 0 && id == session && epoch != 0 && packet != null &&
                send(id, epoch, packet);
        }
    }

    /// <summary>
    /// Owns the key presses that have produced agent downs. A row is owned
    /// only after its down packet was sent. A failed callback leaves the row
    /// owned.
    /// </summary>
    internal sealed class ViewerKeyReceipts
    {
        /// <summary>
        /// Key values index held directly, so valid keys are 1 through 255; key 0 is never owned.
        /// </summary>
        internal const int Capacity = 256;
        private readonly object gate = new object();
        /// <summary>
        /// Captures the constructing thread; Send and Release refuse calls from any other thread.
        /// </summary>
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// held[key] stores the encoding used for that key's down packet, so the matching up is
        /// built from the same encoding even if the caller later offers a different candidate.
        /// </summary>
        private readonly Encoding[] held = new Encoding[Capacity];
        private readonly Func<ulong, string, bool> send;
        private readonly ulong session;
        private readonly ulong epoch;
        private bool retired;
        /// <summary>
        /// Monitor locks are reentrant on the same thread, so busy stops a send callback from
        /// re-entering Send or Release and changing held mid-call.
        /// </summary>
        private bool busy;

        internal int Generation { get; }
        internal int Count { get; private set; }

        internal ViewerKeyReceipts(ulong session, int generation,
            ulong epoch, Func<ulong, string, bool> send)
        {
            // A zero session is refused here, so no packet is ever sent to session 0.
            if (session == 0) throw new ArgumentOutOfRangeException(nameof(session));
            this.session = session;
            Generation = generation;
            this.epoch = epoch;
            this.send = send ?? throw new ArgumentNullException(nameof(send));
        }

        internal bool Owns(int key)
        {
            lock (gate)
                return !retired && key > 0 && key < Capacity && held[key] != null;
        }

        /// <summary>
        /// True only while not retired, and only when session, generation and a nonzero epoch all
        /// equal the values given at construction.
        /// </summary>
        internal bool MatchesRoute(ulong id, int generation, ulong inputEpoch)
        {
            lock (gate)
                return !retired && id == session && generation == Generation &&
                    inputEpoch != 0 && inputEpoch == epoch;
        }

        internal bool Send(int key, bool down, Encoding candidate,
            int modifiers)
        {
            lock (gate)
            {
                // Modifiers are limited to 0..15, four flag bits.
                if (retired || busy || Thread.CurrentThread.ManagedThreadId != thread ||
                    key <= 0 || key >= Capacity || modifiers < 0 || modifiers > 15)
                    return false;
                Encoding owned = held[key];
                // An up for a key that was never owned succeeds without sending anything, so stray
                // releases do not reach the agent.
                if (!down && owned == null) return true;
                // An owned key always uses its stored encoding; the candidate is used only for a
                // first down.
                Encoding encoding = owned ?? candidate;
                if (encoding == null) return false;
                string packet = encoding.Packet(down, modifiers);
                // Both the requested packet and the plain release packet are built before sending,
                // so a key can never become owned unless its release is buildable. For example, an
                // encoding of unknown kind yields null and the down is refused.
                if (packet == null || encoding.Packet(false, 0) == null)
                    return false;
                busy = true;
                try
                {
                    // If send returns false or throws, held and Count stay as they were, and busy
                    // is still cleared by finally.
                    if (!send(session, packet)) return false;
                    // Retire may run from inside the callback on this thread. In that case the
                    // packet went out, but no ownership is recorded and false is returned.
                    if (retired) return false;
                    // A repeated down for an already owned key resends with the stored encoding
                    // but leaves Count unchanged.
                    if (down && owned == null)
                    {
                        held[key] = encoding;
                        Count++;
                    }
                    else if (!down)
                    {
                        held[key] = null;
                        Count--;
                    }
                    return true;
                }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// Sends an up for every owned key, or only for modifier encodings when modifiersOnly is
        /// true, and returns how many were released. Keys whose send is refused or throws stay
        /// owned.
        /// </summary>
        internal int Release(bool modifiersOnly)
        {
            lock (gate)
            {
                if (retired || busy || Thread.CurrentThread.ManagedThreadId != thread)
                    return 0;
                busy = true;
                int released = 0;
                try
                {
                    // Stops early if a callback retires this instance, since Retire has already
                    // cleared every row.
                    for (int key = 1; key < Capacity && !retired; key++)
                    {
                        Encoding encoding = held[key];
                        if (encoding == null || (modifiersOnly && !encoding.Modifier))
                            continue;
                        try
                        {
                            if (!send(session, encoding.Packet(false, 0)) || retired)
                                continue;
                            held[key] = null;
                            Count--;
                            released++;
                        }
                        catch (Exception)
                        {
                            // One refused release must not leave other agent
                            // downs owned or let the throw escape Window input.
                        }
                    }
                    return released;
                }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// Retire has no thread or busy check and drops ownership without sending any ups.
        /// Afterwards Owns, MatchesRoute, Send and Release all refuse.
        /// </summary>
        internal void Retire()
        {
            lock (gate)
            {
                retired = true;
                Array.Clear(held, 0, held.Length);
                Count = 0;
            }
        }

        /// <summary>
        /// Describes how one key is turned into packets; kind selects which builder is used.
        /// </summary>
        internal sealed class Encoding
        {
            private readonly int kind;
            private readonly uint code;
            private readonly string name;
            private readonly string layout;
            internal readonly bool Modifier;

            internal Encoding(int kind, uint code, string name, string layout,
                bool modifier)
            {
                this.kind = kind;
                this.code = code;
                this.name = name;
                this.layout = layout;
                Modifier = modifier;
            }

            /// <summary>
            /// Kinds 0 and 1 pass code, layout and the modifier bits as one value to
            /// KeyboardPacketBuilder.VirtualKey or ScanCode. Kind 2 splits bits 1, 2, 4 and 8 into
            /// separate flags for Named. Any other kind gives null.
            /// </summary>
            internal string Packet(bool down, int modifiers)
            {
                switch (kind)
                {
                    case 0:
                        return KeyboardPacketBuilder.VirtualKey(
                            code, down, layout, modifiers);
                    case 1:
                        return KeyboardPacketBuilder.ScanCode(
                            code, down, layout, modifiers);
                    case 2:
                        return KeyboardPacketBuilder.Named(name, down, false,
                            (modifiers & 1) != 0, (modifiers & 2) != 0,
                            (modifiers & 4) != 0, (modifiers & 8) != 0, layout);
                    default:
                        return null;
                }
            }
        }
    }

    /// <summary>
    /// Owns received mouse-down transitions for a mouse generation. A new
    /// action is remembered only after a send succeeds.
    /// </summary>
    internal sealed class ViewerMouseReceipts
    {
        private readonly object gate = new object();
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// One slot per button index 0..4; a slot holds the logical button code sent with that
        /// index's press, or 0 when not held.
        /// </summary>
        private readonly int[] held = new int[5];
        private readonly ulong session;
        private readonly ulong epoch;
        private readonly Func<ulong, string, bool> send;
        private bool retired;
        private bool busy;

        internal int Generation { get; }
        internal bool IsRetired { get { lock (gate) return retired; } }
        /// <summary>
        /// Bit i is set while slot i is held; a retired instance reports 0.
        /// </summary>
        internal int HeldMask
        {
            get { lock (gate)
                {
                    int result = 0;
                    if (!retired)
                        for (int i = 0; i < held.Length; i++)
                            if (held[i] != 0) result |= 1 << i;
                    return result;
                }
            }
        }

        internal ViewerMouseReceipts(ulong session, int generation,
            ulong epoch, Func<ulong, string, bool> send)
        {
            if (session == 0) throw new ArgumentOutOfRangeException(nameof(session));
            this.session = session;
            Generation = generation;
            this.epoch = epoch;
            this.send = send ?? throw new ArgumentNullException(nameof(send));
        }

        internal bool MatchesRoute(ulong id, int generation, ulong inputEpoch)
        {
            lock (gate)
                return !retired && id == session && generation == Generation &&
                    inputEpoch != 0 && inputEpoch == epoch;
        }

        internal bool Send(int mask, int x, int y, bool alt, bool ctrl,
            bool shift, bool command, int context)
        {
            lock (gate)
            {
                if (retired || busy || Thread.CurrentThread.ManagedThreadId != thread)
                    return false;
                // The low three bits of mask give the event type and the higher bits the button
                // bit. Only types 1 and 2, press and release for ownership, touch held; every
                // other type is built and sent unchanged.
                int type = mask & 7;
                int buttonIndex = -1;
                int logical = 0;
                if (type == 1 || type == 2)
                {
                    // The button bit must be exactly one of 1, 2, 4, 8 or 16; any other value,
                    // including several bits, is refused.
                    int bit = mask >> 3;
                    for (int i = 0; i < held.Length; i++)
                        if (bit == 1 << i) buttonIndex = i;
                    if (buttonIndex < 0) return false;
                    // A release for a button that is not held succeeds without sending.
                    if (type == 2 && held[buttonIndex] == 0) return true;
                    // Agent mouse codes are logical buttons, not raw Windows
                    // XButton flags. Their release is proven by emitting the
                    // exact action produced by the earlier non-release event.
                    if ((context & 1) == 0 || (context & ~0xFF) != 0)
                        return false;
                    logical = held[buttonIndex];
                    // A held button reuses its stored code. Otherwise, with context bit 4 set,
                    // bits 1 and 2 swap to codes 2 and 1, and any other bit is its own code.
                    // Example: mask 17 (bit 2, type 1) with context 5 gives logical 1, mask 9 and
                    // context 1.
                    if (logical == 0) logical = (context & 4) != 0 && bit <= 2 ? bit == 1 ? 2 : 1 : bit;
                    mask = (logical << 3) | type;
                    // Bit 4 is cleared once its mapping is applied, so the builder receives only
                    // the remaining context bits.
                    context &= ~4;
                }
                string packet = MousePacketBuilder.Build(mask, x, y, alt, ctrl,
                    shift, command, context);
                if (packet == null) return false;
                busy = true;
                try
                {
                    // A false or throwing send, or retirement during the callback, leaves held
                    // unchanged.
                    if (!send(session, packet) || retired) return false;
                    if (buttonIndex >= 0)
                    {
                        // On a press, any other slot holding the same logical code is cleared, so
                        // each code is owned by one slot at most. With the swap active, index 0
                        // maps to code 2, which index 1 also uses without the swap.
                        if (type == 1)
                            for (int i = 0; i < held.Length; i++)
                                if (i != buttonIndex && held[i] == logical)
                                    held[i] = 0;
                        held[buttonIndex] = type == 1 ? logical : 0;
                    }
                    return true;
                }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// Sends a release for each held slot, using its stored logical code at position 0,0 with
        /// context 1, and returns how many slots were cleared; slots whose send fails stay held.
        /// </summary>
        internal int Release()
        {
            lock (gate)
            {
                if (retired || busy || Thread.CurrentThread.ManagedThreadId != thread)
                    return 0;
                busy = true;
                int result = 0;
                try
                {
                    for (int i = 0; i < held.Length && !retired; i++)
                    {
                        if (held[i] == 0) continue;
                        try
                        {
                            string packet = MousePacketBuilder.Build(
                                (held[i] << 3) | 2, 0, 0, false, false, false,
                                false, 1);
                            if (!send(session, packet) || retired) continue;
                            held[i] = 0;
                            result++;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return result;
                }
                finally { busy = false; }
            }
        }

        /// <summary>
        /// Drops all held buttons without sending releases, and makes every later Send, Release and
        /// MatchesRoute refuse.
        /// </summary>
        internal void Retire()
        {
            lock (gate)
            {
                retired = true;
                Array.Clear(held, 0, held.Length);
            }
        }
    }

    /// <summary>
    /// Starts and stops microphone streaming on named commands for one generation. A single
    /// background worker opens a new capture source for each accepted start.
    /// </summary>
    internal sealed class VoiceCaptureOwner : IDisposable
    {
        private readonly object _gate = new object();
        private readonly int _generation;
        private readonly Func<IVoiceCaptureSource> _factory;
        private readonly VoiceAudioSend _send;
        private readonly Action<string> _diagnostic;
        private readonly Action<ulong, ulong> _failure;
        /// <summary>
        /// Set once by Bind; starts are ignored until it is nonzero.
        /// </summary>
        private ulong _session;
        /// <summary>
        /// The last accepted start token. A new start must exceed it, and audio-reset does not
        /// reset it.
        /// </summary>
        private ulong _token;
        /// <summary>
        /// Taken from the latest audio-reset; _haveRound records whether any reset has arrived yet.
        /// </summary>
        private uint _round;
        private bool _haveRound;
        private bool _disposed;
        private bool _active;
        private IVoiceCaptureSource _source;
        private Thread _worker;

        /// <summary>
        /// The default wiring uses the native microphone source and the client log.
        /// </summary>
        internal VoiceCaptureOwner(int generation, VoiceAudioSend send,
            Action<ulong, ulong> failure)
            : this(generation, send, () => new FfmpegVoiceCapture(),
                WpfClientLog.Info, failure) { }

        internal VoiceCaptureOwner(int generation, VoiceAudioSend send,
            Func<IVoiceCaptureSource> factory, Action<string> diagnostic,
            Action<ulong, ulong> failure)
        {
            _generation = generation;
            _send = send;
            _factory = factory;
            _diagnostic = diagnostic;
            _failure = failure;
        }

        internal void Bind(ulong session)
        {
            // Only the first nonzero session binds; later calls are ignored, and nothing binds
            // after Dispose.
            lock (_gate) if (_session == 0 && !_disposed) _session = session;
        }

        internal void Submit(int generation, string name, string payload)
        {
            lock (_gate)
            {
                // Commands for another generation, commands after disposal, and payloads that are
                // null or longer than 32 characters are ignored.
                if (_disposed || generation != _generation || payload == null ||
                    payload.Length > 32)
                    return;
                if (name == "audio-reset")
                {
                    uint reset;
                    // NumberStyles.None accepts digits only, with no sign or spaces. A reset equal
                    // to the current round is accepted and still stops capture, while a lower one
                    // is ignored.
                    if (!uint.TryParse(payload, NumberStyles.None,
                            CultureInfo.InvariantCulture, out reset) ||
                        (_haveRound && reset < _round))
                        return;
                    StopLocked();
                    _round = reset;
                    _haveRound = true;
                    return;
                }
                if (name == "voice-capture-stop")
                {
                    ulong stopToken;
                    // A stop applies only when its token equals the current start token; a stale
                    // stop is ignored.
                    if (ulong.TryParse(payload, NumberStyles.None,
                            CultureInfo.InvariantCulture, out stopToken) &&
                        stopToken == _token)
                        StopLocked();
                    return;
                }
                if (name != "voice-capture-start" || !_haveRound || _session == 0)
                    return;
                // The start payload is round:token. With round 3 and last token 12, "3:17" is
                // accepted, while "3:12" or "2:20" is ignored.
                string[] parts = payload.Split(':');
                uint round;
                ulong token;
                if (parts.Length != 2 ||
                    !uint.TryParse(parts[0], NumberStyles.None,
                        CultureInfo.InvariantCulture, out round) ||
                    !ulong.TryParse(parts[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out token) ||
                    round != _round || token == 0 || token <= _token)
                    return;
                // Any running source is disposed first, so the worker sees the token change and
                // reopens capture for the new token.
                StopLocked();
                _token = token;
                _active = true;
                // The worker thread is created once and reused for every later start.
                if (_worker == null)
                {
                    _worker = new Thread(Run) {
                        IsBackground = true,
                        Name = "DalraVio C# voice capture"
                    };
                    _worker.SetApartmentState(ApartmentState.MTA);
                    // If Start throws, the worker reference and active flag are cleared and the
                    // exception reaches the caller.
                    try { _worker.Start(); }
                    catch { _worker = null; _active = false; throw; }
                }
                // Wakes the worker if it is waiting in Run for _active.
                Monitor.PulseAll(_gate);
            }
        }

        internal void Stop()
        {
            lock (_gate) StopLocked();
        }

        /// <summary>
        /// Must be called with _gate held. Clearing _active, disposing the source and pulsing let
        /// the worker see on its next check that its start is no longer current.
        /// </summary>
        private void StopLocked()
        {
            _active = false;
            var source = _source;
            _source = null;
            source?.Dispose();
            Monitor.PulseAll(_gate);
        }

        /// <summary>
        /// The worker's loops continue only while the round and token they captured are still
        /// active and the owner is not disposed.
        /// </summary>
        private bool Current(uint round, ulong token)
        {
            return !_disposed && _active && _round == round && _token == token;
        }

        /// <summary>
        /// Each pass waits for an active start, opens a source, negotiates its format, then streams
        /// packets until the start stops being current; finally disposes that pass's source.
        /// </summary>
        private void Run()
        {
            // One 4096-byte buffer is reused for every format send, read and packet send.
            byte[] packet = new byte[4096];
            while (true)
            {
                uint round; ulong token, session;
                lock (_gate)
                {
                    while (!_disposed && !_active) Monitor.Wait(_gate);
                    if (_disposed) break;
                    round = _round; token = _token; session = _session;
                }
                IVoiceCaptureSource source = null;
                try
                {
                    // The factory runs outside the lock. If the start was superseded meanwhile,
                    // continue skips to finally, which disposes the new source.
                    source = _factory();
                    lock (_gate)
                    {
                        if (!Current(round, token)) continue;
                        _source = source;
                    }
                    bool transmitting = false;
                    while (!transmitting)
                    {
                        lock (_gate)
                        {
                            if (!Current(round, token)) break;
                            // The first send carries rate and channels with length 0. Result 1
                            // starts the microphone, -1 waits up to 10 ms and retries, and
                            // anything else ends the pass as a failure.
                            int result = _send(session, round, token,
                                source.Rate, source.Channels, packet, 0);
                            if (result == 1)
                            {
                                source.Start();
                                transmitting = true;
                            }
                            else if (result == -1)
                            {
                                Monitor.Wait(_gate, 10);
                            }
                            else throw new InvalidOperationException(
                                "Voice format transport refused.");
                        }
                    }
                    if (!transmitting) continue;
                    while (true)
                    {
                        // Read runs outside the lock, so Stop and Submit are not blocked while a
                        // read waits.
                        lock (_gate) if (!Current(round, token)) break;
                        int read = source.Read(packet);
                        if (read < 0 || read > packet.Length)
                            throw new InvalidOperationException(
                                "Invalid captured voice packet.");
                        lock (_gate)
                        {
                            if (!Current(round, token)) break;
                            // A zero-length read sends nothing and loops back to the currency
                            // check.
                            if (read == 0)
                            {
                                continue;
                            }
                            int result = _send(session, round, token, 0, 0,
                                packet, read);
                            // A result of -1 drops only this packet and streaming continues; any
                            // result other than 1 or -1 ends the pass.
                            if (result != 1 && result != -1)
                                throw new InvalidOperationException(
                                    "Voice packet transport retired.");
                        }
                    }
                }
                catch (Exception e)
                {
                    bool owns;
                    lock (_gate)
                    {
                        // Only a failure of the still-current start marks capture inactive and is
                        // reported; failures after a stop or a newer start stay silent.
                        owns = Current(round, token);
                        if (owns) _active = false;
                    }
                    if (owns)
                    {
                        try
                        {
                            _diagnostic("C# voice capture stopped: " + e.Message);
                            // These callbacks run outside the lock, and their own exceptions are
                            // swallowed so the worker keeps looping.
                            _failure(session, token);
                        }
                        catch { }
                    }
                }
                finally
                {
                    // Clears _source only if it still refers to this pass's source, since
                    // StopLocked may already have taken and disposed it.
                    lock (_gate) if (ReferenceEquals(_source, source)) _source = null;
                    source?.Dispose();
                }
            }
        }

        /// <summary>
        /// Stops capture, and the pulse in StopLocked lets a waiting worker leave its loop. Dispose
        /// does not wait for the thread; Join does that.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                StopLocked();
            }
        }

        internal bool Join(int milliseconds)
        {
            Thread worker;
            lock (_gate) worker = _worker;
            // True when no worker was ever started or it ended within the timeout.
            return worker == null || worker.Join(milliseconds);
        }
    }

    /// <summary>
    /// Wraps one native microphone capture handle: opened in the constructor, started, read packet
    /// by packet, and destroyed in Dispose.
    /// </summary>
    internal sealed class FfmpegVoiceCapture : IVoiceCaptureSource
    {
        [System.Runtime.InteropServices.DllImport(
            "dalravio.dll",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int dalravio_audio_capture_create_microphone(
            out IntPtr handle, out int rate, out int channels);

        [System.Runtime.InteropServices.DllImport(
            "dalravio.dll",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int dalravio_audio_capture_start(IntPtr handle);

        [System.Runtime.InteropServices.DllImport(
            "dalravio.dll",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int dalravio_audio_capture_read(
            IntPtr handle,
            [System.Runtime.InteropServices.Out] byte[] packet,
            int capacity, out int length, out int error);

        [System.Runtime.InteropServices.DllImport(
            "dalravio.dll",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int dalravio_audio_capture_destroy(IntPtr handle);

        private IntPtr _handle;
        public int Rate { get; private set; }
        public int Channels { get; private set; }

        internal FfmpegVoiceCapture()
        {
            int rate, channels;
            // A nonzero return or a zero handle makes the constructor throw, so no instance holds
            // a handle that failed to open.
            if (dalravio_audio_capture_create_microphone(out _handle, out rate, out channels) != 0 ||
                _handle == IntPtr.Zero)
                throw new InvalidOperationException("Default microphone unavailable.");
            Rate = rate; Channels = channels;
        }

        public void Start()
        {
            // CompareExchange with equal values is an atomic read of _handle, matching the atomic
            // swap in Dispose.
            if (dalravio_audio_capture_start(
                    Interlocked.CompareExchange(ref _handle, IntPtr.Zero, IntPtr.Zero)) != 0)
                throw new InvalidOperationException("Microphone start refused.");
        }

        public int Read(byte[] packet)
        {
            int length, error;
            int status = dalravio_audio_capture_read(
                Interlocked.CompareExchange(ref _handle, IntPtr.Zero, IntPtr.Zero),
                packet, packet.Length,
                out length, out error);
            // Status 1 returns the packet length and status 2 returns 0 with no data. Any other
            // status throws, reporting the status and the error value in hex.
            if (status != 1 && status != 2)
                throw new InvalidOperationException($"Microphone stopped: status={status} hr={error:X8}");
            return status == 1 ? length : 0;
        }

        public void Dispose()
        {
            // Exchange makes destroy run only once even if Dispose is called twice; later starts
            // and reads pass a zero handle.
            IntPtr handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
            if (handle != IntPtr.Zero) dalravio_audio_capture_destroy(handle);
        }
    }

    /// <summary>
    /// Keeps a character grid plus up to 2000 scrolled-off lines, fed by Write and turned into text
    /// by Render. It handles carriage return, line feed, backspace, tab and ESC [ sequences for
    /// cursor moves and clearing, and ignores other control characters.
    /// </summary>
    internal sealed class VtScreen
    {
        private const int ScrollbackLimit = 2000;
        private readonly System.Collections.Generic.Queue<string> _scrollback =
            new System.Collections.Generic.Queue<string>();
        /// <summary>
        /// Cells start as null chars until Resize fills them with spaces; IsBlank treats both as
        /// empty.
        /// </summary>
        private char[,] _cells = new char[24, 80];
        private int _rows = 24;
        private int _cols = 80;
        private int _x;
        private int _y;
        private bool _escape;
        private bool _inCsi;
        private readonly StringBuilder _csiArgs = new StringBuilder();

        internal void Resize(int rows, int cols)
        {
            // Sizes are clamped to 5..80 rows and 20..240 columns. The top-left overlap of the old
            // grid is kept, new cells become spaces, and the cursor is pulled inside the new
            // bounds.
            rows = Math.Max(5, Math.Min(80, rows));
            cols = Math.Max(20, Math.Min(240, cols));
            var next = new char[rows, cols];
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                    next[y, x] = ' ';
            int copyRows = Math.Min(rows, _rows);
            int copyCols = Math.Min(cols, _cols);
            for (int y = 0; y < copyRows; y++)
                for (int x = 0; x < copyCols; x++)
                    next[y, x] = _cells[y, x];
            _cells = next;
            _rows = rows;
            _cols = cols;
            _x = Math.Min(_x, cols - 1);
            _y = Math.Min(_y, rows - 1);
        }

        internal void Write(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (char ch in text)
                WriteChar(ch);
        }

        internal string Render(bool cursorOn)
        {
            // The capacity guess allows eight characters per scrollback line plus the grid with
            // one newline per row.
            var builder = new StringBuilder(_scrollback.Count * 8 +
                _rows * (_cols + 1));
            foreach (string line in _scrollback)
            {
                builder.Append(line);
                builder.Append('\n');
            }
            for (int y = 0; y < _rows; y++)
            {
                int end = _cols;
                // Trailing blanks are dropped per row, except the cell under a shown cursor, so
                // the cursor block stays visible at a line end.
                while (end > 0 && IsBlank(_cells[y, end - 1]) &&
                    !(cursorOn && end - 1 == _x && y == _y))
                    end--;
                for (int x = 0; x < end; x++)
                    builder.Append(cursorOn && x == _x && y == _y ? '█' : _cells[y, x]);
                if (y + 1 < _rows)
                    builder.Append('\n');
            }
            // Trailing blank rows end up as trailing newlines, which are trimmed.
            return builder.ToString().TrimEnd('\n');
        }

        private void WriteChar(char ch)
        {
            // After ESC only '[' starts a sequence; any other character is dropped along with the
            // ESC.
            if (_escape)
            {
                if (ch == '[')
                {
                    _escape = false;
                    _inCsi = true;
                    _csiArgs.Clear();
                    return;
                }
                _escape = false;
                return;
            }
            if (_inCsi)
            {
                // Characters between '[' and a final character in '@'..'~' are collected as
                // arguments; for example, ESC [ 5 ; 10 H moves the cursor to row 5, column 10.
                if (ch >= '@' && ch <= '~')
                {
                    ApplyCsi(ch, _csiArgs.ToString());
                    _inCsi = false;
                    return;
                }
                _csiArgs.Append(ch);
                return;
            }
            switch (ch)
            {
                case '\r': _x = 0; return;
                case '\n': LineFeed(); return;
                case '\b': if (_x > 0) _x--; return;
                // Tab moves to the next multiple of eight, capped at the last column; from column
                // 13, (13+8)&~7 gives 16.
                case '\t': _x = Math.Min(_cols - 1, (_x + 8) & ~7); return;
                case '\v':
                case '\f':
                case '\x1b':
                    if (ch == '\x1b') _escape = true;
                    return;
            }
            // Any other character below space is ignored.
            if (ch < ' ') return;
            Put(ch);
        }

        private void ApplyCsi(char command, string args)
        {
            // Arguments split on ';', and a missing or unparsable argument takes the default given
            // to Read.
            var parts = string.IsNullOrEmpty(args)
                ? new string[0] : args.Split(';');
            switch (command)
            {
                case 'H':
                case 'f':
                    // Positions are 1-based in the sequence and clamped to the grid, so a bare ESC
                    // [ H goes to row 0, column 0.
                    _y = Math.Max(0, Math.Min(_rows - 1,
                        Read(parts, 0, 1) - 1));
                    _x = Math.Max(0, Math.Min(_cols - 1,
                        Read(parts, 1, 1) - 1));
                    break;
                // Relative moves are computed in long, so a huge count cannot overflow before it
                // is clamped.
                case 'A': _y = (int)Math.Max(0L, Math.Min(_rows - 1L,
                    (long)_y - Read(parts, 0, 1))); break;
                case 'B': _y = (int)Math.Max(0L, Math.Min(_rows - 1L,
                    (long)_y + Read(parts, 0, 1))); break;
                case 'C': _x = (int)Math.Max(0L, Math.Min(_cols - 1L,
                    (long)_x + Read(parts, 0, 1))); break;
                case 'D': _x = (int)Math.Max(0L, Math.Min(_cols - 1L,
                    (long)_x - Read(parts, 0, 1))); break;
                case 'G': _x = Math.Max(0, Math.Min(_cols - 1,
                    Read(parts, 0, 1) - 1)); break;
                case 'J':
                    // Only mode 2 clears the screen; ESC [ J and ESC [ 0 J change nothing.
                    if ((parts.Length == 0 || parts[0].Length == 0
                        ? 0 : Read(parts, 0, 0)) == 2)
                        ClearAll();
                    break;
                // Erases from the cursor to the end of the row without moving the cursor.
                case 'K':
                    for (int x = _x; x < _cols; x++)
                        _cells[_y, x] = ' ';
                    break;
            }
        }

        private static int Read(string[] parts, int index, int fallback)
        {
            if (parts == null || index >= parts.Length || parts[index].Length == 0)
                return fallback;
            int value;
            return int.TryParse(parts[index], out value) ? value : fallback;
        }

        private void Put(char ch)
        {
            // Wrapping is deferred. A character written in the last column leaves _x equal to
            // _cols, and the next printable character starts a new line first.
            if (_x >= _cols) { _x = 0; LineFeed(); }
            _cells[_y, _x] = ch;
            _x++;
        }

        private void LineFeed()
        {
            _x = 0;
            // Above the bottom row the cursor just moves down. At the bottom, the top row goes to
            // scrollback and the grid shifts up one row.
            if (_y + 1 < _rows)
            {
                _y++;
                return;
            }
            RememberScrolledLine();
            for (int y = 1; y < _rows; y++)
                for (int x = 0; x < _cols; x++)
                    _cells[y - 1, x] = _cells[y, x];
            for (int x = 0; x < _cols; x++)
                _cells[_rows - 1, x] = ' ';
        }

        private void ClearAll()
        {
            for (int y = 0; y < _rows; y++)
                for (int x = 0; x < _cols; x++)
                    _cells[y, x] = ' ';
            _x = 0;
            _y = 0;
        }

        private void RememberScrolledLine()
        {
            // Once more than 2000 lines are kept, the oldest are dropped.
            _scrollback.Enqueue(LineText(0));
            while (_scrollback.Count > ScrollbackLimit)
                _scrollback.Dequeue();
        }

        private string LineText(int y)
        {
            int end = _cols;
            while (end > 0 && IsBlank(_cells[y, end - 1])) end--;
            if (end == 0) return string.Empty;
            var chars = new char[end];
            for (int x = 0; x < end; x++)
                chars[x] = _cells[y, x];
            return new string(chars);
        }

        private static bool IsBlank(char ch)
        {
            return ch == ' ' || ch == '\0';
        }
    }
}
