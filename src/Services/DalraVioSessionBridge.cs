/*
 * Connects the WPF client to a native session library through P/Invoke and to in-process managed
 * sessions, choosing the route for each call from the 64-bit session ID. IDs with bit 63 set are
 * managed file sessions kept in ManagedFiles. IDs with bit 62 set and bit 63 clear are managed
 * desktop sessions kept in ManagedDesktops. Any other nonzero ID goes to the native library. Most
 * public methods first send a managed desktop ID to its session, and otherwise call the native
 * export and count a return of 1 as success. Callers get a SessionHandle from a start or create
 * method and dispose it to close whichever route owns the ID; the dictionaries, ID counters and
 * retained-callback list are static and shared by every bridge instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Instance state is only the two optional option and video-directory providers and the
    /// security-key helper; all session routing state is static, so two bridge instances see the
    /// same sessions.
    /// </summary>
    internal sealed class DalraVioSessionBridge
    {
        /// <summary>
        /// Managed file sessions by ID; every key has bit 63 set, and IsManagedFile is tested
        /// before any lookup here.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, ManagedFileSessionAdapter> ManagedFiles = new();
        /// <summary>
        /// Source of managed file IDs; it is changed only through Interlocked.Increment, so
        /// concurrent starts get distinct values.
        /// </summary>
        private static long managedFileId;

        /// <summary>
        /// Bit 63 alone selects the file route, and IsManagedDesktop defers to this test, so an ID
        /// with both high bits set is always treated as a file session.
        /// </summary>
        private static bool IsManagedFile(ulong id) => (id & (1UL << 63)) != 0;

        /// <summary>
        /// Builds, registers and starts a managed file session and returns an owning handle whose
        /// Dispose removes and disposes the adapter. On each failure path the adapter is disposed
        /// and the exception rethrown, so the caller never receives an ID that points at a
        /// half-built entry.
        /// </summary>
        internal SessionHandle StartManagedFileSession(
            ManagedFileSessionConfiguration configuration,
            Action<string, string> onEvent)
        {
            ManagedFileSessionAdapter adapter;
            // If the constructor throws, no adapter exists to take over the configuration's
            // RuntimeLifetime, so it is disposed and cleared here before rethrowing.
            try { adapter = new ManagedFileSessionAdapter(configuration, onEvent); }
            catch
            {
                configuration?.RuntimeLifetime?.Dispose();
                if (configuration != null) configuration.RuntimeLifetime = null;
                throw;
            }
            // After a successful construction the configuration's reference is cleared, so
            // disposing or reusing the configuration afterwards no longer reaches the lifetime.
            configuration.RuntimeLifetime = null;
            // Example: the first call raises the counter to 1 and gives 0x8000000000000001. The
            // checked cast throws OverflowException instead of making an ID if the counter has
            // wrapped negative.
            var id = (1UL << 63) | checked((ulong)Interlocked.Increment(ref managedFileId));
            // TryAdd fails only if the ID is already registered; the new adapter is disposed so it
            // is not left running without an entry.
            if (!ManagedFiles.TryAdd(id, adapter))
            {
                adapter.Dispose();
                throw new InvalidOperationException("Duplicate managed session ID.");
            }
            // The adapter is registered before Start, so its ID is already routable if Start
            // raises events; if Start throws, the entry is removed first so no lookup can reach
            // the disposed adapter.
            try { adapter.Start(); return new SessionHandle(id, null); }
            catch
            {
                ManagedFiles.TryRemove(id, out _);
                adapter.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Decoder table handed to the native library by RegisterExternalVideoDecoder. Sequential
        /// layout with 8-byte packing fixes the field offsets the native side reads, and the two
        /// delegate fields are marshalled as function pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ExternalVideoDecoderApiV1
        {
            public uint StructSize;
            public uint AbiVersion;
            public IntPtr UserData;
            /// <summary>
            /// Both callbacks must be set; RegisterExternalVideoDecoder returns false without any
            /// native call when either is null.
            /// </summary>
            public ExternalVideoPacketCallback DecodePacket;
            public ExternalVideoResetCallback Reset;
        }

        /// <summary>
        /// Packet description passed to ExternalVideoPacketCallback; Data points at Length bytes of
        /// native memory, and Length is pointer-sized to match the platform's size type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ExternalVideoPacketV1
        {
            public uint StructSize;
            public uint AbiVersion;
            public uint Codec;
            public uint Display;
            public uint Flags;
            public uint Reserved;
            public long Pts;
            public IntPtr Data;
            public nuint Length;
        }

        /// <summary>
        /// Cdecl callback the native library calls per video packet; the packet struct arrives by
        /// reference rather than as a copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ExternalVideoPacketCallback(IntPtr userData, ref ExternalVideoPacketV1 packet);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ExternalVideoResetCallback(IntPtr userData, uint display, uint reason);

        /// <summary>
        /// Disposable wrapper around a session ID. Dispose picks the managed desktop, managed file
        /// or native close path from the ID's high bits, then zeroes the ID.
        /// </summary>
        public sealed class SessionHandle : IDisposable
        {
            private readonly SessionEventCallback _callback;
            private ulong _id;
            /// <summary>
            /// False marks a handle that only observes the ID; disposing it forgets the ID without
            /// closing or releasing anything.
            /// </summary>
            private readonly bool _ownsLifetime;

            /// <summary>
            /// The two-argument form always owns the session, and this is how every start and
            /// create method in this class builds its handle.
            /// </summary>
            internal SessionHandle(ulong id, SessionEventCallback callback)
                : this(id, callback, true)
            {
            }

            internal SessionHandle(ulong id, SessionEventCallback callback, bool ownsLifetime)
            {
                _id = id;
                _callback = callback;
                _ownsLifetime = ownsLifetime;
            }

            public ulong Id => _id;

            /// <summary>
            /// Each branch zeroes _id after acting, so a second Dispose on the same handle hits the
            /// first check and returns without touching any route again.
            /// </summary>
            public void Dispose()
            {
                if (_id == 0) return;
                // Non-owning handles stop here, before any route is consulted, so the session
                // stays open for its owner.
                if (!_ownsLifetime)
                {
                    _id = 0;
                    return;
                }
                // For a desktop ID this only releases the viewer; ReleaseManagedDesktopViewerAsync
                // decides whether the session itself is removed and stopped, and Dispose returns
                // without waiting on the task it produces.
                if (IsManagedDesktop(_id))
                {
                    ReleaseManagedDesktopViewerAsync(_id);
                    _id = 0; return;
                }
                // TryRemove makes removal and disposal happen at most once, even if another path
                // removed the adapter first; an already missing adapter is simply skipped.
                if (IsManagedFile(_id))
                {
                    if (ManagedFiles.TryRemove(_id, out var adapter)) adapter.Dispose();
                    _id = 0;
                    return;
                }
                // The native close runs first, then the event delegate is parked in
                // RetainedCallbacks for three minutes; GC.KeepAlive keeps it reachable until the
                // close call has returned, so an event the native side delivers during or shortly
                // after closing still reaches a live delegate.
                dalravio_wpf_close_session(_id);
                _id = 0;
                RetainCallback(_callback);
                GC.KeepAlive(_callback);
            }
        }

        /// <summary>
        /// Frame metadata filled by dalravio_wpf_get_frame_info; TryCopyFrame rejects any frame
        /// whose Length, Width, Height or Stride is zero and uses Sequence to skip frames already
        /// copied.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FrameInfo
        {
            public uint Width;
            public uint Height;
            public uint Stride;
            public uint Length;
            public ulong Sequence;
        }

        /// <summary>
        /// Passed by value to both start exports; UserData is always IntPtr.Zero here, so the event
        /// lambda carries its context through its closure instead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SessionCallbacks
        {
            public IntPtr UserData;
            public SessionEventCallback Event;
        }

        /// <summary>
        /// Both string arguments arrive as NUL-terminated UTF-8 pointers; StartSession's lambda
        /// decodes them with PtrToStringUtf8 before the managed handler runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SessionEventCallback(IntPtr userData, IntPtr eventName, IntPtr payloadJson);

        /// <summary>
        /// Every native import below resolves against this one library; a missing file or export
        /// surfaces at the first call as DllNotFoundException or EntryPointNotFoundException, which
        /// several wrappers catch and turn into false or 0.
        /// </summary>
        private const string NativeLibraryName = "libdalravio.dll";

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_contract_version();

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint dalravio_wpf_video_abi_version();

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_register_video_decoder_v1(
            ulong sessionId,
            ref ExternalVideoDecoderApiV1 api);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_unregister_video_decoder_v1(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_set_video_engine_state(
            ulong sessionId,
            int enabled,
            int healthy);

        /// <summary>
        /// Releases strings returned by the native getters; ReadNativeString calls it from a
        /// finally block for each non-null pointer.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void dalravio_wpf_free_string(IntPtr value);

        /// <summary>
        /// Older start export with no password, argument or relay parameters; StartSession calls it
        /// only when the extended export cannot be found.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong dalravio_wpf_start_session(
            [MarshalAs(UnmanagedType.LPStr)] string id,
            [MarshalAs(UnmanagedType.LPStr)] string mode,
            SessionCallbacks callbacks);

        /// <summary>
        /// args carries the session arguments joined by newline characters, and forceRelay is
        /// passed as 1 or 0.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong dalravio_wpf_start_session_ex(
            [MarshalAs(UnmanagedType.LPStr)] string id,
            [MarshalAs(UnmanagedType.LPStr)] string mode,
            [MarshalAs(UnmanagedType.LPStr)] string password,
            [MarshalAs(UnmanagedType.LPStr)] string args,
            int forceRelay,
            SessionCallbacks callbacks);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void dalravio_wpf_close_session(ulong sessionId);

        /// <summary>
        /// Returns 1 when info was filled for the display; TryCopyFrame treats any other value as
        /// no frame available.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_get_frame_info(
            ulong sessionId,
            UIntPtr display,
            out FrameInfo info);

        /// <summary>
        /// Copies up to bufferLength bytes into the managed array and returns the count copied,
        /// which TryCopyFrame compares against FrameInfo.Length.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern UIntPtr dalravio_wpf_copy_frame(
            ulong sessionId,
            UIntPtr display,
            byte[] buffer,
            UIntPtr bufferLength);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_mouse_context(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_mouse_at_epoch(
            ulong sessionId,
            ulong epoch,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_misc_packet(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_apply_clipboard(
            ulong sessionId,
            uint round,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_key_at_epoch(
            ulong sessionId,
            ulong epoch,
            [MarshalAs(UnmanagedType.LPStr)] string base64Packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong dalravio_wpf_session_input_epoch(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_login(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string osUsername,
            [MarshalAs(UnmanagedType.LPStr)] string osPassword,
            [MarshalAs(UnmanagedType.LPStr)] string password,
            int remember);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send2fa(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string code,
            int trustThisDevice);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_input_os_password(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string password,
            int activate);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_reconnect(
            ulong sessionId,
            int forceRelay);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_prepare_direct_retry(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_reset_decoder(ulong sessionId, int display);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_restart_remote_device(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_switch_sides(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_elevate_direct(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_elevate_with_logon(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string username,
            [MarshalAs(UnmanagedType.LPStr)] string password);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_switch_display(ulong sessionId, int display);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_change_resolution(
            ulong sessionId,
            int display,
            int width,
            int height);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_refresh_video(ulong sessionId, int display);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_set_custom_fps(
            ulong sessionId,
            int fps,
            int save);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_set_temporary_custom_fps(
            ulong sessionId,
            int fps,
            int durationMs);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_get_option(
            [MarshalAs(UnmanagedType.LPStr)] string key);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_get_video_save_directory();

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_session_get_view_style(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_save_view_style(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_session_get_image_quality(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_save_image_quality(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_get_custom_image_quality(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_save_custom_image_quality(
            ulong sessionId,
            int value);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_session_get_codec_preference(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_session_get_alternative_codecs(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_save_codec_preference(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr dalravio_wpf_session_get_keyboard_mode(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_save_keyboard_mode(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_get_toggle_option(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_toggle_option(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_toggle_privacy_mode(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string implKey,
            int on);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_request_voice_call(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_close_voice_call(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_new_rdp(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_terminal_packet(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_screenshot_packet(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_copy_screenshot_packet(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_file_get_next_job_id(ulong sessionId);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_file_send_action(
            ulong sessionId,
            [MarshalAs(UnmanagedType.LPStr)] string packet);

        /// <summary>
        /// Binary file-control packet with an explicit byte count; SendFileControl always passes
        /// the array's full length.
        /// </summary>
        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_file_control_v1(
            ulong sessionId,
            byte[] packet,
            int length);

        /// <summary>
        /// Returns 0 when the library cannot be loaded, lacks the export, or was built for another
        /// architecture, so callers can read 0 as no native session support without catching
        /// anything themselves.
        /// </summary>
        public int GetContractVersion()
        {
            try
            {
                return dalravio_wpf_session_contract_version();
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
            catch (BadImageFormatException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same fallback rules as GetContractVersion, with 0 standing for an unavailable
        /// external-video ABI.
        /// </summary>
        public uint GetExternalVideoAbiVersion()
        {
            try { return dalravio_wpf_video_abi_version(); }
            catch (DllNotFoundException) { return 0; }
            catch (EntryPointNotFoundException) { return 0; }
            catch (BadImageFormatException) { return 0; }
        }

        /// <summary>
        /// Hands the decoder table to the native session. A managed desktop ID, ID 0, or a table
        /// missing either callback returns false before any native call; load failures are logged
        /// and also give false.
        /// </summary>
        public bool RegisterExternalVideoDecoder(
            ulong sessionId,
            ref ExternalVideoDecoderApiV1 api)
        {
            if (IsManagedDesktop(sessionId)) return false;
            // Managed file IDs are not screened here, so they reach the native export like any
            // other non-desktop ID.
            if (sessionId == 0 || api.DecodePacket == null || api.Reset == null) return false;
            try
            {
                return dalravio_wpf_session_register_video_decoder_v1(sessionId, ref api) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF external-video registration library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF external-video registration entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF external-video registration library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// Mirrors registration with the same ID guards, but load failures return false without
        /// logging.
        /// </summary>
        public bool UnregisterExternalVideoDecoder(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return false;
            if (sessionId == 0) return false;
            try
            {
                return dalravio_wpf_session_unregister_video_decoder_v1(sessionId) == 1;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Both flags are passed to native code as 1 or 0; the guards and silent load-failure
        /// handling match UnregisterExternalVideoDecoder.
        /// </summary>
        public bool SetExternalVideoEngineState(ulong sessionId, bool enabled, bool healthy)
        {
            if (IsManagedDesktop(sessionId)) return false;
            if (sessionId == 0) return false;
            try
            {
                return dalravio_wpf_session_set_video_engine_state(
                    sessionId,
                    enabled ? 1 : 0,
                    healthy ? 1 : 0) == 1;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Short form that starts with an empty password, no session arguments and relay not
        /// forced.
        /// </summary>
        public SessionHandle StartSession(string remoteId, string mode, Action<string, string> onEvent)
        {
            return StartSession(remoteId, mode, string.Empty, null, false, onEvent);
        }

        /// <summary>
        /// Starts a native session and returns an owning handle. The event delegate built here is
        /// stored in the handle, which is what keeps it reachable while the session is open and
        /// lets Dispose retain it after close.
        /// </summary>
        public SessionHandle StartSession(
            string remoteId,
            string mode,
            string password,
            string[] sessionArgs,
            bool forceRelay,
            Action<string, string> onEvent)
        {
            // Wraps the caller's handler so any exception is logged instead of escaping into the
            // native caller; both pointers are decoded first, and a null pointer reaches the
            // handler as an empty string.
            SessionEventCallback callback =
                (_, eventName, payloadJson) =>
                {
                    try
                    {
                        onEvent?.Invoke(PtrToStringUtf8(eventName), PtrToStringUtf8(payloadJson));
                    }
                    catch (Exception exception)
                    {
                        WpfClientLog.Error("WPF native session callback failed.", exception);
                    }
                };
            var callbacks = new SessionCallbacks
            {
                UserData = IntPtr.Zero,
                Event = callback
            };
            // Example: arguments {"a", "b"} become "a\nb"; a null array becomes an empty string
            // rather than a null pointer.
            var args = sessionArgs == null ? string.Empty : string.Join("\n", sessionArgs);
            ulong id;
            try
            {
                // Null remote ID and password become empty strings and a null mode becomes
                // "connect", so no null string reaches the marshaller on either export.
                id = dalravio_wpf_start_session_ex(
                    remoteId ?? string.Empty,
                    mode ?? "connect",
                    password ?? string.Empty,
                    args,
                    forceRelay ? 1 : 0,
                    callbacks);
            }
            catch (EntryPointNotFoundException)
            {
                // Backward compatibility for an older native library.
                id = dalravio_wpf_start_session(
                    remoteId ?? string.Empty,
                    mode ?? "connect",
                    callbacks);
            }
            // The handle wraps whatever ID the native call returned; if that ID is 0, disposing
            // the handle does nothing.
            return new SessionHandle(id, callback);
        }

        /// <summary>
        /// Convenience form that always starts from a null buffer, so each frame it copies lands in
        /// a newly allocated array.
        /// </summary>
        public bool TryCopyFrame(
            ulong sessionId,
            int display,
            ulong lastSequence,
            out FrameInfo info,
            out byte[] buffer)
        {
            buffer = null;
            return TryCopyFrame(sessionId, display, lastSequence, ref buffer, out info);
        }

        /// <summary>
        /// Copies the latest frame for one display into a reusable buffer. It returns false for a
        /// managed desktop ID, ID 0, a negative display, missing frame info, any zero dimension, a
        /// frame already copied, or a copy that delivered fewer bytes than announced.
        /// </summary>
        public bool TryCopyFrame(
            ulong sessionId,
            int display,
            ulong lastSequence,
            ref byte[] buffer,
            out FrameInfo info)
        {
            info = default;
            if (IsManagedDesktop(sessionId)) return false;
            // A negative display is rejected here because the cast to uint below would otherwise
            // turn it into a huge display index.
            if (sessionId == 0 || display < 0) return false;

            if (dalravio_wpf_get_frame_info(
                sessionId,
                new UIntPtr((uint)display),
                out info) != 1)
                return false;

            // A zero in any of the four fields means there is nothing usable to copy, so the
            // buffer is left untouched.
            if (info.Length == 0 ||
                info.Width == 0 ||
                info.Height == 0 ||
                info.Stride == 0)
                return false;

            // A Sequence of 0 never counts as already seen, so such frames are copied on every
            // call. Example: lastSequence 41 with Sequence 41 returns false; Sequence 42 goes on
            // to copy.
            if (info.Sequence != 0 && info.Sequence == lastSequence)
                return false;

            // The array is replaced only when too small, so callers passing the same array keep it
            // across frames. Example: a frame reporting Length 8294400 reuses an 8294400-byte
            // array, and a larger one allocates anew. The checked cast throws OverflowException
            // for lengths above int.MaxValue.
            if (buffer == null || buffer.Length < (long)info.Length)
                buffer = new byte[checked((int)info.Length)];
            var copied = dalravio_wpf_copy_frame(
                sessionId,
                new UIntPtr((uint)display),
                buffer,
                new UIntPtr(info.Length));
            // Success needs an exact byte count; on a short copy the method returns false even
            // though info stays filled and the buffer may hold partial data.
            return copied.ToUInt64() == info.Length;
        }

        /// <summary>
        /// Reads the input epoch, then the mouse context, builds the packet with both and sends it
        /// tagged with that epoch; on the native route an epoch of 0 makes the send return false.
        /// </summary>
        public bool SendMouse(
            ulong sessionId,
            int mask,
            int x,
            int y,
            bool alt,
            bool ctrl,
            bool shift,
            bool command)
        {
            if (sessionId == 0) return false;
            // The epoch is taken before the packet is built, so the packet is stamped with the
            // epoch current at the start of the call.
            var epoch = GetInputEpoch(sessionId);
            var context = GetMouseContext(sessionId);
            var packet = MousePacketBuilder.Build(mask, x, y, alt, ctrl, shift, command, context);
            return SendMousePacketAtEpoch(sessionId, epoch, packet);
        }

        /// <summary>
        /// Desktop IDs compute the context from local modifier-key state; ID 0 gives 0 without a
        /// native call.
        /// </summary>
        internal static int GetMouseContext(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return ManagedMouseContext(sessionId);
            return sessionId == 0 ? 0 : dalravio_wpf_session_mouse_context(sessionId);
        }

        /// <summary>
        /// On the native route the ID, epoch and packet must all be nonzero or non-null before the
        /// export is called; the desktop route passes them to the session as they are.
        /// </summary>
        internal static bool SendMousePacketAtEpoch(
            ulong sessionId,
            ulong epoch,
            string packet)
        {
            if (IsManagedDesktop(sessionId))
                return Desktop(sessionId)?.Controls.SendMouse(packet, epoch) ?? false;
            return sessionId != 0 &&
                epoch != 0 &&
                packet != null &&
                dalravio_wpf_session_send_mouse_at_epoch(sessionId, epoch, packet) == 1;
        }

        /// <summary>
        /// Marker strokes travel as misc packets, so they follow SendMiscPacket's routing and its
        /// ID and null checks.
        /// </summary>
        public bool SendMarker(
            ulong sessionId,
            ulong strokeId,
            float x,
            float y,
            uint argb,
            float width,
            int action)
        {
            return SendMiscPacket(
                sessionId,
                SessionMessageBuilder.Marker(strokeId, x, y, argb, width, action));
        }

        /// <summary>
        /// Each keyboard input method builds a packet string with KeyboardPacketBuilder and passes
        /// it through SendKeyPacket, which stamps it with the current input epoch and picks the
        /// route.
        /// </summary>
        public bool InputKey(
            ulong sessionId,
            string name,
            bool down,
            bool press,
            bool alt,
            bool ctrl,
            bool shift,
            bool command,
            string keyboardLayout)
        {
            return SendKeyPacket(
                sessionId,
                KeyboardPacketBuilder.Named(
                    name,
                    down,
                    press,
                    alt,
                    ctrl,
                    shift,
                    command,
                    keyboardLayout));
        }

        public bool InputString(ulong sessionId, string value)
        {
            return SendKeyPacket(sessionId, KeyboardPacketBuilder.Text(value));
        }

        public bool InputVirtualKey(
            ulong sessionId,
            uint virtualKey,
            bool down,
            string keyboardLayout)
        {
            return InputVirtualKey(sessionId, virtualKey, down, keyboardLayout, 0);
        }

        public bool InputVirtualKey(
            ulong sessionId,
            uint virtualKey,
            bool down,
            string keyboardLayout,
            int modifiers)
        {
            return SendKeyPacket(
                sessionId,
                KeyboardPacketBuilder.VirtualKey(virtualKey, down, keyboardLayout, modifiers));
        }

        public bool InputScanCode(
            ulong sessionId,
            uint scanCode,
            bool down,
            string keyboardLayout)
        {
            return SendKeyPacket(
                sessionId,
                KeyboardPacketBuilder.ScanCode(scanCode, down, keyboardLayout));
        }

        /// <summary>
        /// Reading the epoch and sending happen in one step; this static method is also the
        /// delegate that SecurityKeyCommands sends through.
        /// </summary>
        internal static bool SendKeyPacket(ulong sessionId, string packet)
        {
            return SendKeyPacketAtEpoch(sessionId, GetInputEpoch(sessionId), packet);
        }

        /// <summary>
        /// 0 means no epoch: it is returned for ID 0 or a closed desktop route and is refused by
        /// the native send path.
        /// </summary>
        internal static ulong GetInputEpoch(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.InputEpoch ?? 0;
            return sessionId == 0 ? 0 : dalravio_wpf_session_input_epoch(sessionId);
        }

        internal static bool SendKeyPacketAtEpoch(
            ulong sessionId,
            ulong epoch,
            string packet)
        {
            if (IsManagedDesktop(sessionId))
                return Desktop(sessionId)?.Controls.SendKey(packet, epoch) ?? false;
            return sessionId != 0 &&
                epoch != 0 &&
                packet != null &&
                dalravio_wpf_session_send_key_at_epoch(sessionId, epoch, packet) == 1;
        }

        /// <summary>
        /// Native sessions have no separate password offer, so the password goes through Login with
        /// empty OS credentials.
        /// </summary>
        public bool OfferPassword(ulong sessionId, string password, bool remember)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.OfferPassword(password, remember) ?? false;
            return Login(sessionId, string.Empty, string.Empty, password, remember);
        }

        /// <summary>
        /// Three routes: desktop transport, managed file adapter, or the native login with nulls
        /// replaced by empty strings and remember sent as 1 or 0. A managed file ID with no
        /// registered adapter returns false.
        /// </summary>
        public bool Login(
            ulong sessionId,
            string osUsername,
            string osPassword,
            string password,
            bool remember)
        {
            if (IsManagedDesktop(sessionId))
                return Desktop(sessionId)?.Transport.Login(osUsername, osPassword, password, remember) ?? false;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter) &&
                    adapter.Login(osUsername, osPassword, password, remember);
            return dalravio_wpf_session_login(
                sessionId,
                osUsername ?? string.Empty,
                osPassword ?? string.Empty,
                password ?? string.Empty,
                remember ? 1 : 0) == 1;
        }

        public bool Send2fa(ulong sessionId, string code, bool trustThisDevice)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.SendTwoFactor(code, trustThisDevice) ?? false;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter) &&
                    adapter.SendTwoFactor(code, trustThisDevice);
            // Only the native path rejects blank codes and trims whitespace; both managed routes
            // receive the code exactly as given.
            if (string.IsNullOrWhiteSpace(code))
                return false;
            return dalravio_wpf_session_send2fa(
                sessionId,
                code.Trim(),
                trustThisDevice ? 1 : 0) == 1;
        }

        /// <summary>
        /// A null password reaches native code as an empty string, and activate is sent as 1 or 0.
        /// </summary>
        public bool InputOsPassword(ulong sessionId, string password, bool activate)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.InputOsPassword(password, activate) ?? false;
            return dalravio_wpf_session_input_os_password(
                sessionId,
                password ?? string.Empty,
                activate ? 1 : 0) == 1;
        }

        /// <summary>
        /// Managed desktop sessions are not reconnected through this bridge; for them the call
        /// returns false.
        /// </summary>
        public bool Reconnect(ulong sessionId, bool forceRelay)
        {
            if (IsManagedDesktop(sessionId)) return false;
            return dalravio_wpf_session_reconnect(sessionId, forceRelay ? 1 : 0) == 1;
        }

        /// <summary>
        /// Like the other wrappers below with the same catch blocks, library, export and
        /// image-format failures are logged and mapped to false instead of being thrown.
        /// </summary>
        public bool PrepareDirectRetry(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Configuration.PrepareDirectRetry() ?? false;
            try
            {
                return dalravio_wpf_session_prepare_direct_retry(sessionId) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF direct-retry native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF direct-retry native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF direct-retry native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// Desktop IDs reset video inside the managed session; other IDs ask the native library for
        /// the given display.
        /// </summary>
        public bool ResetDecoder(ulong sessionId, int display)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.ResetVideo(display) ?? false;
            try
            {
                return dalravio_wpf_session_reset_decoder(sessionId, display) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF reset-decoder native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF reset-decoder native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF reset-decoder native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// Bound to the static SendKeyPacket, so Ctrl+Alt+Del and lock-screen sequences go through
        /// the same epoch stamping and routing as ordinary keys.
        /// </summary>
        private readonly SecurityKeyCommands _securityKeys =
            new(SendKeyPacket);

        /// <summary>
        /// Native load failures raised while SecurityKeyCommands sends are logged and mapped to
        /// false; on success the queue result is logged before being returned.
        /// </summary>
        public bool CtrlAltDel(ulong sessionId, string peerPlatform)
        {
            try
            {
                var sent = _securityKeys.CtrlAltDel(sessionId, peerPlatform);
                WpfClientLog.Info("WPF Ctrl+Alt+Del typed queue result: " + sent);
                return sent;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF Ctrl+Alt+Del native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF Ctrl+Alt+Del native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF Ctrl+Alt+Del native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// Unlike CtrlAltDel, exceptions raised by this call reach the caller.
        /// </summary>
        public bool LockScreen(ulong sessionId) => _securityKeys.LockScreen(sessionId);

        public bool RestartRemoteDevice(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.RestartRemoteDevice() ?? false;
            return dalravio_wpf_session_restart_remote_device(sessionId) == 1;
        }

        public bool SwitchSides(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Configuration.SwitchSides() ?? false;
            return dalravio_wpf_session_switch_sides(sessionId) == 1;
        }

        public bool ElevateDirect(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.Elevate(null, null) ?? false;
            return dalravio_wpf_session_elevate_direct(sessionId) == 1;
        }

        /// <summary>
        /// On the native route both values must be non-blank; the username is trimmed but the
        /// password is sent exactly as given. The desktop route forwards both unchecked.
        /// </summary>
        public bool ElevateWithLogon(ulong sessionId, string username, string password)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.Elevate(username, password) ?? false;
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return false;
            return dalravio_wpf_session_elevate_with_logon(
                sessionId,
                username.Trim(),
                password) == 1;
        }

        public bool SwitchDisplay(ulong sessionId, int display)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.SwitchDisplay(display) ?? false;
            return dalravio_wpf_session_switch_display(sessionId, display) == 1;
        }

        /// <summary>
        /// The native result is logged together with the display and requested size, so failed
        /// resolution changes can be matched to their request.
        /// </summary>
        public bool ChangeResolution(ulong sessionId, int display, int width, int height)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.ChangeResolution(display, width, height) ?? false;
            try
            {
                var changed = dalravio_wpf_session_change_resolution(
                    sessionId,
                    display,
                    width,
                    height) == 1;
                WpfClientLog.Info(
                    "WPF remote resolution native result: " + changed
                    + ", display=" + display
                    + ", size=" + width + "x" + height);
                return changed;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF remote resolution native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF remote resolution native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF remote resolution native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// A bridge built with the provider constructor answers every option from the provider and
        /// never reads options from the native library.
        /// </summary>
        public string GetOption(string key)
        {
            if (managedOption is not null) return managedOption(key);
            return ReadNativeString(() => dalravio_wpf_get_option(key ?? string.Empty));
        }

        public bool RefreshVideo(ulong sessionId, int display)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.RefreshVideo(display) ?? false;
            try
            {
                return dalravio_wpf_session_refresh_video(sessionId, display) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF refresh-video native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF refresh-video native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF refresh-video native library has invalid format.", exception);
                return false;
            }
        }

        public bool SetCustomFps(ulong sessionId, int fps, bool save)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SetFramesPerSecond(fps, save) ?? false;
            try
            {
                return dalravio_wpf_session_set_custom_fps(
                    sessionId,
                    fps,
                    save ? 1 : 0) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF set-custom-fps native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF set-custom-fps native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF set-custom-fps native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// Only the desktop route checks ranges: fps from 5 to 120 and duration from 1000 to 120000
        /// ms, both inclusive. Example: 30 fps for 500 ms returns false there, while the native
        /// route forwards the same values unchanged.
        /// </summary>
        public bool SetTemporaryCustomFps(ulong sessionId, int fps, int durationMs)
        {
            if (IsManagedDesktop(sessionId))
                return fps >= 5 && fps <= 120 && durationMs >= 1000 && durationMs <= 120000 &&
                    (Desktop(sessionId)?.Configuration.TemporaryFramesPerSecond(fps, durationMs) ?? false);
            try
            {
                return dalravio_wpf_session_set_temporary_custom_fps(
                    sessionId,
                    fps,
                    durationMs) == 1;
            }
            catch (DllNotFoundException exception)
            {
                WpfClientLog.Error("WPF set-temporary-custom-fps native library is missing.", exception);
                return false;
            }
            catch (EntryPointNotFoundException exception)
            {
                WpfClientLog.Error("WPF set-temporary-custom-fps native entry point is missing.", exception);
                return false;
            }
            catch (BadImageFormatException exception)
            {
                WpfClientLog.Error("WPF set-temporary-custom-fps native library has invalid format.", exception);
                return false;
            }
        }

        /// <summary>
        /// The native getters return an allocated string that ReadNativeString decodes and frees; a
        /// closed desktop route gives an empty string.
        /// </summary>
        public string GetViewStyle(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.ViewStyle ?? string.Empty;
            return ReadNativeString(
                () => dalravio_wpf_session_get_view_style(sessionId));
        }

        /// <summary>
        /// The native save exports never receive null; a null value is sent as an empty string.
        /// </summary>
        public bool SaveViewStyle(ulong sessionId, string value)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SaveViewStyle(value) ?? false;
            return dalravio_wpf_session_save_view_style(
                sessionId,
                value ?? string.Empty) == 1;
        }

        public string GetImageQuality(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.ImageQuality ?? string.Empty;
            return ReadNativeString(
                () => dalravio_wpf_session_get_image_quality(sessionId));
        }

        public bool SaveImageQuality(ulong sessionId, string value)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SaveImageQuality(value) ?? false;
            return dalravio_wpf_session_save_image_quality(
                sessionId,
                value ?? string.Empty) == 1;
        }

        public int GetCustomImageQuality(ulong sessionId)
        {
            // A closed desktop route reports 50 rather than failing.
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.CustomImageQuality ?? 50;
            return dalravio_wpf_session_get_custom_image_quality(sessionId);
        }

        public bool SaveCustomImageQuality(ulong sessionId, int value)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SaveCustomImageQuality(value) ?? false;
            return dalravio_wpf_session_save_custom_image_quality(
                sessionId,
                value) == 1;
        }

        public string GetCodecPreference(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.CodecPreference ?? string.Empty;
            return ReadNativeString(
                () => dalravio_wpf_session_get_codec_preference(sessionId));
        }

        public string GetAlternativeCodecs(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.AlternativeCodecs() ?? string.Empty;
            return ReadNativeString(
                () => dalravio_wpf_session_get_alternative_codecs(sessionId));
        }

        public bool SaveCodecPreference(ulong sessionId, string value)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SaveCodecPreference(value) ?? false;
            return dalravio_wpf_session_save_codec_preference(
                sessionId,
                value ?? string.Empty) == 1;
        }

        public string GetKeyboardMode(ulong sessionId)
        {
            // A closed desktop route reports "legacy".
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.KeyboardMode ?? "legacy";
            return ReadNativeString(
                () => dalravio_wpf_session_get_keyboard_mode(sessionId));
        }

        public bool SaveKeyboardMode(ulong sessionId, string value)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SaveKeyboardMode(value) ?? false;
            return dalravio_wpf_session_save_keyboard_mode(
                sessionId,
                value ?? string.Empty) == 1;
        }

        /// <summary>
        /// The native export's result is read as a flag: 1 is on, any other value is off.
        /// </summary>
        public bool GetToggleOption(ulong sessionId, string name)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.ToggleValue(name) ?? false;
            return dalravio_wpf_session_get_toggle_option(
                sessionId,
                name ?? string.Empty) == 1;
        }

        public bool ToggleOption(ulong sessionId, string name)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.Toggle(name) ?? false;
            return dalravio_wpf_session_toggle_option(
                sessionId,
                name ?? string.Empty) == 1;
        }

        /// <summary>
        /// A null implKey is sent to native code as an empty string, and on is passed as 1 or 0.
        /// </summary>
        public bool TogglePrivacyMode(ulong sessionId, string implKey, bool on)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Configuration.PrivacyMode(implKey, on) ?? false;
            return dalravio_wpf_session_toggle_privacy_mode(
                sessionId,
                implKey ?? string.Empty,
                on ? 1 : 0) == 1;
        }

        // Returns false if chat could not be queued; new callers must handle that.
        public bool SendChat(ulong sessionId, string text)
        {
            return SendMiscPacket(sessionId, SessionMessageBuilder.Chat(text));
        }

        // Returns false if the file packet could not be queued; new callers must handle that.
        public bool SendClipboardFiles(ulong sessionId, global::Hbb.Cliprdr packet)
        {
            // File clipboard packets are sent only on managed desktop routes; native and file IDs
            // always return false.
            if (packet is null) return false;
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SendCliprdr(packet) ?? false;
            return false;
        }

        public bool SendClipboard(ulong sessionId, global::Hbb.MultiClipboards packet)
        {
            // Empty clipboard lists are rejected before routing, and as with file packets only
            // desktop routes can send them.
            if (packet is null || packet.Clipboards.Count == 0) return false;
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Controls.SendClipboard(packet) ?? false;
            return false;
        }

        /// <summary>
        /// Shared by chat, marker and recording-status messages, so all three get the same ID and
        /// null checks on the native route.
        /// </summary>
        private static bool SendMiscPacket(ulong sessionId, string packet)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.SendMisc(packet) ?? false;
            return sessionId != 0 &&
                packet != null &&
                dalravio_wpf_session_send_misc_packet(sessionId, packet) == 1;
        }

        /// <summary>
        /// Voice requests on desktop IDs go to the session's Media component instead of native
        /// code.
        /// </summary>
        public bool RequestVoiceCall(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Media.RequestVoice() ?? false;
            return dalravio_wpf_session_request_voice_call(sessionId) == 1;
        }

        public bool CloseVoiceCall(ulong sessionId)
        {
            // The desktop close passes a fixed local reason string to the media component.
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Media.CloseVoice("Closed locally", true, null) ?? false;
            return dalravio_wpf_session_close_voice_call(sessionId) == 1;
        }

        public bool NewRdp(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Configuration.NewRdp() ?? false;
            return dalravio_wpf_session_new_rdp(sessionId) == 1;
        }

        /// <summary>
        /// The four terminal methods build packets with TerminalPacketBuilder and send them through
        /// SendTerminalPacket.
        /// </summary>
        public bool OpenTerminal(ulong sessionId, int terminalId, uint rows, uint cols)
        {
            return SendTerminalPacket(
                sessionId,
                TerminalPacketBuilder.Open(terminalId, rows, cols));
        }

        public bool SendTerminalInput(ulong sessionId, int terminalId, string data)
        {
            return SendTerminalPacket(
                sessionId,
                TerminalPacketBuilder.Input(terminalId, data));
        }

        public bool ResizeTerminal(
            ulong sessionId,
            int terminalId,
            uint rows,
            uint cols)
        {
            return SendTerminalPacket(
                sessionId,
                TerminalPacketBuilder.Resize(terminalId, rows, cols));
        }

        public bool CloseTerminal(ulong sessionId, int terminalId)
        {
            return SendTerminalPacket(
                sessionId,
                TerminalPacketBuilder.Close(terminalId));
        }

        /// <summary>
        /// Returns an int status rather than bool: on the native route -2 marks invalid arguments
        /// and otherwise the native result is returned as is; a closed desktop route gives 0.
        /// </summary>
        public int SendVoiceAudio(
            ulong sessionId,
            uint round,
            ulong token,
            int rate,
            int channels,
            byte[] packet,
            int length)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Media.SendVoiceAudio(round, token, rate, channels, packet, length) ?? 0;
            // The length must fit both the array and a 4096-byte cap. Example: length 5000, or
            // length 300 with a 200-byte array, returns -2 without a native call.
            if (sessionId == 0 || packet == null || length < 0 || length > 4096 || length > packet.Length)
                return -2;
            return dalravio_wpf_session_send_voice_audio(
                sessionId,
                round,
                token,
                rate,
                channels,
                packet,
                length);
        }

        /// <summary>
        /// Reports a failed capture for the given token; for ID 0 nothing is sent.
        /// </summary>
        public void FailVoiceCapture(ulong sessionId, ulong token)
        {
            if (IsManagedDesktop(sessionId)) { Desktop(sessionId)?.Media.FailVoice(token); return; }
            if (sessionId != 0)
                dalravio_wpf_session_fail_voice_capture(sessionId, token);
        }

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_send_voice_audio(
            ulong sessionId,
            uint round,
            ulong token,
            int rate,
            int channels,
            byte[] packet,
            int length);

        [DllImport(NativeLibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int dalravio_wpf_session_fail_voice_capture(
            ulong sessionId,
            ulong token);

        /// <summary>
        /// The single native exit for terminal packets, rejecting ID 0 and null packets before the
        /// export is called.
        /// </summary>
        private static bool SendTerminalPacket(ulong sessionId, string packet)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.SendTerminal(packet) ?? false;
            return sessionId != 0 &&
                packet != null &&
                dalravio_wpf_session_send_terminal_packet(sessionId, packet) == 1;
        }

        public bool SendRecordingStatus(ulong sessionId, bool start)
        {
            return SendMiscPacket(
                sessionId,
                SessionMessageBuilder.RecordingStatus(start));
        }

        /// <summary>
        /// Returns the native status unchanged; ID 0, a null packet or a closed desktop route give
        /// 0.
        /// </summary>
        internal int ApplyClipboard(ulong sessionId, uint round, string packet)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Media.ApplyClipboard(round, packet) ?? 0;
            return sessionId != 0 && packet != null
                ? dalravio_wpf_session_apply_clipboard(sessionId, round, packet)
                : 0;
        }

        internal bool RequestScreenshot(ulong sessionId, string packet)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Screenshot(packet) ?? false;
            return sessionId != 0 && packet != null &&
                dalravio_wpf_session_send_screenshot_packet(sessionId, packet) == 1;
        }

        /// <summary>
        /// The PNG is turned into a packet before routing, and a null packet fails both routes; the
        /// is-true test turns a missing desktop into false.
        /// </summary>
        internal bool CopyScreenshot(ulong sessionId, byte[] png)
        {
            var packet = ScreenshotOwner.CopyPacket(png);
            if (IsManagedDesktop(sessionId)) return packet != null && Desktop(sessionId)?.CopyScreenshot(packet) is true;
            return sessionId != 0 && packet != null &&
                dalravio_wpf_session_copy_screenshot_packet(sessionId, packet) == 1;
        }

        /// <summary>
        /// Job IDs come from whichever route owns the session; a closed desktop route or unknown
        /// file adapter gives 0.
        /// </summary>
        public int GetNextFileJobId(ulong sessionId)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.NextFileJobId() ?? 0;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter)
                    ? adapter.NextJobId()
                    : 0;
            return dalravio_wpf_file_get_next_job_id(sessionId);
        }

        /// <summary>
        /// Local listing never touches a session; the JSON comes from LocalDirectoryReader.
        /// </summary>
        public string ReadLocalDirectoryJson(string path, bool includeHidden)
        {
            return LocalDirectoryReader.Read(path, includeHidden);
        }

        public bool ReadRemoteDirectory(ulong sessionId, string path, bool includeHidden)
        {
            return SendRemoteFileAction(
                sessionId,
                RemoteFileActionBuilder.ReadDirectory(path, includeHidden));
        }

        public bool ReadRemoteEmptyDirectories(ulong sessionId, string path, bool includeHidden)
        {
            return SendRemoteFileAction(
                sessionId,
                RemoteFileActionBuilder.ReadEmptyDirectories(path, includeHidden));
        }

        /// <summary>
        /// Asks the remote side for every file under the path, tagged with the given id, before a
        /// deletion.
        /// </summary>
        internal bool ReadRemoteDeletionFiles(ulong sessionId, int id, string path)
        {
            return SendRemoteFileAction(sessionId, RemoteFileActionBuilder.ReadAllFiles(id, path, true));
        }

        /// <summary>
        /// Throws when the desktop route is already closed, unlike most routing methods here, which
        /// return false.
        /// </summary>
        internal void AttachDesktopFiles(ulong sessionId, Action<string, string> sink)
        {
            (Desktop(sessionId) ?? throw new InvalidOperationException("Desktop route is closed.")).AttachFileUi(sink);
        }

        /// <summary>
        /// The session is removed and disposed only when DetachFileUi returns true; otherwise it
        /// stays registered.
        /// </summary>
        internal void DetachDesktopFiles(ulong sessionId)
        {
            var session = Desktop(sessionId);
            if (session?.DetachFileUi() == true && ManagedDesktops.TryRemove(sessionId, out session)) session.Dispose();
        }

        /// <summary>
        /// Reached only for desktop IDs, after SendRemoteFileAction has checked the ID and packet.
        /// </summary>
        private static bool SendDesktopFileAction(ulong sessionId, string packet)
        {
            return Desktop(sessionId)?.Transport.SendFilePacket(packet) ?? false;
        }

        /// <summary>
        /// Maps the path/to pair to source and destination. Example: isRemote false, path "C:\a",
        /// to "/b" gives source "C:\a", destination "/b", upload true; isRemote true with the same
        /// arguments gives source "/b", destination "C:\a", upload false.
        /// </summary>
        private static bool StartDesktopTransfer(
            ulong sessionId,
            int id,
            string path,
            string to,
            int fileNum,
            bool includeHidden,
            bool isRemote,
            bool restored)
        {
            var session = Desktop(sessionId);
            if (session is null) return false;
            var source = isRemote ? to : path;
            var destination = isRemote ? path : to;
            return session.Transport.StartDesktopTransfer(
                id,
                source,
                destination,
                upload: !isRemote,
                includeHidden,
                fileNum,
                restored);
        }

        /// <summary>
        /// The ID and packet are checked before routing, so every route rejects ID 0 or a null
        /// packet.
        /// </summary>
        private static bool SendRemoteFileAction(ulong sessionId, string packet)
        {
            if (sessionId == 0 || packet == null)
                return false;
            if (IsManagedDesktop(sessionId)) return SendDesktopFileAction(sessionId, packet);
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter) &&
                    adapter.SendAction(packet);
            return dalravio_wpf_file_send_action(sessionId, packet) == 1;
        }

        /// <summary>
        /// Native cancellation uses the binary file-control packet rather than a file action
        /// string.
        /// </summary>
        public bool CancelFileJob(ulong sessionId, int id)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.CancelDesktopTransfer(id) ?? false;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter) && adapter.Cancel(id);
            return SendFileControl(sessionId, FileTransferControl.Cancel(id));
        }

        /// <summary>
        /// Desktop IDs are excluded here, and callers have already handled managed file IDs, so
        /// only native IDs reach the export.
        /// </summary>
        private static bool SendFileControl(ulong sessionId, byte[] packet)
        {
            return !IsManagedDesktop(sessionId) && sessionId != 0 && packet != null && dalravio_wpf_file_control_v1(
                sessionId,
                packet,
                packet.Length) == 1;
        }

        /// <summary>
        /// Local removal is not done here: with isRemote false the method returns false without
        /// building a packet. RemoveDirectory, CreateDirectory and RenameFile follow the same rule.
        /// </summary>
        public bool RemoveFile(
            ulong sessionId,
            int id,
            string path,
            int fileNum,
            bool isRemote)
        {
            return isRemote &&
                SendRemoteFileAction(
                    sessionId,
                    RemoteFileActionBuilder.RemoveFile(id, path, fileNum));
        }

        public bool RemoveDirectory(ulong sessionId, int id, string path, bool isRemote)
        {
            return isRemote &&
                SendRemoteFileAction(
                    sessionId,
                    RemoteFileActionBuilder.RemoveDirectory(id, path));
        }

        public bool CreateDirectory(ulong sessionId, int id, string path, bool isRemote)
        {
            return isRemote &&
                SendRemoteFileAction(
                    sessionId,
                    RemoteFileActionBuilder.CreateDirectory(id, path));
        }

        /// <summary>
        /// Same as AddFileJob except that the restored flag passed to the managed routes and the
        /// first argument of FileTransferControl.Start are false here.
        /// </summary>
        public bool SendFiles(
            ulong sessionId,
            int id,
            int fileType,
            string path,
            string to,
            int fileNum,
            bool includeHidden,
            bool isRemote)
        {
            if (IsManagedDesktop(sessionId)) return StartDesktopTransfer(sessionId, id, path, to, fileNum, includeHidden, isRemote, false);
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter)
                    && adapter.StartTransfer(
                        id,
                        fileType,
                        path,
                        to,
                        fileNum,
                        includeHidden,
                        isRemote,
                        false);
            return SendFileControl(
                sessionId,
                FileTransferControl.Start(false, id, fileType, path, to, fileNum, includeHidden, isRemote));
        }

        /// <summary>
        /// Same as SendFiles except that the restored flag and the first argument of
        /// FileTransferControl.Start are true.
        /// </summary>
        public bool AddFileJob(
            ulong sessionId,
            int id,
            int fileType,
            string path,
            string to,
            int fileNum,
            bool includeHidden,
            bool isRemote)
        {
            if (IsManagedDesktop(sessionId)) return StartDesktopTransfer(sessionId, id, path, to, fileNum, includeHidden, isRemote, true);
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter)
                    && adapter.StartTransfer(
                        id,
                        fileType,
                        path,
                        to,
                        fileNum,
                        includeHidden,
                        isRemote,
                        true);
            return SendFileControl(
                sessionId,
                FileTransferControl.Start(true, id, fileType, path, to, fileNum, includeHidden, isRemote));
        }

        /// <summary>
        /// isRemote is used only in the native packet; managed routes resume by job ID alone.
        /// </summary>
        public bool ResumeFileJob(ulong sessionId, int id, bool isRemote)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.ResumeDesktopTransfer(id) ?? false;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter) && adapter.Resume(id);
            return SendFileControl(
                sessionId,
                FileTransferControl.Resume(id, isRemote));
        }

        /// <summary>
        /// isUpload goes only into the native packet; both managed routes confirm by job ID and
        /// file number.
        /// </summary>
        public bool SetConfirmOverrideFile(
            ulong sessionId,
            int id,
            int fileNum,
            bool needOverride,
            bool remember,
            bool isUpload)
        {
            if (IsManagedDesktop(sessionId)) return Desktop(sessionId)?.Transport.ConfirmDesktopTransfer(id, fileNum, needOverride, remember) ?? false;
            if (IsManagedFile(sessionId))
                return ManagedFiles.TryGetValue(sessionId, out var adapter)
                    && adapter.Confirm(id, fileNum, needOverride, remember);
            return SendFileControl(
                sessionId,
                FileTransferControl.Confirm(id, fileNum, needOverride, remember, isUpload));
        }

        public bool RenameFile(
            ulong sessionId,
            int actionId,
            string path,
            string newName,
            bool isRemote)
        {
            return isRemote &&
                SendRemoteFileAction(
                    sessionId,
                    RemoteFileActionBuilder.RenameFile(actionId, path, newName));
        }

        /// <summary>
        /// Same provider-first rule as GetOption; without a provider the native string is read and
        /// freed.
        /// </summary>
        public string GetVideoSaveDirectory()
        {
            if (managedVideoDirectory is not null) return managedVideoDirectory();
            return ReadNativeString(dalravio_wpf_get_video_save_directory);
        }

        /// <summary>
        /// Guards RetainedCallbacks; both pruning and adding in RetainCallback happen under this
        /// lock.
        /// </summary>
        private static readonly object RetainedCallbackSync = new();
        private static readonly List<RetainedCallback> RetainedCallbacks = new();
        /// <summary>
        /// How long a closed native session's event delegate stays referenced after Dispose.
        /// </summary>
        private static readonly TimeSpan RetainedCallbackLifetime = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Bit 62 marks desktop IDs; CreateManagedDesktop keeps the counter below this value so the
        /// counter alone never sets the bit.
        /// </summary>
        private const ulong DesktopMarker = 1UL << 62;
        /// <summary>
        /// Counter behind desktop IDs, raised only through Interlocked.Increment.
        /// </summary>
        private static long nextDesktopId;
        /// <summary>
        /// Managed desktop sessions by ID; entries leave through StopManagedDesktopAsync,
        /// ReleaseManagedDesktopViewerAsync or DetachDesktopFiles.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, ManagedDesktopWindowSession> ManagedDesktops = new();
        /// <summary>
        /// Set together by the provider constructor and left null by the parameterless one, which
        /// sends option and video-directory reads to native code.
        /// </summary>
        private readonly Func<string, string>? managedOption;
        private readonly Func<string>? managedVideoDirectory;

        internal DalraVioSessionBridge() { }
        /// <summary>
        /// Both providers are required; a null for either throws ArgumentNullException.
        /// </summary>
        internal DalraVioSessionBridge(Func<string, string> option, Func<string> videoDirectory)
        {
            managedOption = option ?? throw new ArgumentNullException(nameof(option));
            managedVideoDirectory = videoDirectory ?? throw new ArgumentNullException(nameof(videoDirectory));
        }
        /// <summary>
        /// Example: 0x4000000000000001 is a desktop ID, while 0xC000000000000001 is not, because
        /// bit 63 sends it down the file route.
        /// </summary>
        internal static bool IsManagedDesktop(ulong id) => (id & DesktopMarker) != 0 && !IsManagedFile(id);
        /// <summary>
        /// Gives null for unknown or removed IDs, which is why callers use null-conditional calls
        /// with a fallback value.
        /// </summary>
        private static ManagedDesktopWindowSession? Desktop(ulong id) => ManagedDesktops.TryGetValue(id, out var session) ? session : null;
        /// <summary>
        /// Creates and registers a desktop session without starting it; starting is done separately
        /// through StartManagedDesktop or StartManagedDesktopTransport with the returned ID.
        /// </summary>
        internal SessionHandle CreateManagedDesktop(ManagedDesktopWindowConfiguration configuration, Action<string, string> emit)
        {
            var session = new ManagedDesktopWindowSession(configuration, emit);
            var next = Interlocked.Increment(ref nextDesktopId);
            // The counter must stay between 1 and 2^62 - 1 so that OR-ing in DesktopMarker keeps
            // the value intact and cannot set bit 63; outside that range the session is disposed
            // and an exception is thrown.
            if (next <= 0 || (ulong)next >= DesktopMarker)
            {
                session.Dispose();
                throw new InvalidOperationException("Managed desktop IDs exhausted.");
            }
            // Example: a counter value of 1 gives 0x4000000000000001.
            var id = DesktopMarker | (ulong)next;
            if (!ManagedDesktops.TryAdd(id, session)) { session.Dispose(); throw new InvalidOperationException("Duplicate desktop route."); }
            return new SessionHandle(id, null);
        }
        /// <summary>
        /// Each of these starters throws InvalidOperationException if the route has already been
        /// removed.
        /// </summary>
        internal void StartManagedDesktop(ulong id, DalraVioVideoBridge video) => (Desktop(id) ?? throw new InvalidOperationException("Desktop route is closed.")).Start(video);

        internal void StartManagedDesktopTransport(ulong id) => (Desktop(id) ?? throw new InvalidOperationException("Desktop route is closed.")).StartTransport();

        internal void AttachManagedDesktopVideo(ulong id, DalraVioVideoBridge video) =>
            (Desktop(id) ?? throw new InvalidOperationException("Desktop route is closed.")).AttachVideo(video);
        /// <summary>
        /// The session is removed before stopping, so a second call finds nothing and gets a
        /// completed task.
        /// </summary>
        internal Task StopManagedDesktopAsync(ulong id)
        {
            if (!ManagedDesktops.TryRemove(id, out var session)) return Task.CompletedTask;
            return session.StopAsync();
        }
        /// <summary>
        /// If DetachViewer returns true the session stays registered and is not stopped; otherwise
        /// it is removed and stopped. A missing session gives a completed task.
        /// </summary>
        internal static Task ReleaseManagedDesktopViewerAsync(ulong id)
        {
            var session = Desktop(id);
            if (session is null || session.DetachViewer()) return Task.CompletedTask;
            return ManagedDesktops.TryRemove(id, out session) ? session.StopAsync() : Task.CompletedTask;
        }
        /// <summary>
        /// Reads live local key state rather than event state: Alt (0x12), Ctrl (0x11), Shift
        /// (0x10), and either Windows key (0x5B or 0x5C) as the command flag. A closed desktop
        /// route gives 0.
        /// </summary>
        private static int ManagedMouseContext(ulong id)
        {
            // The high bit 0x8000 of GetAsyncKeyState's result is set while the key is down.
            static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
            var session = Desktop(id);
            return session?.Controls.MouseContext(
                Down(0x12),
                Down(0x11),
                Down(0x10),
                Down(0x5b) || Down(0x5c)) ?? 0;
        }
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

        /// <summary>
        /// Prunes expired entries and appends the delegate with an expiry three minutes ahead, all
        /// under the lock; a null delegate, as held by managed handles, is ignored.
        /// </summary>
        private static void RetainCallback(SessionEventCallback callback)
        {
            if (callback is null) return;
            var now = DateTime.UtcNow;
            lock (RetainedCallbackSync)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (var index = RetainedCallbacks.Count - 1; index >= 0; index--)
                {
                    if (RetainedCallbacks[index].ExpiresUtc <= now)
                        RetainedCallbacks.RemoveAt(index);
                }
                RetainedCallbacks.Add(new RetainedCallback(callback, now.Add(RetainedCallbackLifetime)));
            }
        }

        /// <summary>
        /// Scans for the terminating NUL one byte at a time, then copies that many bytes and
        /// decodes them as UTF-8. Example: bytes 0x68 0x69 0x00 give length 2 and "hi". A null
        /// pointer or an immediate NUL gives an empty string.
        /// </summary>
        private static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return string.Empty;
            var length = 0;
            while (Marshal.ReadByte(ptr, length) != 0)
                length += 1;
            if (length == 0)
                return string.Empty;
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Takes ownership of the returned pointer: it is freed in the finally block even if
        /// decoding throws, and nothing is freed when the call returned null.
        /// </summary>
        private static string ReadNativeString(Func<IntPtr> nativeCall)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = nativeCall();
                return PtrToStringUtf8(ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    dalravio_wpf_free_string(ptr);
            }
        }

        /// <summary>
        /// Entry in RetainedCallbacks; holding Callback is what keeps the delegate reachable until
        /// ExpiresUtc passes and a later RetainCallback prunes it.
        /// </summary>
        private sealed class RetainedCallback
        {
            public RetainedCallback(SessionEventCallback callback, DateTime expiresUtc)
            {
                Callback = callback;
                ExpiresUtc = expiresUtc;
            }

            public SessionEventCallback Callback { get; }
            public DateTime ExpiresUtc { get; }
        }
    }
}
