/*
 * Holds the per-peer display, codec, clipboard and input settings for one remote desktop session,
 * and turns each user action into protocol messages sent through the session adapter. Settings
 * changes go through Persist: under the lock, it queues a store update and an optional wire
 * message together, and it changes local state only after the session accepts them. Input is sent
 * with a guard that rechecks the closed state, view-only and an input generation counter when the
 * message goes out. Disposing sets the closed state and bumps that counter, so later calls are
 * refused and queued guarded input fails its check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedDesktopControls : IDisposable
    {
        private readonly ManagedDesktopSessionAdapter session;
        private readonly ManagedDesktopMediaOwner media;
        private readonly Func<DalraVio.Settings.PeerDisplayUpdate, Task> save;
        private readonly Action<bool> fileClipboardEnabled;
        private readonly Dictionary<string, string> strings;
        private readonly Dictionary<string, string> options;
        private readonly Dictionary<string, bool> flags;
        private readonly SupportedDecoding decoding;
        private readonly string defaultCodecPreference;
        private string storedKeyboardMode;
        private PeerInfo peer;
        private int quality;
        private bool closed;
        /// <summary>
        /// Every read and write of the mutable fields below happens under this lock, including
        /// inside the guard lambdas that run later from the session's queue.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Captured by each guarded send and compared when the guard runs; toggling view_only or
        /// disposing bumps it, so input queued before that change fails its guard.
        /// </summary>
        private ulong inputGeneration = 1;

        internal ManagedDesktopControls(
            ManagedDesktopSessionAdapter session,
            ManagedDesktopMediaOwner media,
            DalraVio.Settings.EffectivePeerDisplay preferences,
            SupportedDecoding decoding,
            Func<DalraVio.Settings.PeerDisplayUpdate, Task> save,
            Action<bool> fileClipboardEnabled)
        {
            // Nulls are rejected up front so later calls never need to check these dependencies.
            this.session = session ?? throw new ArgumentNullException("session");
            this.media = media ?? throw new ArgumentNullException("media");
            this.save = save ?? throw new ArgumentNullException("save");
            this.fileClipboardEnabled = fileClipboardEnabled ?? throw new ArgumentNullException("fileClipboardEnabled");
            if (preferences == null || decoding == null) { throw new ArgumentNullException(); }
            // The clone lets SaveCodecPreference build a changed copy while this baseline keeps
            // its original Prefer value.
            this.decoding = decoding.Clone();
            strings = preferences.CopyStrings(); options = preferences.CopyOptions(); flags = preferences.CopyFlags();
            quality = preferences.CustomImageQuality;
            storedKeyboardMode = preferences.KeyboardMode;
            defaultCodecPreference = preferences.DefaultCodecPreference;
            // Dropping any stored codec preference makes CodecPreference return
            // defaultCodecPreference until SaveCodecPreference succeeds in this session.
            options.Remove("codec-preference");
            // Pushes the starting audio, clipboard and file-copy state to the media owner and
            // callback before any toggle happens.
            ApplyLocalPolicy();
        }

        internal void SetPeerInfo(PeerInfo value)
        {
            // Metadata larger than 1 MiB (1048576 bytes) is refused with an exception, not a false
            // return; after Dispose a valid value is silently ignored.
            if (value == null || value.CalculateSize() > 1048576) { throw new InvalidDataException("Invalid peer metadata."); }
            lock (gate) { if (!closed) { peer = value.Clone(); } }
        }

        /// <summary>
        /// A missing key reads as false, so an unknown flag acts as off.
        /// </summary>
        private bool Flag(string name) { bool value; return flags.TryGetValue(name, out value) && value; }

        internal string ViewStyle { get { lock (gate) { string value; return strings.TryGetValue("view_style", out value) ? value : "shrink"; } } }

        internal string ImageQuality { get { lock (gate) { string value; return strings.TryGetValue("image_quality", out value) ? value : "balanced"; } } }

        internal int CustomImageQuality { get { lock (gate) { return quality; } } }

        /// <summary>
        /// An empty stored value also falls back to the default, the same as a missing one.
        /// </summary>
        internal string CodecPreference { get { lock (gate) { string value; return options.TryGetValue("codec-preference", out value) && value.Length != 0 ? value : defaultCodecPreference; } } }

        internal string KeyboardMode
        {
            get
            {
                lock (gate)
                {
                    // A stored mode the peer cannot take is reported as legacy. With nothing
                    // stored, map is chosen when supported.
                    if (storedKeyboardMode.Length != 0) { return SupportsKeyboardMode(storedKeyboardMode) ? storedKeyboardMode : "legacy"; }
                    return SupportsKeyboardMode("map") ? "map" : "legacy";
                }
            }
        }

        internal bool SupportsKeyboardMode(string value)
        {
            lock (gate)
            {
                // Legacy needs no peer metadata, so it is allowed even before SetPeerInfo.
                if (value == "legacy") { return true; }
                Version version;
                // Only map and translate are checked further. The version is read from the part
                // before the first '-', so "1.2.3-beta" parses as 1.2.3 and passes, while "1.1.9"
                // or an unparsable string fails.
                if ((value != "map" && value != "translate")
                    || peer == null
                    || !Version.TryParse(peer.Version.Split('-')[0], out version)
                    || version < new Version(1, 2, 0)) { return false; }
                // Translate works on any platform at 1.2.0 or later; map is refused when the peer
                // reports Android, compared case-insensitively.
                return value != "map" || !string.Equals(peer.Platform, "Android", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Maps the hyphenated toggle names to the keys used in the flags dictionary. Four names
        /// are stored under their own spelling, and unknown names give null, which callers treat as
        /// not toggleable.
        /// </summary>
        private static string Field(string name)
        {
            switch (name)
            {
                case "show-remote-cursor": return "show_remote_cursor";
                case "follow-remote-cursor": return "follow_remote_cursor";
                case "follow-remote-window": return "follow_remote_window";
                case "disable-audio": return "disable_audio";
                case "disable-clipboard": return "disable_clipboard";
                case "lock-after-session-end": return "lock_after_session_end";
                case "show-quality-monitor": return "show_quality_monitor";
                case "view-only": return "view_only";
                case "show-my-cursor": return "show_my_cursor";
                case "privacy-mode": return "privacy_mode";
                case "enable-file-copy-paste": case "allow_swap_key": case "terminal-persistent": case "sync-init-clipboard": return name;
                default: return null;
            }
        }
        internal bool ToggleValue(string name) { lock (gate) { string field = Field(name); return field != null && Flag(field); } }

        private static OptionMessage.Types.BoolOption Bool(bool value) { return value ? OptionMessage.Types.BoolOption.Yes : OptionMessage.Types.BoolOption.No; }

        /// <summary>
        /// Builds the first option message from stored preferences. View-only overrides several
        /// fields: it forces keyboard off, remote cursor shown and clipboard disabled, turns file
        /// transfer and lock-after-end off, and is the only case where show_my_cursor can be on.
        /// </summary>
        internal static OptionMessage InitialOptions(DalraVio.Settings.EffectivePeerDisplay preferences, SupportedDecoding capability, bool removeWallpaper)
        {
            var flags = preferences.CopyFlags();
            Func<string, bool> value = name => { bool found; return flags.TryGetValue(name, out found) && found; };
            var strings = preferences.CopyStrings();
            preferences.CopyOptions();
            bool view = value("view_only");
            var result = new OptionMessage
            {
                SupportedDecoding = capability.Clone(),
                DisableKeyboard = Bool(view),
                ShowRemoteCursor = Bool(view || value("show_remote_cursor")),
                ShowMyCursor = Bool(view && value("show_my_cursor")),
                FollowRemoteCursor = Bool(value("follow_remote_cursor")),
                FollowRemoteWindow = Bool(value("follow_remote_window")),
                LockAfterSessionEnd = Bool(!view && value("lock_after_session_end")),
                DisableAudio = Bool(value("disable_audio")),
                EnableFileTransfer = Bool(!view && value("enable-file-copy-paste")),
                DisableClipboard = Bool(view || value("disable_clipboard")),
                RemoveWallpaper = Bool(removeWallpaper)
            };
            // The indexer throws if image_quality is absent from the preference strings. Any value
            // other than best, low or custom is sent as Balanced.
            string quality = strings["image_quality"];
            result.ImageQuality = quality == "best" ? Hbb.ImageQuality.Best : quality == "low" ? Hbb.ImageQuality.Low : quality == "custom" ? Hbb.ImageQuality.NotSet : Hbb.ImageQuality.Balanced;
            if (quality == "custom")
            {
                // The percentage is shifted left 8 bits on the wire, so 50 becomes 12800.
                // SaveCustomImageQuality uses the same encoding.
                result.CustomImageQuality = preferences.CustomImageQuality << 8;
            }
            result.SupportedDecoding.Prefer = Prefer(preferences.DefaultCodecPreference);
            return result;
        }

        /// <summary>
        /// Any name it does not recognise, including auto or empty, maps to H265, matching
        /// SaveCodecPreference's fallback.
        /// </summary>
        private static SupportedDecoding.Types.PreferCodec Prefer(string codec) { return codec == "vp8" ? SupportedDecoding.Types.PreferCodec.Vp8 : codec == "vp9" ? SupportedDecoding.Types.PreferCodec.Vp9 : codec == "av1" ? SupportedDecoding.Types.PreferCodec.Av1 : codec == "h264" ? SupportedDecoding.Types.PreferCodec.H264 : SupportedDecoding.Types.PreferCodec.H265; }

        /// <summary>
        /// Returns a JSON object of booleans: enc_* is what the peer says it can encode, dec_* is
        /// local decoder ability above zero, and the plain name is true only when both hold. With
        /// no peer info every enc_* and plain value is false. VP9 is read from the peer's I444
        /// encoding field.
        /// </summary>
        internal string AlternativeCodecs()
        {
            lock (gate)
            {
                SupportedEncoding encoding = peer?.Encoding;
                bool vp8 = encoding?.Vp8 == true, vp9 = encoding?.I444?.Vp9 == true, av1 = encoding?.Av1 == true, h264 = encoding?.H264 == true, h265 = encoding?.H265 == true;
                return new JavaScriptSerializer().Serialize(new
                {
                    vp8 = vp8 && decoding.AbilityVp8 > 0,
                    vp9 = vp9 && decoding.AbilityVp9 > 0,
                    av1 = av1 && decoding.AbilityAv1 > 0,
                    h264 = h264 && decoding.AbilityH264 > 0,
                    h265 = h265 && decoding.AbilityH265 > 0,
                    dec_vp8 = decoding.AbilityVp8 > 0,
                    dec_vp9 = decoding.AbilityVp9 > 0,
                    dec_av1 = decoding.AbilityAv1 > 0,
                    dec_h264 = decoding.AbilityH264 > 0,
                    dec_h265 = decoding.AbilityH265 > 0,
                    enc_vp8 = vp8,
                    enc_vp9 = vp9,
                    enc_av1 = av1,
                    enc_h264 = h264,
                    enc_h265 = h265
                });
            }
        }

        /// <summary>
        /// View-only also blocks the local clipboard and file copy-paste, whatever the separate
        /// flags say.
        /// </summary>
        private void ApplyLocalPolicy() { media.SetAudioDisabled(Flag("disable_audio")); media.SetClipboardDisabled(Flag("disable_clipboard") || Flag("view_only")); fileClipboardEnabled(Flag("enable-file-copy-paste") && !Flag("view_only")); }

        /// <summary>
        /// Runs only under the lock: the store update and wire message are queued against the
        /// current input epoch, and commit changes local state only if the session accepts them. A
        /// rejected enqueue leaves local state as it was and returns false.
        /// </summary>
        private bool Persist(DalraVio.Settings.PeerDisplayUpdate update, OptionMessage wire, Action commit)
        {
            lock (gate)
            {
                if (closed) { return false; }
                var epoch = session.InputEpoch;
                if (!session.EnqueuePreference(epoch, () => save(update), wire)) { return false; }
                commit();
                return true;
            }
        }

        /// <summary>
        /// Only shrink and stretch are accepted. The style is local, so no wire message is queued.
        /// </summary>
        internal bool SaveViewStyle(string value) { return value != "shrink" && value != "stretch" ? false : Persist(new DalraVio.Settings.PeerDisplayUpdate { ViewStyle = value }, null, () => strings["view_style"] = value); }

        internal bool SaveImageQuality(string value)
        {
            ImageQuality quality;
            // Custom is not accepted here; it goes through SaveCustomImageQuality, which also
            // carries the percentage.
            switch (value) { case "best": quality = Hbb.ImageQuality.Best; break; case "balanced": quality = Hbb.ImageQuality.Balanced; break; case "low": quality = Hbb.ImageQuality.Low; break; default: return false; }
            return Persist(new DalraVio.Settings.PeerDisplayUpdate { ImageQuality = value }, new OptionMessage { ImageQuality = quality }, () => strings["image_quality"] = value);
        }

        internal bool SaveCustomImageQuality(int value) {
            // Values from 10 to 2000 are accepted. The commit sets both the number and the custom
            // mode, so ImageQuality then reports custom.
            if (value < 10 || value > 2000) { return false; }
            return Persist(new DalraVio.Settings.PeerDisplayUpdate { ImageQuality = "custom", CustomImageQuality = value }, new OptionMessage { CustomImageQuality = value << 8 }, () => { quality = value; strings["image_quality"] = "custom"; });
        }

        internal bool SetFramesPerSecond(int value, bool remember)
        {
            if (value < 5 || value > 120) { return false; }
            // A non-remembered rate is sent directly and is neither stored nor recorded in
            // options.
            if (!remember) { return Send(new Misc { Option = new OptionMessage { CustomFps = value } }); }
            return Persist(new DalraVio.Settings.PeerDisplayUpdate { FramesPerSecond = value }, new OptionMessage { CustomFps = value }, () => options["custom-fps"] = value.ToString(CultureInfo.InvariantCulture));
        }

        internal bool SaveKeyboardMode(string value)
        {
            // Refuses modes the peer cannot take, using the same rules as SupportsKeyboardMode.
            // The mode is local, so no wire message is queued.
            return !SupportsKeyboardMode(value) ? false : Persist(new DalraVio.Settings.PeerDisplayUpdate { KeyboardMode = value }, null, () => storedKeyboardMode = value);
        }
        internal bool SaveCodecPreference(string value)
        {
            // Auto or empty is treated as h265. Each case refuses a codec the local decoder
            // reports zero ability for.
            if (value == "auto" || string.IsNullOrEmpty(value)) { value = "h265"; }
            var next = decoding.Clone();
            switch (value) {
                case "vp8": if (next.AbilityVp8 == 0) { return false; } next.Prefer = SupportedDecoding.Types.PreferCodec.Vp8; break;
                case "vp9": if (next.AbilityVp9 == 0) { return false; } next.Prefer = SupportedDecoding.Types.PreferCodec.Vp9; break;
                case "av1": if (next.AbilityAv1 == 0) { return false; } next.Prefer = SupportedDecoding.Types.PreferCodec.Av1; break;
                case "h264": if (next.AbilityH264 == 0) { return false; } next.Prefer = SupportedDecoding.Types.PreferCodec.H264; break;
                case "h265": if (next.AbilityH265 == 0) { return false; } next.Prefer = SupportedDecoding.Types.PreferCodec.H265; break;
                default: return false;
            }
            // Unlike the other preferences, this is sent directly and not written to the store.
            // Only the in-memory option changes, and only after the send is accepted.
            lock (gate) { if (!Send(new Misc { Option = new OptionMessage { SupportedDecoding = next } })) { return false; } options["codec-preference"] = value; return true; }
        }
        internal bool Toggle(string name)
        {
            lock (gate)
            {
                if (closed) { return false; }
                // Blocking input is a one-shot command: it is sent at once and not stored as a
                // flag.
                if (name == "block-input" || name == "unblock-input")
                {
                    return Send(new Misc { Option = new OptionMessage { BlockInput = Bool(name == "block-input") } });
                }
                string field = Field(name);
                // Privacy mode can be read through ToggleValue but not toggled here.
                if (field == null || field == "privacy_mode") { return false; }
                // The wire message repeats InitialOptions' view-only rules for the field being
                // flipped, so the peer sees the same combined value it would get at connect time.
                bool next = !Flag(field);
                var changed = new Dictionary<string, bool> { [field] = next };
                var message = new OptionMessage();
                switch (field)
                {
                    case "show_remote_cursor": message.ShowRemoteCursor = Bool(next || Flag("view_only")); break;
                    case "follow_remote_cursor": message.FollowRemoteCursor = Bool(next); break;
                    case "follow_remote_window": message.FollowRemoteWindow = Bool(next); break;
                    case "disable_audio": message.DisableAudio = Bool(next); break;
                    case "disable_clipboard": message.DisableClipboard = Bool(next || Flag("view_only")); break;
                    case "lock_after_session_end": message.LockAfterSessionEnd = Bool(next && !Flag("view_only")); break;
                    case "terminal-persistent": message.TerminalPersistent = Bool(next); break;
                    case "enable-file-copy-paste": message.EnableFileTransfer = Bool(next && !Flag("view_only")); break;
                    case "show_my_cursor": message.ShowMyCursor = Bool(next); break;
                    case "view_only":
                        // Turning view-only on or off resends every field it overrides, taking the
                        // other values from the current flags.
                        message.DisableKeyboard = Bool(next); message.DisableClipboard = Bool(next || Flag("disable_clipboard"));
                        message.ShowRemoteCursor = Bool(next || Flag("show_remote_cursor")); message.EnableFileTransfer = Bool(!next && Flag("enable-file-copy-paste")); message.LockAfterSessionEnd = Bool(!next && Flag("lock_after_session_end"));
                        // Leaving view-only also clears show_my_cursor in both the store update
                        // and the wire message, since that cursor is only meaningful while
                        // viewing.
                        if (!next && Flag("show_my_cursor")) { changed["show_my_cursor"] = false; message.ShowMyCursor = Bool(false); }
                        break;
                }
                // Toggles with no matching wire field (allow_swap_key, sync-init-clipboard) build
                // an empty message, which is passed as null so that only the store update is
                // queued.
                return Persist(new DalraVio.Settings.PeerDisplayUpdate { Flags = changed }, message.CalculateSize() == 0 ? null : message, () => {
                    foreach (var item in changed) { flags[item.Key] = item.Value; }
                    // Bumping the generation here makes already-queued guarded input fail its
                    // guard after view-only changes in either direction.
                    if (field == "view_only") { inputGeneration++; }
                    ApplyLocalPolicy();
                });
            }
        }

        internal bool SendClipboard(MultiClipboards packet)
        {
            if (packet == null || packet.Clipboards.Count == 0) { return false; }
            // Empty packets, a closed session, a disabled clipboard or view-only all return false
            // before anything is queued.
            lock (gate) { return !closed && !Flag("disable_clipboard") && !Flag("view_only") && session.Send(new Message { MultiClipboards = packet }, session.InputEpoch); }
        }

        internal bool SendCliprdr(Cliprdr packet)
        {
            if (packet == null) { return false; }
            lock (gate)
            {
                if (closed) { WpfClientLog.Info("WPF Cliprdr send refused: session closed."); return false; }
                if (Flag("disable_clipboard") || Flag("view_only")) { WpfClientLog.Info("WPF Cliprdr send refused: clipboard disabled or view-only."); return false; }
                var message = new Message { Cliprdr = packet };
                int length = message.CalculateSize();
                // The whole Message size is checked against this fixed cap. Larger payloads are
                // logged and refused instead of being queued.
                int maximum = 33554416;
                if (length > maximum)
                {
                    WpfClientLog.Info("WPF Cliprdr send refused: payload " + length + " exceeds frame " + maximum + " bytes.");
                    return false;
                }
                bool result = session.Send(message, session.InputEpoch);
                if (!result) { WpfClientLog.Info("WPF Cliprdr send refused: session queue or epoch rejected " + length + " bytes."); }
                return result;
            }
        }
        /// <summary>
        /// Refused after close or for a null value; otherwise sent against the current input epoch.
        /// </summary>
        internal bool Send(Misc value) { lock (gate) { return !closed && value != null && session.Send(new Message { Misc = value }, session.InputEpoch); } }

        /// <summary>
        /// Peers at 1.2.4 or later get per-display refresh and resolution messages. Older or
        /// unknown peers get the whole-screen form, and the display index is dropped.
        /// </summary>
        private bool MultiDisplay() { lock (gate) { Version version; return peer != null && Version.TryParse(peer.Version.Split('-')[0], out version) && version >= new Version(1, 2, 4); } }
        internal bool RefreshVideo(int display) { return display < 0 || display > 255 ? false : Send(MultiDisplay() ? new Misc { RefreshVideoDisplay = display } : new Misc { RefreshVideo = true }); }
        internal bool ChangeResolution(int display, int width, int height)
        {
            // Each side must be 1 to 16384 and the area at most 64×1024×1024 pixels: 8192×8192 =
            // 67108864 passes, while 16384×8192 fails. The product is taken in long.
            if (display < 0 || display > 255 || width < 1 || height < 1 || width > 16384 || height > 16384 || (long)width * height > 64L * 1024 * 1024) { return false; }
            var resolution = new Resolution { Width = width, Height = height };
            return Send(MultiDisplay() ? new Misc { ChangeDisplayResolution = new DisplayResolution { Display = display, Resolution = resolution } } : new Misc { ChangeResolution = resolution });
        }
        internal bool SwitchDisplay(int display, int customWidth = 0, int customHeight = 0)
        {
            // Custom width and height must both be zero (no custom size) or both be set; 1920×0 is
            // refused.
            if (display < 0 || display > 255 || customWidth < 0 || customHeight < 0 || customWidth == 0 != (customHeight == 0)
                || customWidth > 16384 || customHeight > 16384 || (long)customWidth * customHeight > 64L * 1024 * 1024) { return false; }
            lock (gate)
            {
                if (closed) { return false; }
                var sequence = new CaptureDisplays();
                sequence.Set.Add(display);
                // The switch and the capture-set change go as one sequence against one epoch, so
                // the capture set follows the switch.
                return session.SendSequence(new[] {
                    Tuple.Create(new Message { Misc = new Misc { SwitchDisplay = new SwitchDisplay { Display = display, Width = customWidth, Height = customHeight } } }, 0),
                    Tuple.Create(new Message { Misc = new Misc { CaptureDisplays = sequence } }, 0)
                }, session.InputEpoch);
            }
        }

        internal bool InputOsPassword(string password, bool activate)
        {
            // The password must be non-null, at most 1024 characters and free of NUL. An empty
            // password is allowed only together with activate, which then sends only the mouse
            // steps.
            if (password == null || password.Length > 1024 || password.IndexOf('\0') >= 0 || (!activate && password.Length == 0)) { return false; }
            lock (gate)
            {
                if (closed || Flag("view_only")) { return false; }
                var messages = new List<Tuple<Message, int>>();
                if (activate)
                {
                    // Activation is a fixed series of mouse events, each paired with the integer
                    // SendSequence takes (50, 0 or 1200 here). Which button value is used depends
                    // on whether a password follows.
                    messages.Add(Tuple.Create(new Message { MouseEvent = new MouseEvent { Mask = 10 } }, 50));
                    messages.Add(Tuple.Create(new Message { MouseEvent = new MouseEvent() }, 50));
                    messages.Add(Tuple.Create(new Message { MouseEvent = new MouseEvent { X = 3, Y = 3 } }, 50));
                    int button = password.Length == 0 ? 16 : 8;
                    messages.Add(Tuple.Create(new Message { MouseEvent = new MouseEvent { Mask = button | 1 } }, 0));
                    messages.Add(Tuple.Create(new Message { MouseEvent = new MouseEvent { Mask = button | 2 } }, 1200));
                }
                if (password.Length != 0)
                {
                    // The password goes as one legacy-mode key sequence followed by Return,
                    // whatever keyboard mode the session uses.
                    messages.Add(Tuple.Create(new Message { KeyEvent = new KeyEvent { Seq = password, Press = true, Mode = Hbb.KeyboardMode.Legacy } }, 0));
                    messages.Add(Tuple.Create(new Message { KeyEvent = new KeyEvent { ControlKey = ControlKey.Return, Press = true, Mode = Hbb.KeyboardMode.Legacy } }, 0));
                }
                ulong generation = inputGeneration;
                // Uses the same guard as SendInput, so the sequence fails its check if view-only
                // turns on, view-only is toggled or the object is disposed before it goes out.
                return session.SendSequence(messages.ToArray(), session.InputEpoch, () => { lock (gate) { return !closed && !Flag("view_only") && generation == inputGeneration; } });
            }
        }

        internal bool RestartRemoteDevice()
        {
            return Send(new Misc { RestartRemoteDevice = true });
        }

        internal bool Elevate(string username = null, string password = null)
        {
            // With no arguments, a direct elevation is requested. If only one argument is null,
            // the request is rejected by the check below.
            if (username == null && password == null)
            {
                return Send(new Misc { ElevationRequest = new ElevationRequest { Direct = true } });
            }
            // A whitespace-only username, an empty password or values over the length limits are
            // refused. Only the username is trimmed.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)
                || username.Length > 4096 || password.Length > 1024)
            {
                return false;
            }
            return Send(new Misc
            {
                ElevationRequest = new ElevationRequest
                {
                    Logon = new ElevationRequestWithLogon
                    {
                        Username = username.Trim(),
                        Password = password
                    }
                }
            });
        }

        internal bool SendInput(Message value, ulong epoch) {
            lock (gate) {
                // Only key, mouse and aero keyboard events pass; anything else, view-only or a
                // closed session returns false.
                if (closed || Flag("view_only") || value == null || (value.KeyEvent == null && value.MouseEvent == null && value.AeroKeyboardEvent == null)) { return false; }
                ulong generation = inputGeneration;
                return session.SendGuarded(value, epoch, () => { lock (gate) { return !closed && !Flag("view_only") && generation == inputGeneration; } });
            }
        }

        /// <summary>
        /// Returns a bit set: 1 is always set while open, 2 reverse wheel, 4 swapped buttons, 8 key
        /// swap, then 16, 32, 64 and 128 for alt, control, shift and meta. Alt and shift with
        /// reverse wheel give 1|2|16|64 = 83; a closed session gives 0.
        /// </summary>
        internal int MouseContext(bool alt, bool control, bool shift, bool meta)
        {
            lock (gate)
            {
                if (closed) { return 0; }
                int result = 1;
                string wheel;
                // The reverse-wheel setting is on only when its value is exactly "Y"; the swap
                // option is on for any non-empty value.
                if (strings.TryGetValue("reverse_mouse_wheel", out wheel) && wheel == "Y") { result |= 2; }
                string swap;
                if (options.TryGetValue("swap-left-right-mouse", out swap) && swap.Length != 0) { result |= 4; }
                if (Flag("allow_swap_key")) { result |= 8; }
                if (alt) { result |= 16; }
                if (control) { result |= 32; }
                if (shift) { result |= 64; }
                if (meta) { result |= 128; }
                return result;
            }
        }

        internal bool SendKey(string encoded, ulong epoch) {
            var value = ManagedViewerPackets.Key(encoded);
            if (value == null) { return false; }
            lock (gate) {
                // Key swapping applies to control keys, modifiers and character codes, but never
                // to text sequences.
                if (Flag("allow_swap_key") && value.UnionCase != KeyEvent.UnionOneofCase.Seq) {
                    if (value.UnionCase == KeyEvent.UnionOneofCase.ControlKey) { value.ControlKey = Swap(value.ControlKey); }
                    for (int i = 0; i < value.Modifiers.Count; i++) { value.Modifiers[i] = Swap(value.Modifiers[i]); }
                    if (value.UnionCase == KeyEvent.UnionOneofCase.Chr && value.Chr != 0) {
                        // With no peer info the Windows table is used. Each platform's table swaps
                        // a fixed pair of code groups in both directions and leaves other codes as
                        // they are; a zero code is skipped.
                        string platform = (peer?.Platform ?? "Windows").ToLowerInvariant();
                        value.Chr = platform == "windows" ? value.Chr == 0x1D || value.Chr == 0xDF9D ? 0xE05B : value.Chr == 0xE05B || value.Chr == 0xE05C ? 0x1D : value.Chr
                            : platform == "macos" ? value.Chr == 0x3B || value.Chr == 0x3E ? 0x37 : value.Chr == 0x37 || value.Chr == 0x36 ? 0x3B : value.Chr
                            : value.Chr == 0x25 || value.Chr == 0x69 ? 0x85 : value.Chr == 0x85 || value.Chr == 0x86 ? 0x25 : value.Chr;
                    }
                }
                // SendInput takes the same lock again, which is allowed because the lock is
                // re-entrant, and applies the view-only and generation guard.
                return SendInput(new Message { KeyEvent = value }, epoch);
            }
        }
        /// <summary>
        /// Both control keys map to Meta, and Meta and Rwin map to Control, so right-hand keys
        /// collapse onto one value; every other key is unchanged.
        /// </summary>
        private static ControlKey Swap(ControlKey value) { switch (value) { case ControlKey.Control: case ControlKey.Rcontrol: return ControlKey.Meta; } switch (value) { case ControlKey.Meta: case ControlKey.Rwin: return ControlKey.Control; } return value; }
        internal bool SendMouse(string encoded, ulong epoch) { var value = ManagedViewerPackets.Mouse(encoded); return value != null && SendInput(new Message { MouseEvent = value }, epoch); }

        /// <summary>
        /// Calling this more than once is harmless. Bumping the generation makes every pending
        /// guarded input fail its check.
        /// </summary>
        public void Dispose() { lock (gate) { closed = true; inputGeneration++; } }
    }
}
