/*
 * Connects the managed video session to the native decoder in dalravio.dll through video ABI
 * version 1. TryCreate checks struct sizes, the ABI version and the probed capabilities before
 * building a bridge. CreateRustApi then hands out DecodePacket and Reset as the callbacks that
 * encoded packets and resets arrive through. Only the selected display gets a native decoder; it
 * is created lazily and replaced when the codec or the selection changes. Decoded BGRA frames are
 * leased through TryPresentFrame, copied with TryCopyFrame and returned with ReleaseFrame. A
 * retired decoder is destroyed only when its last lease is returned, and a failure reaches the
 * unhealthy callback at most once.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class DalraVioVideoBridge : IDisposable
    {
        private const string NativeLibraryName = "dalravio.dll";
        /// <summary>
        /// Written into every struct sent to the native side, and required in every struct and
        /// version read back from it.
        /// </summary>
        private const uint RequiredAbiVersion = 1;
        /// <summary>
        /// Used in two ways: as a bit tested in the probe's OutputPixelFormatMask, and as the exact
        /// PixelFormat value every frame must carry.
        /// </summary>
        private const uint PixelFormatBgra32 = 1;
        /// <summary>
        /// Status numbers shared with the native side. DecodePacket returns them to its caller, and
        /// uses -1 for a failure it has reported. NativeStatusName renders the same numbers for
        /// logging.
        /// </summary>
        private const int NativeOk = 0;
        private const int SubmitFrameReady = 1;
        private const int SubmitAccepted = 2;
        private const int SubmitNeedKeyframe = 3;
        private const int SubmitRecoverable = 4;
        private const int SubmitFatal = 5;
        /// <summary>
        /// ValidateFrame rejects any frame wider or taller than this.
        /// </summary>
        private const uint MaximumDimension = 16384;
        /// <summary>
        /// Cap of 256 MiB on the bytes a single frame may span in native memory.
        /// </summary>
        private const ulong MaximumFrameBytes = 268435456;
        /// <summary>
        /// Cap of 64 MiB on one encoded packet in ValidatePacket. SubmitManagedFrame applies the
        /// same figure, as a literal, to the sum of one frame's packets.
        /// </summary>
        private const ulong MaximumEncodedPacketBytes = 67108864;

        /// <summary>
        /// Capability report filled in by dalravio_video_probe. Sequential layout with 8-byte
        /// packing gives six uints (24 bytes) plus three ulongs (24 bytes), 48 in total. TryCreate
        /// insists on exactly 48.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct NativeProbeV1
        {
            public uint StructSize;
            public uint AbiVersion;
            public uint AvCodecVersion;
            public uint AvUtilVersion;
            public uint SwScaleVersion;
            public uint FrameRingSize;
            /// <summary>
            /// Bit positions in both decoder masks follow CodecMask. SupportsCodec reads only the
            /// software mask.
            /// </summary>
            public ulong SoftwareDecoderMask;
            public ulong HardwareDecoderMask;
            public ulong OutputPixelFormatMask;
        }

        /// <summary>
        /// Frame descriptor filled in by dalravio_video_frame_acquire. Eight uints (32), a long
        /// (8), three ulongs (24), two uints (8) and a pointer (8) make the 80 bytes that TryCreate
        /// checks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        internal struct NativeFrameV1
        {
            public uint StructSize;
            public uint AbiVersion;
            public uint PixelFormat;
            public uint Flags;
            public uint Width;
            public uint Height;
            public uint Stride;
            /// <summary>
            /// Must cover the span that ValidateFrame computes from Height, Stride and Width, or
            /// the frame is rejected.
            /// </summary>
            public uint DataLength;
            public long Pts;
            public ulong Sequence;
            /// <summary>
            /// Nonzero token that must be handed back through dalravio_video_frame_release; 0 means
            /// there is nothing to release.
            /// </summary>
            public ulong Lease;
            /// <summary>
            /// Must equal the decoder's current Generation, so a frame decoded before a reset fails
            /// validation.
            /// </summary>
            public ulong Generation;
            public uint Display;
            public uint Reserved;
            /// <summary>
            /// Points into native memory and is read only while the frame's lease is held.
            /// </summary>
            public IntPtr Data;
        }

        /// <summary>
        /// Wraps one native decoder handle for one display, with its timing labels and lifecycle
        /// flags. Generation, LeaseCount, Retired and Destroyed are changed only while Sync is
        /// held. Handle is passed to native calls until Destroyed is set.
        /// </summary>
        internal sealed class DecoderState
        {
            public readonly IntPtr Handle;
            public readonly uint Codec;
            public readonly int Display;
            public readonly string TimingStage;
            public readonly string TransferTimingStage;
            public readonly string SwsTimingStage;
            public readonly VideoStageTiming Timing = new VideoStageTiming();
            public readonly VideoStageTiming TransferTiming = new VideoStageTiming();
            public readonly VideoStageTiming SwsTiming = new VideoStageTiming();
            public readonly object Sync = new object();
            /// <summary>
            /// Set from the native report at creation. DecodePacket clears it when the native side
            /// reports a fall-back to software decoding.
            /// </summary>
            public bool UsesHardware;
            public bool DownloadPathLogged;
            /// <summary>
            /// Replaced by Reset once the native reset succeeds. TryAcquireFrame compares it with
            /// the caller's generation to decide whether the caller's sequence still applies.
            /// </summary>
            public ulong Generation;
            /// <summary>
            /// Counts frames acquired but not yet released. A retired decoder is destroyed only
            /// when this reaches 0.
            /// </summary>
            public int LeaseCount;
            /// <summary>
            /// Set once the decoder has left the registry. After that, submits and acquires are
            /// refused and destruction waits only on LeaseCount.
            /// </summary>
            public bool Retired;
            /// <summary>
            /// Set after the destroy call, whether or not that call threw. From then on Handle is
            /// never passed to native code again.
            /// </summary>
            public bool Destroyed;

            public DecoderState(IntPtr handle, uint codec, int display, ulong generation, bool usesHardware)
            {
                Handle = handle;
                Codec = codec;
                Display = display;
                Generation = generation;
                UsesHardware = usesHardware;
                string codecName = CodecName(codec);
                // Each label carries the display and codec, so timings recorded for different
                // decoders are kept apart.
                TimingStage = "decode-convert-lock/display=" + display + "/codec=" + codecName;
                TransferTimingStage = "decode-transfer/display=" + display + "/codec=" + codecName;
                SwsTimingStage = "decode-sws/display=" + display + "/codec=" + codecName;
            }
        }

        /// <summary>
        /// A leased frame paired with the decoder that produced it. The default instance reports
        /// codec 0 and display -1, and ReleaseFrame resets the caller's copy to this default.
        /// </summary>
        internal struct AcquiredFrame
        {
            internal DecoderState Decoder;
            internal NativeFrameV1 Native;

            public uint Codec { get { return Decoder == null ? 0 : Decoder.Codec; } }
            public int Display { get { return Decoder == null ? -1 : Decoder.Display; } }
            public uint Width { get { return Native.Width; } }
            public uint Height { get { return Native.Height; } }
            public uint Stride { get { return Native.Stride; } }
            public ulong Sequence { get { return Native.Sequence; } }
            public ulong Generation { get { return Native.Generation; } }
            public long Pts { get { return Native.Pts; } }
        }

        /// <summary>
        /// Registry lock guarding _decoders, _generations, _selectedDisplay and _disposed.
        /// TryPresentFrame takes it before a decoder's own Sync.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by display. After SelectDisplay, only the selected display keeps an entry.
        /// </summary>
        private readonly Dictionary<int, DecoderState> _decoders =
            new Dictionary<int, DecoderState>();
        /// <summary>
        /// Last generation issued per display. Entries are never removed, so a replacement decoder
        /// continues the numbering instead of restarting it.
        /// </summary>
        private readonly Dictionary<int, ulong> _generations =
            new Dictionary<int, ulong>();
        /// <summary>
        /// Called with the display, the codec and 0 whenever a submit produces a frame.
        /// </summary>
        private readonly Action<int, uint, ulong> _frameReady;
        /// <summary>
        /// Invoked at most once for the bridge's lifetime, because every path to it first flips
        /// _failureSignalled from 0 to 1.
        /// </summary>
        private readonly Action<string> _unhealthy;
        /// <summary>
        /// Created once in the constructor, so every API struct from CreateRustApi points at the
        /// same two delegate instances.
        /// </summary>
        private readonly DalraVioSessionBridge.ExternalVideoPacketCallback _packetCallback;
        private readonly DalraVioSessionBridge.ExternalVideoResetCallback _resetCallback;
        private readonly VideoStageTiming _presentAcquireTiming = new VideoStageTiming();
        private readonly DalraVioRecording _recording = new DalraVioRecording();
        private readonly VideoStageTiming _presentReleaseTiming = new VideoStageTiming();
          private readonly VideoStageTiming _presentBusyTiming = new VideoStageTiming();
          private readonly VideoStageTiming _presentRegistryBusyTiming = new VideoStageTiming();
        private readonly ulong _softwareDecoderMask;
        /// <summary>
        /// Stays -1 until SelectDisplay is called. Until then, DecodePacket drops every packet
        /// without creating a decoder.
        /// </summary>
        private int _selectedDisplay = -1;
        private int _incomingDisplay = -1;
        private bool _disposed;
        /// <summary>
        /// A 0/1 latch that is never cleared. Once it is 1, GetOrCreateDecoder refuses to open any
        /// decoder.
        /// </summary>
        private int _failureSignalled;
        /// <summary>
        /// Static, so the last decoder open or destroy event is shared by every bridge in the
        /// process.
        /// </summary>
        private static string _lastDecoderEvent = "";
        private static long _lastDecoderEventTicks;
        /// <summary>
        /// Bytes counted since the last TakeIncomingBytes, updated atomically.
        /// </summary>
        private long _incomingBytes;
        private long _decodeWaitTicks; // Stopwatch ticks; 0 means "no frame awaiting decode"
        private uint _incomingCodec;

        /// <summary>
        /// Passing false disposes the recorder; there is no separate stop call.
        /// </summary>
        public void SetRecording(bool start, string folder, Action<string> error)
        {
            if (start) _recording.Start(folder, error); else _recording.Dispose();
        }

        public void CheckRecording()
        {
            _recording.Check();
        }

        // Called for every incoming video frame before it is decoded; keeps the
        // received byte count and the time the oldest undecoded frame arrived.
        internal void NoteIncomingVideo(long bytes, uint codec, int display)
        {
            // Empty or negative input neither adds bytes nor starts the wait timer.
            if (bytes <= 0) return;
            Interlocked.Add(ref _incomingBytes, bytes);
            // Stores a timestamp only when none is pending. A burst of frames is therefore timed
            // from its first frame until TakeDecodeWaitMilliseconds clears the value.
            Interlocked.CompareExchange(ref _decodeWaitTicks, Stopwatch.GetTimestamp(), 0);
            _incomingCodec = codec;
            _incomingDisplay = display;
        }

        internal long TakeIncomingBytes()
        {
            return Interlocked.Exchange(ref _incomingBytes, 0L);
        }

        /// <summary>
        /// Returns -1 when no frame has arrived since the last take; otherwise it returns the
        /// elapsed milliseconds clamped to 0..9999 and clears the pending start. A start 12 seconds
        /// ago yields 9999.
        /// </summary>
        internal int TakeDecodeWaitMilliseconds()
        {
            long started = Interlocked.Exchange(ref _decodeWaitTicks, 0L);
            if (started == 0) return -1;
            // Converts ticks to milliseconds. At a Frequency of 10,000,000, 250,000 elapsed ticks
            // give 250,000 * 1000 / 10,000,000 = 25.
            int ms = (int)((Stopwatch.GetTimestamp() - started) * 1000L / Stopwatch.Frequency);
            if (ms < 0) return 0;
            return ms > 9999 ? 9999 : ms;
        }

        internal uint LastIncomingCodec { get { return _incomingCodec; } }
        internal int LastIncomingDisplay { get { return _incomingDisplay; } }

        /// <summary>
        /// Returns false with usesHardware false when the bridge is disposed or the display has no
        /// decoder.
        /// </summary>
        internal bool TryGetDecoderUsesHardware(int display, out bool usesHardware)
        {
            lock (_sync)
            {
                DecoderState decoder;
                if (_disposed || !_decoders.TryGetValue(display, out decoder) || decoder == null)
                {
                    usesHardware = false;
                    return false;
                }

                usesHardware = decoder.UsesHardware;
                return true;
            }
        }

        /// <summary>
        /// Clears all incoming-quality counters. Dispose also calls it.
        /// </summary>
        internal void ResetIncomingQuality()
        {
            Interlocked.Exchange(ref _incomingBytes, 0L);
            Interlocked.Exchange(ref _decodeWaitTicks, 0L);
            _incomingCodec = 0;
            _incomingDisplay = -1;
        }

        /// <summary>
        /// Private: only TryCreate builds a bridge, and only after the probe passes. It keeps just
        /// the software mask, which SupportsCodec reads.
        /// </summary>
        private DalraVioVideoBridge(Action<int, uint, ulong> frameReady, Action<string> unhealthy, ulong softwareDecoderMask)
        {
            _frameReady = frameReady;
            _unhealthy = unhealthy;
            _softwareDecoderMask = softwareDecoderMask;
            // The method-group conversions here create the two delegate instances that
            // CreateRustApi hands to the native side.
            _packetCallback = DecodePacket;
            _resetCallback = Reset;
        }

        // ----- video ABI v1: initialisation, decode callbacks, frame lifecycle -----

        public static bool TryCreate(
            Action<int, uint, ulong> frameReady, Action<string> unhealthy,
            out DalraVioVideoBridge bridge, out string reason)
        {
            // Reports failure through reason and false instead of throwing. The first call into
            // the DLL is where loading problems surface, and each kind of loading problem lands in
            // its own catch below.
            bridge = null;
            reason = string.Empty;
            try
            {
                // Each size must match the native layout exactly. A 32-bit process fails here
                // because IntPtr.Size must be 8.
                if (IntPtr.Size != 8 ||
                    Marshal.SizeOf(typeof(DalraVioSessionBridge.ExternalVideoPacketV1)) != 48 ||
                    Marshal.SizeOf(typeof(DalraVioSessionBridge.ExternalVideoDecoderApiV1)) != 32 ||
                    Marshal.SizeOf(typeof(NativeProbeV1)) != 48 ||
                    Marshal.SizeOf(typeof(NativeFrameV1)) != 80)
                {
                    reason = "ABI видеодекодера требует x64 и структуры версии 1";
                    return false;
                }

                // First call into dalravio.dll. A missing library or a missing export throws here.
                uint version = dalravio_video_abi_version();
                if (version != RequiredAbiVersion)
                {
                    reason = "версия ABI dalravio.dll " + version + ", требуется " + RequiredAbiVersion;
                    return false;
                }

                // Only StructSize and AbiVersion are set going in, to tell the native side which
                // layout the caller holds. The probe fills in the rest.
                NativeProbeV1 probe = new NativeProbeV1
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(NativeProbeV1)),
                    AbiVersion = RequiredAbiVersion
                };
                int status = dalravio_video_probe(ref probe);
                // The probe must return Ok, report a struct at least as large as this one with the
                // same version, and offer BGRA output. Otherwise the status name and number go
                // into reason.
                if (status != NativeOk ||
                    probe.StructSize < (uint)Marshal.SizeOf(typeof(NativeProbeV1)) ||
                    probe.AbiVersion != RequiredAbiVersion ||
                    (probe.OutputPixelFormatMask & PixelFormatBgra32) == 0)
                {
                    reason = "проверка возможностей dalravio.dll завершилась со статусом " +
                        NativeStatusName(status) + " (" + status + ")";
                    return false;
                }
                // At least one software decoder is required. The hardware mask is only logged and
                // is not used for codec selection.
                if (probe.SoftwareDecoderMask == 0)
                {
                    reason = "dalravio.dll не содержит доступных программных FFmpeg-декодеров";
                    return false;
                }
                if (WpfClientLog.LoggingEnabled)
                {
                    WpfClientLog.Info(
                        "WPF video probe hardwareDecoderMask=0x" +
                        probe.HardwareDecoderMask.ToString("X") +
                        " softwareDecoderMask=0x" +
                        probe.SoftwareDecoderMask.ToString("X"));
                }

                bridge = new DalraVioVideoBridge(frameReady, unhealthy, probe.SoftwareDecoderMask);
                return true;
            }
            catch (DllNotFoundException)
            {
                reason = "dalravio.dll отсутствует";
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                reason = "dalravio.dll не содержит экспортов video ABI v1";
                return false;
            }
            catch (BadImageFormatException)
            {
                reason = "dalravio.dll имеет несовместимую архитектуру или неверный формат";
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is reduced to its type name in reason.
                reason = "не удалось проверить dalravio.dll: " + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Can be called more than once. Every struct returned refers to the same stored delegates,
        /// and UserData is zero, which DecodePacket and Reset ignore anyway.
        /// </summary>
        public DalraVioSessionBridge.ExternalVideoDecoderApiV1 CreateRustApi()
        {
            // The delegate objects must outlive every Rust call. They are stored
            // in the bridge and kept alive until Dispose.
            return new DalraVioSessionBridge.ExternalVideoDecoderApiV1
            {
                StructSize = (uint)Marshal.SizeOf(typeof(DalraVioSessionBridge.ExternalVideoDecoderApiV1)),
                AbiVersion = RequiredAbiVersion,
                UserData = IntPtr.Zero,
                DecodePacket = _packetCallback,
                Reset = _resetCallback
            };
        }

        public bool SupportsCodec(uint codec)
        {
            // An unknown codec has mask 0, so it is never supported. H264 (code 10) maps to bit 3
            // and needs bit value 8 set in the software mask.
            return (_softwareDecoderMask & CodecMask(codec)) != 0;
        }

        /// <summary>
        /// Feeds a managed frame's packets through the same DecodePacket path the native side uses.
        /// Returns true if any packet came back as NeedKeyframe or Recoverable, and throws on any
        /// other failure.
        /// </summary>
        internal bool SubmitManagedFrame(Hbb.VideoFrame frame, bool recordingAllowed)
        {
            var encoded = HostVideoEncoder.GetPackets(frame);
            var codec = (uint)frame.UnionCase;
            // Rejects a codec with no software decoder, and any frame of more than 512 packets,
            // before anything is decoded.
            if (!SupportsCodec(codec) || encoded.Frames.Count > 512) throw new InvalidDataException("Unsupported or excessive video packets.");
            long total = 0;
            foreach (var p in encoded.Frames)
            {
                total += p.Data.Length;
                // The running total is checked after each addition, so an empty packet, a negative
                // Pts or a total above 64 MiB throws before any packet is submitted.
                if (p.Data.Length == 0 || total > 67108864 || p.Pts < 0) throw new InvalidDataException("Invalid managed video packet bounds.");
            }
            // Bytes are counted once for the whole frame, before decoding starts.
            NoteIncomingVideo(total, codec, frame.Display);
            bool retryKey = false;
            foreach (var p in encoded.Frames)
            {
                var payload = p.Data.ToByteArray();
                // Pinning keeps the array fixed in memory while its address is handed to the
                // native decoder. Free in the finally unpins it even when submission throws.
                var pin = GCHandle.Alloc(payload, GCHandleType.Pinned);
                try
                {
                    var native = new DalraVioSessionBridge.ExternalVideoPacketV1
                    {
                        StructSize = (uint)Marshal.SizeOf(typeof(DalraVioSessionBridge.ExternalVideoPacketV1)),
                        AbiVersion = RequiredAbiVersion,
                        Codec = codec,
                        Display = (uint)frame.Display,
                        Pts = p.Pts,
                        Data = pin.AddrOfPinnedObject(),
                        Length = (UIntPtr)(uint)payload.Length,
                        Flags = (p.Key ? 1u : 0u) | (recordingAllowed ? 4u : 0u)
                    };
                    int rc = DecodePacket(IntPtr.Zero, ref native);
                    // Remaining packets are still submitted; the caller only learns from the true
                    // result that a keyframe is wanted.
                    if (rc == SubmitNeedKeyframe || rc == SubmitRecoverable) { retryKey = true; continue; }
                    // DecodePacket returns -1 for any failure it reported, and that throws here
                    // along with any other unexpected code.
                    if (rc != SubmitFrameReady && rc != SubmitAccepted) throw new IOException("Managed video decode failed: " + rc);
                }
                finally { pin.Free(); }
            }
            return retryKey;
        }

        internal void ResetManagedDisplay(int display)
        {
            // Only displays 0 through 255 are accepted here, although the native reset itself
            // takes any uint.
            if (display < 0 || display > 255) throw new ArgumentOutOfRangeException("display");
            // Calls the reset callback directly with reason 0. Reset returns -1 on failure and Ok
            // otherwise.
            if (Reset(IntPtr.Zero, (uint)display, 0) < 0) throw new IOException("Managed decoder reset failed.");
        }

        /// <summary>
        /// A negative display is ignored. Every other display's decoder leaves the registry under
        /// the lock, while the selected display's decoder, if any, is kept.
        /// </summary>
        public void SelectDisplay(int display)
        {
            if (display < 0) return;
            List<DecoderState> obsolete = new List<DecoderState>();
            lock (_sync)
            {
                if (_disposed) return;
                _selectedDisplay = display;
                foreach (KeyValuePair<int, DecoderState> pair in _decoders)
                {
                    if (pair.Key != display) obsolete.Add(pair.Value);
                }
                foreach (DecoderState decoder in obsolete) _decoders.Remove(decoder.Display);
            }
            // Retirement happens after the registry lock is released, because it takes each
            // decoder's lock and may call the native destroy. A decoder with leased frames
            // survives until ReleaseFrame returns the last one.
            foreach (DecoderState decoder in obsolete) RetireDecoder(decoder);
        }

        /// <summary>
        /// Never blocks: if either lock is held elsewhere it sets busy and returns false, so the
        /// caller can retry. Otherwise it returns present's result and releases the frame
        /// afterwards, even if present throws. Timings are recorded only after the registry lock is
        /// released.
        /// </summary>
        public bool TryPresentFrame(int display, ulong afterGeneration, ulong afterSequence,
            Func<AcquiredFrame, bool> present, out bool busy)
        {
            busy = false;
            long registryStart = Stopwatch.GetTimestamp();
            long acquireTicks = -1;
            long releaseTicks = -1;
            if (!Monitor.TryEnter(_sync))
            {
                busy = true;
                _presentRegistryBusyTiming.Record(
                    "present-registry-busy", 0);
                return false;
            }
            try
            {
                DecoderState decoder;
                // A disposed bridge or a display with no decoder is a plain miss, not busy.
                if (_disposed || !_decoders.TryGetValue(display, out decoder))
                    return false;
                // A decoder retirement may stall inside the SDK while it holds
                // the decoder lock. Never let the WPF thread wait behind that:
                // keeping the registry lock prevents the replacement decoder
                // from being created, but the UI can simply retry next callback.
                if (!Monitor.TryEnter(decoder.Sync)) { busy = true; return false; }
                try
                {
                    AcquiredFrame candidate;
                    // TryAcquireFrame takes _sync and decoder.Sync again. Monitor is reentrant, so
                    // these nested takes succeed on this thread.
                    bool acquired = TryAcquireFrame(display, afterGeneration, afterSequence,
                        out candidate);
                    // Measured from registryStart, so the figure includes the time spent taking
                    // both locks.
                    acquireTicks = Stopwatch.GetTimestamp() - registryStart;
                    if (!acquired) return false;
                    // present runs with both locks held, so the decoder cannot be retired or
                    // destroyed while the frame is being copied.
                    try { return present(candidate); }
                    finally
                    {
                        long releaseStart = Stopwatch.GetTimestamp();
                        ReleaseFrame(ref candidate);
                        releaseTicks = Stopwatch.GetTimestamp() - releaseStart;
                    }
                }
                finally { Monitor.Exit(decoder.Sync); }
            }
            finally
            {
                Monitor.Exit(_sync);
                // Only a busy decoder lock reaches this point, because a busy registry returns
                // before the try block.
                if (busy)
                    _presentBusyTiming.Record("present-decoder-busy", 0);
                if (acquireTicks >= 0)
                    _presentAcquireTiming.Record("present-acquire", acquireTicks);
                if (releaseTicks >= 0)
                    _presentReleaseTiming.Record("present-release", releaseTicks);
            }
        }

        /// <summary>
        /// Looks up the decoder under the registry lock, then asks the native side for a frame
        /// under the decoder's lock. On success it holds one lease that the caller must return
        /// through ReleaseFrame.
        /// </summary>
        private bool TryAcquireFrame(int display, ulong afterGeneration, ulong afterSequence,
            out AcquiredFrame acquired)
        {
            acquired = new AcquiredFrame();
            DecoderState decoder;
            lock (_sync)
            {
                if (_disposed || !_decoders.TryGetValue(display, out decoder)) return false;
            }

            string signal = null;
            lock (decoder.Sync)
            {
                // If the session displaces this decoder after the registry
                // lookup, the decoder lock wins. Drop any first-call frame.
                if (decoder.Retired || decoder.Destroyed) return false;
                NativeFrameV1 frame = new NativeFrameV1
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(NativeFrameV1)),
                    AbiVersion = RequiredAbiVersion
                };
                try
                {
                    // A caller's sequence is meaningful only within the generation it came from.
                    // If the caller saw generation 3, sequence 40, and the decoder has since reset
                    // to generation 4, after becomes 0 and the latest frame is accepted.
                    ulong after = decoder.Generation == afterGeneration ? afterSequence : 0;
                    int status = dalravio_video_frame_acquire(decoder.Handle, after, ref frame);
                    // Accepted and NeedKeyframe mean there is no newer frame yet; neither is
                    // treated as a failure.
                    if (status == SubmitAccepted || status == SubmitNeedKeyframe) return false;
                    if (status != SubmitFrameReady) signal = "frame acquire returned " + status;
                }
                catch (Exception ex) when (IsNativeBoundaryException(ex))
                {
                    signal = "frame acquire failed: " + ex.GetType().Name;
                }

                if (signal == null && !ValidateFrame(decoder, ref frame))
                {
                    // A frame with bad metadata may still hold a lease, so it is handed back
                    // before the failure is reported. A lease of 0 is skipped.
                    TryReleaseNativeFrame(decoder, frame.Lease);
                    signal = "dalravio.dll returned invalid frame metadata";
                }
                if (signal == null)
                {
                    // Incremented only on success; ReleaseFrame decrements it.
                    decoder.LeaseCount++;
                    acquired.Decoder = decoder;
                    acquired.Native = frame;
                    return true;
                }
            }

            // Reported after the decoder lock is released, and only if this decoder is still the
            // current one for the display.
            TrySignalUnhealthyForCurrentDecoder(display, decoder, signal);
            return false;
        }

        /// <summary>
        /// Copies Width * 4 bytes per row into the destination. It takes no lock, and relies on the
        /// caller holding the frame's lease, as inside TryPresentFrame's present callback.
        /// </summary>
        public bool TryCopyFrame(ref AcquiredFrame acquired, IntPtr destination, int destinationStride)
        {
            NativeFrameV1 frame = acquired.Native;
            if (acquired.Decoder == null || destination == IntPtr.Zero || destinationStride <= 0)
                return false;
            // ValidateFrame has already limited Width to int.MaxValue / 4, so for an acquired
            // frame this product fits in an int.
            int rowBytes = checked((int)frame.Width * 4);
            if (destinationStride < rowBytes || frame.Stride < rowBytes) return false;
            try
            {
                // Rows are contiguous on both sides, so a single copy is made. A 1920×1080 frame
                // with stride 7680 copies 8,294,400 bytes in one call.
                if (frame.Stride == frame.Width * 4 && destinationStride == frame.Stride)
                {
                    MoveMemory(destination, frame.Data,
                        new UIntPtr(checked((uint)((ulong)frame.Stride * frame.Height))));
                    return true;
                }
                // Otherwise each row is copied separately, skipping padding on both sides. With
                // width 1000, source stride 4096 and destination stride 4032, 4000 bytes are
                // copied per row.
                for (int row = 0; row < (int)frame.Height; row++)
                {
                    IntPtr destinationRow = IntPtr.Add(destination, checked(row * destinationStride));
                    IntPtr sourceRow = IntPtr.Add(frame.Data, checked(row * (int)frame.Stride));
                    MoveMemory(destinationRow, sourceRow, new UIntPtr((uint)rowBytes));
                }
                return true;
            }
            catch (Exception ex) when (IsNativeBoundaryException(ex) || ex is OverflowException)
            {
                DecoderState decoder = acquired.Decoder;
                TrySignalUnhealthyForCurrentDecoder(decoder.Display, decoder, "frame copy failed: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Clears the caller's struct first, so a repeated call does nothing. It then returns the
        /// lease, lowers the count and destroys the decoder if it is retired and this was its last
        /// lease.
        /// </summary>
        public void ReleaseFrame(ref AcquiredFrame acquired)
        {
            DecoderState decoder = acquired.Decoder;
            ulong lease = acquired.Native.Lease;
            acquired = new AcquiredFrame();
            if (decoder == null) return;
            lock (decoder.Sync)
            {
                TryReleaseNativeFrame(decoder, lease);
                // The count never goes below zero.
                if (decoder.LeaseCount > 0) decoder.LeaseCount--;
                TryDestroyRetiredDecoder(decoder);
            }
        }

        /// <summary>
        /// The recorder is disposed and the counters are cleared before the _disposed check, so
        /// those steps run again on a repeated call. Decoders are taken out under the lock and
        /// retired outside it; any that still have leased frames are destroyed later in
        /// ReleaseFrame.
        /// </summary>
        public void Dispose()
        {
            _recording.Dispose();
            ResetIncomingQuality();
            List<DecoderState> decoders;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                decoders = new List<DecoderState>(_decoders.Values);
                _decoders.Clear();
            }
            foreach (DecoderState decoder in decoders) RetireDecoder(decoder);
            // Keeps the callback delegates reachable at least until every decoder has been
            // retired.
            GC.KeepAlive(_packetCallback);
            GC.KeepAlive(_resetCallback);
        }

        /// <summary>
        /// The packet callback given to the native side. It validates the packet, drops packets for
        /// any display other than the selected one, submits under the decoder lock and maps the
        /// result to 1 (frame ready), 2 (accepted or dropped), 3 (need keyframe) or -1 (reported
        /// failure). Failures tied to a decoder or display that is no longer current are downgraded
        /// to 2.
        /// </summary>
        private int DecodePacket(IntPtr userData, ref DalraVioSessionBridge.ExternalVideoPacketV1 packet)
        {
            if (!ValidatePacket(ref packet))
            {
                SignalUnhealthy("Rust передал пакет с неверной структурой video ABI v1");
                return -1;
            }

            int display = -1;
            DecoderState decoder = null;
            try
            {
                // ValidatePacket has already limited Display to int.MaxValue, so this cast cannot
                // overflow.
                display = checked((int)packet.Display);
                lock (_sync)
                {
                    if (_disposed) return -1;
                    // Only the currently selected display may own a native
                    // decoder. A displaced/stale packet is dropped without
                    // creating or reopening a decoder.
                    if (display != _selectedDisplay) return SubmitAccepted;
                }
                // The selection may change between the check above and this call.
                // GetOrCreateDecoder checks it again under the lock.
                decoder = GetOrCreateDecoder(display, packet.Codec);
                if (decoder == null)
                {
                    // Creation can race with selection or failure signalling.
                    // Only an unexplained failure for a still-selected display
                    // is fatal; otherwise drop the packet as a stale/displaced
                    // intermediate decoder.
                    lock (_sync)
                    {
                        if (!_disposed && display != _selectedDisplay) return SubmitAccepted;
                    }
                    // Returns -1 whenever the display is still selected, even if an earlier
                    // failure already fired the callback.
                    return TrySignalUnhealthyForSelectedDisplay(display,
                        "decoder creation failed for codec " + CodecName(packet.Codec))
                        ? -1 : SubmitAccepted;
                }

                bool retired = false;
                int status;
                long decodeStarted = Stopwatch.GetTimestamp();
                // The submit happens under the decoder lock, so a concurrent retirement cannot
                // destroy the handle mid-call.
                lock (decoder.Sync)
                {
                    if (decoder.Retired || decoder.Destroyed)
                    {
                        retired = true;
                        status = SubmitAccepted;
                    }
                    else
                    {
                        // Only the keyframe flag is passed to the native decoder.
                        DalraVioSessionBridge.ExternalVideoPacketV1 hostPacket = packet;
                        // The original packet keeps bit 2, which the recording check below reads.
                        hostPacket.Flags = hostPacket.Flags & 1u;
                        status = dalravio_video_decoder_submit(decoder.Handle, ref hostPacket);
                    }
                }

                // The recorded time includes any wait for the decoder lock.
                decoder.Timing.Record(
                    decoder.TimingStage,
                    Stopwatch.GetTimestamp() - decodeStarted);
                // A return of 1 means fresh conversion timings were available.
                if (!retired && dalravio_video_decoder_take_convert_timings(
                        decoder.Handle,
                        out long transferTicks,
                        out long swsTicks) == 1)
                {
                    decoder.TransferTiming.Record(
                        decoder.TransferTimingStage, transferTicks);
                    decoder.SwsTiming.Record(
                        decoder.SwsTimingStage, swsTicks);
                    // Logged once per decoder. Only path values 1 and 2 set the flag, so any other
                    // value is queried again on the next packet.
                    if (decoder.UsesHardware && !decoder.DownloadPathLogged &&
                        WpfClientLog.LoggingEnabled)
                    {
                        int downloadPath =
                            dalravio_video_decoder_hw_download_path(
                                decoder.Handle);
                        if (downloadPath == 1 || downloadPath == 2)
                        {
                            decoder.DownloadPathLogged = true;
                            WpfClientLog.Info("WPF video decoder hw_download=" +
                                (downloadPath == 1
                                    ? "map"
                                    : "transfer") +
                                " display=" + decoder.Display +
                                " codec=" + CodecName(decoder.Codec));
                        }
                    }
                }

                if (!retired)
                {
                    int fallback = dalravio_video_decoder_take_software_fallback(
                        decoder.Handle);
                    // Values 1 and 2 both mean the native side has switched to software decoding,
                    // so UsesHardware is cleared and TryGetDecoderUsesHardware reports false from
                    // then on.
                    if (fallback == 1 || fallback == 2)
                    {
                        decoder.UsesHardware = false;
                        if (WpfClientLog.LoggingEnabled)
                        {
                            WpfClientLog.Info(
                                "WPF video decoder software-fallback display=" +
                                decoder.Display + " codec=" +
                                CodecName(decoder.Codec) + " reason=" +
                                (fallback == 2
                                    ? "hw-invalid-data"
                                    : "hw-no-publish"));
                        }
                    }
                }

                // A decoder displaced during the submit has its result dropped as accepted.
                if (!IsCurrentDecoder(display, decoder)) return SubmitAccepted;
                // Retired yet still registered as current: an inconsistent state, so it is
                // reported.
                if (retired)
                    return TrySignalUnhealthyForCurrentDecoder(display, decoder,
                        "current decoder was retired while a packet was being submitted")
                        ? -1 : SubmitAccepted;
                // Recording runs only when it is active, the packet allows it and the submit
                // succeeded. The latest frame is acquired just to read its size and generation,
                // then released.
                if (_recording.Active && (packet.Flags & 4u) != 0 &&
                    (status == SubmitFrameReady || status == SubmitAccepted || status == NativeOk))
                {
                    AcquiredFrame recorded;
                    // Generations are never 0, so afterGeneration 0 never matches and after stays
                    // 0: the latest frame is taken.
                    if (TryAcquireFrame(display, 0, 0, out recorded))
                    {
                        try { _recording.Submit(ref packet, recorded.Width, recorded.Height, recorded.Generation); }
                        finally { ReleaseFrame(ref recorded); }
                    }
                }
                if (status == SubmitFrameReady)
                {
                    if (_frameReady != null) _frameReady(display, packet.Codec, 0);
                    return SubmitFrameReady;
                }
                if (status == SubmitAccepted || status == NativeOk)
                {
                    return SubmitAccepted;
                }
                if (status == SubmitNeedKeyframe)
                {
                    return SubmitNeedKeyframe;
                }
                // Recoverable, Fatal and unknown statuses all end up here.
                return TrySignalUnhealthyForCurrentDecoder(display, decoder,
                    "decoder submit returned " + status + " for codec " + CodecName(packet.Codec))
                    ? -1 : SubmitAccepted;
            }
            catch (Exception ex)
            {
                string reason = "decoder callback failed: " + ex.GetType().Name;
                // The most specific owner available is blamed: the decoder first, then the
                // display, then the bridge as a whole.
                if (decoder != null)
                    return TrySignalUnhealthyForCurrentDecoder(display, decoder, reason) ? -1 : SubmitAccepted;
                if (display >= 0) return TrySignalUnhealthyForSelectedDisplay(display, reason) ? -1 : SubmitAccepted;
                SignalUnhealthy(reason);
                return -1;
            }
        }

        private bool IsCurrentDecoder(int display, DecoderState decoder)
        {
            lock (_sync) return IsCurrentDecoderLocked(display, decoder);
        }

        /// <summary>
        /// The caller must hold _sync. "Current" means not disposed, display selected, and the
        /// registry maps the display to this very instance.
        /// </summary>
        private bool IsCurrentDecoderLocked(int display, DecoderState decoder)
        {
            DecoderState current;
            return !_disposed && display == _selectedDisplay &&
                _decoders.TryGetValue(display, out current) &&
                object.ReferenceEquals(current, decoder);
        }

        /// <summary>
        /// Returns true whenever the failure belongs to the current decoder, even if the one-shot
        /// callback already fired, so callers can still return -1. The callback runs outside the
        /// lock.
        /// </summary>
        private bool TrySignalUnhealthyForCurrentDecoder(int display, DecoderState decoder, string reason)
        {
            Action<string> notify = null;
            lock (_sync)
            {
                if (!IsCurrentDecoderLocked(display, decoder)) return false;
                if (Interlocked.Exchange(ref _failureSignalled, 1) == 0)
                    notify = _unhealthy;
            }
            if (notify != null) notify(reason ?? "unknown external video error");
            return true;
        }

        /// <summary>
        /// Same as the decoder variant but keyed only on the display, for failures raised before a
        /// decoder exists.
        /// </summary>
        private bool TrySignalUnhealthyForSelectedDisplay(int display, string reason)
        {
            Action<string> notify = null;
            lock (_sync)
            {
                if (_disposed || display != _selectedDisplay) return false;
                if (Interlocked.Exchange(ref _failureSignalled, 1) == 0)
                    notify = _unhealthy;
            }
            if (notify != null) notify(reason ?? "unknown external video error");
            return true;
        }

        /// <summary>
        /// The reset callback. A display of uint.MaxValue resets every decoder; any other value
        /// resets at most one, and reason is not used. Each decoder moves to a freshly issued
        /// generation; the number is consumed even when the reset fails or the decoder is retired.
        /// </summary>
        private int Reset(IntPtr userData, uint display, uint reason)
        {
            DecoderState notifyDecoder = null;
            try
            {
                List<DecoderState> decoders = new List<DecoderState>();
                lock (_sync)
                {
                    if (_disposed) return -1;
                    if (display == uint.MaxValue)
                    {
                        decoders.AddRange(_decoders.Values);
                    }
                    else
                    {
                        DecoderState decoder;
                        if (display <= int.MaxValue && _decoders.TryGetValue((int)display, out decoder))
                            decoders.Add(decoder);
                    }
                }
                foreach (DecoderState decoder in decoders)
                {
                    notifyDecoder = decoder;
                    // The generation is taken under the registry lock before the decoder lock, so
                    // the two locks are never held together here.
                    ulong nextGeneration = NextGeneration(decoder.Display);
                    bool failed = false;
                    lock (decoder.Sync)
                    {
                        if (decoder.Retired || decoder.Destroyed)
                        {
                            // The old decoder is no longer selected. Its
                            // retirement path handles leases and destruction;
                            // a discard reset must not displace its newer
                            // replacement.
                        }
                        else if (dalravio_video_decoder_reset(decoder.Handle, nextGeneration) != NativeOk)
                        {
                            failed = true;
                        }
                        else
                        {
                            // Updated only after a successful native reset, so frames are
                            // validated against the generation the native side is actually using.
                            decoder.Generation = nextGeneration;
                        }
                    }
                    // A failed reset of a decoder that is no longer current is ignored, and the
                    // loop continues.
                    if (failed && TrySignalUnhealthyForCurrentDecoder(
                        decoder.Display, decoder,
                        "decoder reset failed for display " + decoder.Display))
                    {
                        return -1;
                    }
                    // Cleared after each decoder, so the catch below blames only a decoder whose
                    // reset was still in progress.
                    notifyDecoder = null;
                }
                return NativeOk;
            }
            catch (Exception ex)
            {
                string failure = "decoder reset callback failed: " + ex.GetType().Name;
                if (notifyDecoder != null)
                    return TrySignalUnhealthyForCurrentDecoder(notifyDecoder.Display,
                        notifyDecoder, failure) ? -1 : NativeOk;
                SignalUnhealthy(failure);
                return -1;
            }
        }

        /// <summary>
        /// Returns the display's decoder if its codec matches. Otherwise it replaces the decoder by
        /// creating a new one under the registry lock. Returns null when disposed, failed, not
        /// selected, or when the native create fails.
        /// </summary>
        private DecoderState GetOrCreateDecoder(int display, uint codec)
        {
            DecoderState replaced = null;
            DecoderState created = null;
            DateTime openStarted = default(DateTime);
            long openTicks = 0;
            try
            {
                lock (_sync)
                {
                    // After any failure has been signalled, no new decoder is opened.
                    if (_disposed || _failureSignalled != 0 || display != _selectedDisplay)
                        return null;
                    DecoderState existing;
                    if (_decoders.TryGetValue(display, out existing))
                    {
                        if (existing.Codec == codec) return existing;
                        _decoders.Remove(display);
                        replaced = existing;
                    }
                    // The generation is consumed even if the native create fails.
                    ulong generation = NextGenerationLocked(display);
                    openStarted = DateTime.Now;
                    IntPtr handle;
                    long openStart = Stopwatch.GetTimestamp();
                    if (dalravio_video_decoder_create(codec, checked((uint)display), generation, out handle) == NativeOk && handle != IntPtr.Zero)
                    {
                        bool hardware = dalravio_video_decoder_uses_hardware(handle) == 1;
                        created = new DecoderState(handle, codec, display, generation, hardware);
                        _decoders[display] = created;
                    }
                    openTicks = Stopwatch.GetTimestamp() - openStart;
                    // Noted as an open event even when creation failed.
                    NoteDecoderEvent("open");
                }
            }
            finally
            {
                // The finally runs after the lock is released, so the old decoder is retired
                // outside the registry lock. If creation failed, the display is left with no
                // decoder.
                if (replaced != null)
                {
                    RetireDecoder(replaced);
                }
            }
            // Logging happens after the lock; the backend label comes only from the UsesHardware
            // flag.
            if (created != null && WpfClientLog.LoggingEnabled)
            {
                WpfClientLog.Info("WPF video decoder backend=" + (created.UsesHardware ? "d3d11va" : "software") +
                    " display=" + created.Display + " codec=" + CodecName(created.Codec) +
                    string.Format(CultureInfo.InvariantCulture,
                        " open_started_at={0:HH:mm:ss.fff} open_ms={1:F1} thread={2}",
                        openStarted,
                        openTicks * 1000.0 / Stopwatch.Frequency,
                        Thread.CurrentThread.ManagedThreadId) +
                    (replaced == null ? "" : " replaced=" + CodecName(replaced.Codec)));
            }
            return created;
        }

        private static void NoteDecoderEvent(string name)
        {
            Volatile.Write(ref _lastDecoderEvent, name);
            Interlocked.Exchange(ref _lastDecoderEventTicks, Stopwatch.GetTimestamp());
        }

        internal static string DescribeLastDecoderEvent()
        {
            // A value of 0 means no open or destroy has happened in this process.
            long ticks = Interlocked.Read(ref _lastDecoderEventTicks);
            if (ticks == 0) return "last_decoder=none";
            return string.Format(CultureInfo.InvariantCulture,
                "last_decoder={0} ago_ms={1:F0}",
                Volatile.Read(ref _lastDecoderEvent),
                (Stopwatch.GetTimestamp() - ticks) * 1000.0 / Stopwatch.Frequency);
        }

        private ulong NextGeneration(int display)
        {
            lock (_sync) return NextGenerationLocked(display);
        }

        /// <summary>
        /// Starts each display at 1 and wraps from ulong.MaxValue back to 1, so 0 is never issued.
        /// An absent entry reads as 0 and becomes 1, and 5 becomes 6.
        /// </summary>
        private ulong NextGenerationLocked(int display)
        {
            ulong previous;
            _generations.TryGetValue(display, out previous);
            ulong next = previous == ulong.MaxValue ? 1UL : previous + 1UL;
            _generations[display] = next;
            return next;
        }

        /// <summary>
        /// Marks the decoder retired and destroys it at once if no frames are leased; otherwise the
        /// last ReleaseFrame destroys it.
        /// </summary>
        private void RetireDecoder(DecoderState decoder)
        {
            lock (decoder.Sync)
            {
                decoder.Retired = true;
                TryDestroyRetiredDecoder(decoder);
            }
        }

        /// <summary>
        /// The caller must hold decoder.Sync. An exception from the native destroy is swallowed and
        /// Destroyed is set anyway, so destruction is attempted only once.
        /// </summary>
        private static void TryDestroyRetiredDecoder(DecoderState decoder)
        {
            if (!decoder.Retired || decoder.Destroyed || decoder.LeaseCount != 0) return;
            DateTime destroyStarted = DateTime.Now;
            long destroyStart = Stopwatch.GetTimestamp();
            try { dalravio_video_decoder_destroy(decoder.Handle); }
            catch (Exception) { }
            decoder.Destroyed = true;
            NoteDecoderEvent("destroy");
            if (WpfClientLog.LoggingEnabled)
            {
                WpfClientLog.Info(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "WPF video decoder destroyed display={0} codec={1} started_at={2:HH:mm:ss.fff} destroy_ms={3:F1} thread={4}",
                        decoder.Display,
                        CodecName(decoder.Codec),
                        destroyStarted,
                        (Stopwatch.GetTimestamp() - destroyStart) *
                            1000.0 / Stopwatch.Frequency,
                        Thread.CurrentThread.ManagedThreadId));
            }
        }

        private static void TryReleaseNativeFrame(DecoderState decoder, ulong lease)
        {
            // Skips lease 0 and any destroyed handle. An exception from the release is swallowed.
            if (lease == 0 || decoder.Destroyed) return;
            try { dalravio_video_frame_release(decoder.Handle, lease); }
            catch (Exception) { }
        }

        private static bool ValidatePacket(ref DalraVioSessionBridge.ExternalVideoPacketV1 packet)
        {
            // Only the keyframe (bit 0) and recording-allowed (bit 2) flags are accepted.
            const uint SupportedMask = 0x1u | 0x4u;
            // Checks every field before the packet is used: layout size, version, codec, display
            // range, the reserved field, flag bits, a nonzero length within the cap, and a data
            // pointer.
            return packet.StructSize >=
                    (uint)Marshal.SizeOf(typeof(DalraVioSessionBridge.ExternalVideoPacketV1)) &&
                packet.AbiVersion == RequiredAbiVersion &&
                IsKnownCodec(packet.Codec) &&
                packet.Display <= int.MaxValue && packet.Reserved == 0 &&
                (packet.Flags & ~SupportedMask) == 0 &&
                packet.Length != UIntPtr.Zero &&
                (ulong)packet.Length <= MaximumEncodedPacketBytes &&
                packet.Data != IntPtr.Zero;
        }

        private static bool ValidateFrame(DecoderState decoder, ref NativeFrameV1 frame)
        {
            // Rejects any layout, version, display, generation or format mismatch, zero or
            // oversized dimensions, a stride narrower than one row, a null Data pointer or a zero
            // Lease.
            if (frame.StructSize < (uint)Marshal.SizeOf(typeof(NativeFrameV1)) ||
                frame.AbiVersion != RequiredAbiVersion || frame.Display != (uint)decoder.Display ||
                frame.Reserved != 0 || frame.Generation != decoder.Generation ||
                frame.PixelFormat != PixelFormatBgra32 || frame.Width == 0 || frame.Height == 0 ||
                frame.Width > MaximumDimension || frame.Height > MaximumDimension ||
                frame.Width > int.MaxValue / 4 || frame.Height > int.MaxValue ||
                frame.Stride < frame.Width * 4 || frame.Stride > int.MaxValue ||
                frame.Data == IntPtr.Zero || frame.Lease == 0)
            {
                return false;
            }
            // The last row needs only its pixels, not its padding. For height 1080, stride 7680
            // and width 1920, this is 1079 × 7680 + 7680 = 8,294,400 bytes.
            ulong needed = ((ulong)frame.Height - 1) * frame.Stride + (ulong)frame.Width * 4;
            return frame.DataLength >= needed && needed <= int.MaxValue &&
                needed <= MaximumFrameBytes;
        }

        /// <summary>
        /// Signals without checking which decoder or display is current, for failures that have no
        /// owner.
        /// </summary>
        private void SignalUnhealthy(string reason)
        {
            if (Interlocked.Exchange(ref _failureSignalled, 1) != 0) return;
            if (_unhealthy != null) _unhealthy(reason ?? "unknown external video error");
        }

        private static bool IsKnownCodec(uint codec)
        {
            // Accepts the same five codec codes that CodecMask and CodecName map.
            return codec == 10 || codec == 11 || codec == 6 || codec == 12 || codec == 13;
        }

        private static ulong CodecMask(uint codec)
        {
            switch (codec)
            {
                case 12: return 1UL << 0;  // VP8
                case 6: return 1UL << 1;   // VP9
                case 13: return 1UL << 2;  // AV1
                case 10: return 1UL << 3;  // H264
                case 11: return 1UL << 4;  // H265
                default: return 0;
            }
        }

        /// <summary>
        /// Used only to describe a failed probe in TryCreate.
        /// </summary>
        private static string NativeStatusName(int status)
        {
            switch (status)
            {
                case 0: return "Ok";
                case 1: return "FrameReady";
                case 2: return "NeedMoreInput";
                case 3: return "NeedKeyframe";
                case 4: return "Recoverable";
                case 5: return "Fatal";
                default: return "Unknown";
            }
        }

        public static string CodecName(uint codec)
        {
            switch (codec)
            {
                case 12: return "vp8";
                case 6: return "vp9";
                case 13: return "av1";
                case 10: return "h264";
                case 11: return "h265";
                // Unknown codecs get an empty name in labels and log lines.
                default: return string.Empty;
            }
        }

        private static bool IsNativeBoundaryException(Exception ex)
        {
            // Exceptions that arise from calling into native code or reading native memory.
            // TryAcquireFrame and TryCopyFrame turn them into unhealthy signals instead of letting
            // them escape.
            return ex is DllNotFoundException ||
                ex is EntryPointNotFoundException ||
                ex is BadImageFormatException ||
                ex is SEHException ||
                ex is AccessViolationException;
        }

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint dalravio_video_abi_version();

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_probe(ref NativeProbeV1 probe);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_create(
            uint codec, uint display, ulong generation, out IntPtr decoderHandle);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_uses_hardware(IntPtr decoderHandle);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_hw_download_path(
            IntPtr decoderHandle);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_take_software_fallback(
            IntPtr decoderHandle);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_take_convert_timings(
            IntPtr decoderHandle,
            out long transferTicks,
            out long swsTicks);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_submit(
            IntPtr decoderHandle,
            ref DalraVioSessionBridge.ExternalVideoPacketV1 packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_reset(
            IntPtr decoderHandle, ulong generation);

        /// <summary>
        /// Fills frame with a frame newer than afterSequence and returns a status; the frame's
        /// lease stays outstanding until dalravio_video_frame_release.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_frame_acquire(
            IntPtr decoderHandle, ulong afterSequence, ref NativeFrameV1 frame);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_frame_release(
            IntPtr decoderHandle, ulong lease);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_video_decoder_destroy(IntPtr decoderHandle);

        /// <summary>
        /// RtlMoveMemory copies length bytes and tolerates overlapping source and destination.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlMoveMemory", CallingConvention = CallingConvention.Winapi)]
        private static extern void MoveMemory(IntPtr destination, IntPtr source, UIntPtr length);
    }
}
