/*
 * Turns incoming peer messages about audio, clipboard, voice calls, screenshots, terminals,
 * message boxes and misc notices into named events passed to the emit callback, and sends voice
 * and clipboard traffic back through the session. Receive tests a message's parts in a fixed order
 * and returns true once a branch takes it, or false when none matches. The gate lock guards the
 * flags, rounds, voice token and timestamps. The voiceEvents lock serializes whole voice
 * transitions and is never taken while gate is held. Round numbers prefix audio and clipboard
 * payloads so stale data can be recognised, and most entry points do nothing once Dispose has set
 * closed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedDesktopMediaOwner : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so rounds handed out by NewRound are distinct across all
        /// owners in the process.
        /// </summary>
        private static long nextRound;
        private readonly ManagedDesktopSessionAdapter session;
        private readonly Action<string, string> emit;
        /// <summary>
        /// Fixed for the owner's lifetime and prefixed to every audio-format, audio-packet and
        /// voice-capture-start payload.
        /// </summary>
        private readonly uint audioRound;
        private readonly object gate = new object();
        private readonly object voiceEvents = new object();
        private readonly ManagedVoiceGate voice = new ManagedVoiceGate();
        /// <summary>
        /// Replaced when the clipboard switch flips or any permission message arrives, and zeroed
        /// by Dispose; ApplyClipboard refuses writes whose expected round no longer matches.
        /// </summary>
        private uint clipboardRound;
        /// <summary>
        /// Stays zero until the first RequestVoice; later it holds the latest token issued by the
        /// voice gate.
        /// </summary>
        private ulong voiceToken;
        /// <summary>
        /// Timestamp of the request still awaiting a VoiceCallResponse, where zero means none is
        /// pending; lastTimestamp keeps issued timestamps strictly increasing.
        /// </summary>
        private long requestTimestamp;
        private long lastTimestamp;
        private bool closed;
        private bool audioDisabled;
        private bool clipboardDisabled;
        /// <summary>
        /// Raised after a local clipboard write reports success, either from ApplyClipboard or from
        /// the actions Receive runs on the UI dispatcher.
        /// </summary>
        internal Action ClipboardWritten;

        internal ManagedDesktopMediaOwner(ManagedDesktopSessionAdapter session, Action<string, string> emit)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.emit = emit ?? throw new ArgumentNullException(nameof(emit));
            this.audioRound = NewRound();
            this.clipboardRound = NewRound();
            // The voice gate is reset to this owner's audio round, and the round is announced
            // before any audio-format or audio-packet event can carry it.
            this.voice.Reset(this.audioRound);
            emit("audio-reset", this.audioRound.ToString(CultureInfo.InvariantCulture));
        }

        private static uint NewRound()
        {
            // Interlocked gives concurrent callers distinct values; counting starts at 1, so a
            // round is never 0.
            long next = Interlocked.Increment(ref ManagedDesktopMediaOwner.nextRound);
            // The counter throws instead of wrapping, so a round never repeats: once 4294967295
            // has been issued, the next call fails.
            if (next <= 0 || next > uint.MaxValue)
                throw new InvalidOperationException("Media rounds exhausted.");
            return (uint)next;
        }

        private void Json(string name, object value)
        {
            // A new serializer is built on each call; a 64 MiB screenshot, the largest accepted,
            // becomes about 85.3 MiB of Base64, which fits under this limit.
            emit(name, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 100663296 }.Serialize(value));
        }

        internal void SetAudioDisabled(bool value)
        {
            lock (this.gate)
            {
                if (this.closed)
                    return;
                this.audioDisabled = value;
            }
            // The event is sent outside the lock and reads "1" only when the switch is off and the
            // session grants audio.
            this.emit("audio-permission", !value && this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Audio) ? "1" : "0");
        }

        internal void SetClipboardDisabled(bool value)
        {
            lock (this.gate)
            {
                if (this.closed)
                    return;
                // A new round is taken only on a real change, so repeating the current value
                // leaves pending clipboard writes valid.
                if (this.clipboardDisabled != value)
                    this.clipboardRound = NewRound();
                this.clipboardDisabled = value;
            }
        }

        private bool AudioAllowed()
        {
            lock (this.gate)
            {
                // The local switch is read under the lock; the session permission is checked after
                // the lock is released.
                if (this.closed || this.audioDisabled)
                    return false;
            }
            return this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Audio);
        }

        internal bool Receive(Message message)
        {
            if (message is null)
                throw new ArgumentNullException(nameof(message));
            lock (this.gate)
            {
                // After disposal, every message is reported as handled, so the caller does not
                // pass it on elsewhere.
                if (this.closed)
                    return true;
            }
            if (message.LoginResponse?.PeerInfo != null)
            {
                this.emit("audio-permission", this.AudioAllowed() ? "1" : "0");
                this.WindowsSessions(message.LoginResponse.PeerInfo.WindowsSessions);
                return true;
            }
            if (message.Misc?.PermissionInfo != null)
            {
                // Any permission notice, not only one for the clipboard, starts a new clipboard
                // round, so queued ApplyClipboard calls for the old round fail their check.
                lock (this.gate)
                    this.clipboardRound = NewRound();
                if (message.Misc.PermissionInfo.Permission == PermissionInfo.Types.Permission.Audio)
                {
                    this.emit("audio-permission", this.AudioAllowed() ? "1" : "0");
                    if (!message.Misc.PermissionInfo.Enabled)
                        this.CloseVoice("Audio permission revoked");
                }
                return true;
            }
            if (message.Misc?.AudioFormat != null)
            {
                AudioFormat format = message.Misc.AudioFormat;
                // Any other rate, for example 44100, throws to the caller rather than being
                // skipped; accepted formats are emitted as "round:rate:channels", such as
                // "7:48000:2".
                if (format.SampleRate != 8000 && format.SampleRate != 12000 && format.SampleRate != 16000 && format.SampleRate != 24000 && format.SampleRate != 48000)
                    throw new InvalidDataException("Unsupported remote audio rate.");
                this.emit(
                    "audio-format",
                    this.audioRound.ToString(CultureInfo.InvariantCulture) + ":" +
                    format.SampleRate.ToString(CultureInfo.InvariantCulture) + ":" +
                    format.Channels.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            if (message.AudioFrame != null)
            {
                // Empty frames and frames over 65536 bytes throw; valid frames are dropped without
                // error while audio is not allowed, but still count as handled.
                if (message.AudioFrame.Data.Length < 1 || message.AudioFrame.Data.Length > 65536)
                    throw new InvalidDataException("Invalid audio packet size.");
                if (this.AudioAllowed())
                    this.emit("audio-packet", this.audioRound.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(message.AudioFrame.Data.ToByteArray()));
                return true;
            }
            if (message.Clipboard != null || message.MultiClipboards != null)
            {
                // A single Clipboard is wrapped in a MultiClipboards, so both forms go through the
                // same limits and encoding.
                MultiClipboards clipboards = message.MultiClipboards;
                if (clipboards is null)
                {
                    clipboards = new MultiClipboards();
                    clipboards.Clipboards.Add(message.Clipboard);
                }
                // The limits are at most 32 entries and a serialized size of 67174400 bytes (64
                // MiB plus 64 KiB).
                if (clipboards.Clipboards.Count > 32 || clipboards.CalculateSize() > 64 * 1024 * 1024 + 64 * 1024)
                    throw new InvalidDataException("Clipboard packet exceeds its limit.");
                uint round;
                lock (this.gate)
                {
                    if (this.closed || this.clipboardDisabled)
                        return true;
                    // The round is captured under the lock, so the payload carries the round
                    // current at receipt, and ApplyClipboard can later reject it if the round has
                    // moved on.
                    round = this.clipboardRound;
                }
                if (this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Clipboard))
                    this.emit("clipboard-packet", round.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(clipboards.ToByteArray()));
                return true;
            }
            if (message.Cliprdr != null)
            {
                // Cliprdr traffic is swallowed and reported as handled unless the owner is open,
                // the switch is enabled and the session grants clipboard permission.
                lock (this.gate)
                {
                    if (this.closed || this.clipboardDisabled)
                        return true;
                }
                if (!this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Clipboard))
                    return true;
                // The clone gives the lambdas queued to the dispatcher their own copy of the data.
                Cliprdr cliprdr = message.Cliprdr.Clone();
                if (cliprdr.FileContentsRequest != null)
                {
                    // Requests for file contents are answered on the calling thread and sent back
                    // under the session's current input epoch.
                    Cliprdr response = ManagedFileClipboard.AnswerContents(cliprdr.FileContentsRequest);
                    this.session.Send(new Message { Cliprdr = response }, this.session.InputEpoch);
                    return true;
                }
                if (cliprdr.FileContentsResponse != null)
                {
                    ManagedShellFileClipboard.Complete(cliprdr.FileContentsResponse);
                    return true;
                }
                // With no WPF Application, there is no dispatcher and the clipboard actions run
                // inline.
                System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current != null
                    ? System.Windows.Application.Current.Dispatcher : null;
                if (cliprdr.Files != null && cliprdr.Files.Files.Count > 0)
                {
                    Action publish = () =>
                    {
                        // Publish gets a sender for any further Cliprdr requests; ClipboardWritten
                        // fires only when Publish returns true.
                        if (ManagedShellFileClipboard.Publish(cliprdr.Files,
                            request => this.session.Send(new Message { Cliprdr = request }, this.session.InputEpoch)) &&
                            this.ClipboardWritten != null)
                            this.ClipboardWritten();
                    };
                    // The action runs inline on the UI thread or without a dispatcher; otherwise
                    // it is queued, so Receive returns before the clipboard changes.
                    if (dispatcher is null || dispatcher.CheckAccess())
                        publish();
                    else
                        dispatcher.BeginInvoke(publish);
                    return true;
                }

                Action apply = () =>
                {
                    if (ManagedFileClipboard.Apply(cliprdr) && this.ClipboardWritten != null)
                        this.ClipboardWritten();
                };
                if (dispatcher is null || dispatcher.CheckAccess())
                    apply();
                else
                    dispatcher.BeginInvoke(apply);
                return true;
            }
            if (message.VoiceCallRequest != null)
            {
                // A hang-up from the peer closes the call locally without sending anything back; a
                // connect request from the peer is only acknowledged as handled.
                if (!message.VoiceCallRequest.IsConnect)
                    this.CloseVoice("Closed by the peer", false);
                return true;
            }
            if (message.VoiceCallResponse != null)
            {
                // Holding voiceEvents keeps this response from interleaving with RequestVoice or
                // CloseVoice.
                lock (this.voiceEvents)
                {
                    long requested;
                    ulong token;
                    lock (this.gate)
                    {
                        requested = this.requestTimestamp;
                        token = this.voiceToken;
                        // A response must match the pending request's timestamp; unsolicited or
                        // stale ones are dropped, and clearing the timestamp makes a duplicate
                        // response drop too.
                        if (this.closed || requested == 0 || message.VoiceCallResponse.ReqTimestamp != requested)
                            return true;
                        this.requestTimestamp = 0;
                    }
                    if (requested == 0)
                        return true;
                    if (message.VoiceCallResponse.ReqTimestamp != requested ||
                        !message.VoiceCallResponse.Accepted ||
                        !this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Audio) ||
                        !this.voice.Accept(this.audioRound, token))
                    {
                        // Closing is scoped to this token, so a rejection does not end a newer
                        // request; the peer is not notified.
                        this.CloseVoice("Voice request was not accepted", false, token);
                        return true;
                    }
                    // The payload is "round:token", for example "3:5", which tells the capture
                    // side which round and token its audio must use.
                    this.emit("voice-capture-start", this.audioRound.ToString(CultureInfo.InvariantCulture) + ":" + token.ToString(CultureInfo.InvariantCulture));
                    this.Json("voice-call-started", new { });
                    return true;
                }
            }
            if (message.ScreenshotResponse != null)
            {
                ScreenshotResponse response = message.ScreenshotResponse;
                // The sid must be exactly 32 lowercase hex characters; anything else, including
                // uppercase hex, is dropped silently.
                if (response.Sid.Length != 32 || response.Sid.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
                    return true;
                // An oversized reply still produces an event, but with the limit message and empty
                // data; data is sent only when the reply is valid and carries no message.
                bool valid = response.Data.Length <= 64 * 1024 * 1024 && response.Msg.Length <= 4096;
                this.Json("screenshot-packet", new
                {
                    sid = response.Sid,
                    message = valid ? response.Msg : "Screenshot response exceeds its limit.",
                    data = valid && response.Msg.Length == 0 ? Convert.ToBase64String(response.Data.ToByteArray()) : ""
                });
                return true;
            }
            if (message.TerminalResponse != null)
            {
                this.Terminal(message.TerminalResponse);
                return true;
            }
            if (message.MessageBox != null)
            {
                MessageBox box = message.MessageBox;
                this.Json("msgbox", new
                {
                    type = box.Msgtype,
                    title = box.Title,
                    text = box.Text,
                    link = "",
                    hasRetry = false
                });
                return true;
            }
            if (message.Misc != null)
            {
                Misc misc = message.Misc;
                // Misc cases not listed here fall out of the switch and return false.
                switch (misc.UnionCase)
                {
                case Misc.UnionOneofCase.SwitchDisplay:
                    return true;
                case Misc.UnionOneofCase.CloseReason:
                    // The voice call ends without notifying the peer, and the close reason is
                    // shown in an error box.
                    this.CloseVoice("Session closed", false);
                    this.Json("msgbox", new
                    {
                        type = "error",
                        title = "Соединение закрыто",
                        text = misc.CloseReason,
                        hasRetry = false
                    });
                    return true;
                case Misc.UnionOneofCase.PortableServiceRunning:
                    this.Json("portable-service-running", new
                    {
                        running = misc.PortableServiceRunning
                    });
                    return true;
                case Misc.UnionOneofCase.ElevationResponse:
                    // An empty response means the box waits for UAC; a non-empty one first cancels
                    // that wait box and then shows the text as an elevation error.
                    if (misc.ElevationResponse.Length != 0)
                        this.Json("cancel-msgbox", new { tag = "wait-uac" });
                    this.Json("msgbox", new
                    {
                        type = misc.ElevationResponse.Length == 0 ? "wait-uac" : "elevation-error",
                        title = misc.ElevationResponse.Length == 0 ? "" : "Elevation Error",
                        text = misc.ElevationResponse,
                        hasRetry = false
                    });
                    return true;
                case Misc.UnionOneofCase.BackNotification:
                    BackNotification back = misc.BackNotification;
                    // Other kinds of back notification return false as unhandled.
                    if (back.UnionCase == BackNotification.UnionOneofCase.BlockInputState)
                    {
                        if (back.BlockInputState == BackNotification.Types.BlockInputState.BlkOnSucceeded)
                            this.Json("block-input", new { on = true });
                        else if (back.BlockInputState == BackNotification.Types.BlockInputState.BlkOffSucceeded)
                            this.Json("block-input", new { on = false });
                        else if (back.BlockInputState == BackNotification.Types.BlockInputState.BlkOnFailed ||
                                 back.BlockInputState == BackNotification.Types.BlockInputState.BlkOffFailed)
                        {
                            // A failed block also emits on = false so the shown state returns to
                            // unblocked; a failed unblock only shows the error.
                            bool enable = back.BlockInputState == BackNotification.Types.BlockInputState.BlkOnFailed;
                            this.Json("msgbox", new
                            {
                                type = "custom-error",
                                title = enable ? "Block user input" : "Unblock user input",
                                text = back.Details.Length == 0 ? "Failed" : back.Details,
                                hasRetry = false
                            });
                            if (enable)
                                this.Json("block-input", new { on = false });
                        }
                    }
                    else
                        return false;
                    return true;
                }
            }
            return false;
        }

        private void WindowsSessions(WindowsSessions sessions)
        {
            if (sessions is null)
                return;
            // More than 256 sessions throws; a null list emits nothing.
            if (sessions.Sessions.Count > 256)
                throw new InvalidDataException("Too many Windows sessions.");
            this.Json("windows-sessions", new
            {
                count = sessions.Sessions.Count,
                windows = sessions.Sessions.Select(s => new { sid = s.Sid, name = s.Name }).ToArray(),
                current_sid = sessions.CurrentSid
            });
        }

        private void Terminal(TerminalResponse response)
        {
            // The parts are checked in the order Opened, Data, Closed, Error, and the first
            // non-null part wins; if none is set, nothing is emitted.
            if (response.Opened != null)
            {
                TerminalOpened opened = response.Opened;
                if (opened.PersistentSessions.Count > 4096 || opened.Message.Length > 65536 || opened.ServiceId.Length > 4096)
                    throw new InvalidDataException("Terminal metadata exceeds its limit.");
                this.Json("terminal-response", new
                {
                    type = "opened",
                    terminal_id = opened.TerminalId,
                    success = opened.Success,
                    message = opened.Message,
                    pid = opened.Pid,
                    service_id = opened.ServiceId,
                    persistent_sessions = opened.PersistentSessions.ToArray()
                });
            }
            else if (response.Data != null)
            {
                TerminalData data = response.Data;
                // Output over 4325376 bytes (4 MiB plus 128 KiB) becomes an error event instead of
                // throwing, unlike the Opened limits above.
                if (data.Data.Length > 4325376)
                    this.Json("terminal-response", new { type = "error", terminal_id = data.TerminalId, message = "Terminal output packet is too large.", truncated = true });
                else
                    this.Json("terminal-response", new
                    {
                        type = "data",
                        terminal_id = data.TerminalId,
                        data = Convert.ToBase64String(data.Data.ToByteArray()),
                        compressed = data.Compressed
                    });
            }
            else if (response.Closed != null)
                this.Json("terminal-response", new
                {
                    type = "closed",
                    terminal_id = response.Closed.TerminalId,
                    exit_code = response.Closed.ExitCode
                });
            else if (response.Error != null)
                this.Json("terminal-response", new
                {
                    type = "error",
                    terminal_id = response.Error.TerminalId,
                    message = response.Error.Message
                });
        }

        internal int ApplyClipboard(uint expectedRound, string normalized)
        {
            // The epoch is captured before the write; the callback fails if the owner closed, the
            // switch was turned on, the round changed, the epoch is 0 or has moved, or clipboard
            // permission is gone. Only a result of 1 raises ClipboardWritten.
            ulong epoch = this.session.InputEpoch;
            int result = ManagedClipboardWriter.ApplyNormalized(normalized, false, () =>
            {
                lock (this.gate)
                {
                    if (this.closed || this.clipboardDisabled || this.clipboardRound != expectedRound)
                        return false;
                }
                return epoch != 0 && this.session.InputEpoch == epoch &&
                    this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Clipboard);
            });
            if (result == 1 && this.ClipboardWritten != null)
                this.ClipboardWritten();
            return result;
        }

        internal bool RequestVoice()
        {
            ulong token;
            // The whole request runs under voiceEvents; it returns false with no input epoch, no
            // audio permission, or once closed.
            lock (this.voiceEvents)
            {
                ulong epoch = this.session.InputEpoch;
                if (epoch == 0 || !this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Audio))
                    return false;
                ulong old;
                long timestamp;
                lock (this.gate)
                {
                    if (this.closed)
                        return false;
                    old = this.voiceToken;
                    token = this.voice.Request();
                    this.voiceToken = token;
                    // Timestamps strictly increase: two requests in the same millisecond 1000 get
                    // 1000 and 1001, and checked throws if lastTimestamp overflows.
                    timestamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), checked(this.lastTimestamp + 1));
                    this.lastTimestamp = this.requestTimestamp = timestamp;
                }
                if (old != 0)
                    this.emit("voice-capture-stop", old.ToString(CultureInfo.InvariantCulture));
                // The send is tied to the captured epoch; a refusal now or a failed completion
                // later ends the call through FailVoice for this token only.
                bool sent = this.session.SendGuarded(
                    new Message { VoiceCallRequest = new VoiceCallRequest { IsConnect = true, ReqTimestamp = timestamp } },
                    epoch,
                    () => this.voice.Requested(token),
                    success =>
                    {
                        if (!success)
                            this.FailVoice(token);
                    });
                if (!sent)
                {
                    this.FailVoice(token);
                    return false;
                }
                this.Json("voice-call-waiting", new { });
                return true;
            }
        }

        internal void FailVoice(ulong expectedToken)
        {
            lock (this.gate)
            {
                // Acts only while the token is still current, so a late failure does not end a
                // newer call.
                if (this.closed || this.voiceToken != expectedToken)
                    return;
            }
            this.CloseVoice("Voice capture stopped", true, expectedToken);
        }

        /// <summary>
        /// Returns 0 without epoch or audio permission, the gate's own result when admission is not
        /// 1, 1 when the packet is queued, and -1 when the send is refused.
        /// </summary>
        internal int SendVoiceAudio(uint round, ulong token, int rate, int channels, byte[] bytes, int length)
        {
            ulong epoch = this.session.InputEpoch;
            if (epoch == 0 || !this.session.IsPermissionEnabled(PermissionInfo.Types.Permission.Audio))
                return 0;
            ManagedVoiceGate.Packet packet;
            int admission = this.voice.Admit(round, token, rate, channels, bytes, length, out packet);
            if (admission != 1)
                return admission;
            // A zero length marks the format packet; only its failed send ends the voice call,
            // while failed audio packets are only disposed.
            bool format = length == 0;
            if (this.session.SendGuarded(packet.Message, epoch, packet.Current, success =>
            {
                packet.Dispose();
                if (format && !success)
                    this.FailVoice(token);
            }))
                return 1;
            packet.Rejected();
            return -1;
        }

        internal bool CloseVoice(string reason = "Closed locally", bool notifyPeer = true, ulong? expected = null)
        {
            lock (this.voiceEvents)
            {
                ulong token;
                lock (this.gate)
                {
                    // When expected is given, closing happens only if it is still the current
                    // token; the result is false after disposal or on a mismatch.
                    if (this.closed || expected.HasValue && expected.Value != this.voiceToken)
                        return false;
                    token = this.voiceToken;
                    this.requestTimestamp = 0;
                    this.voice.Stop(token);
                }
                if (token != 0)
                    this.emit("voice-capture-stop", token.ToString(CultureInfo.InvariantCulture));
                this.Json("voice-call-closed", new { reason });
                // The result is true when the peer need not be told, otherwise it is the outcome
                // of sending the disconnect request under the current epoch.
                return !notifyPeer || this.session.Send(
                    new Message { VoiceCallRequest = new VoiceCallRequest { IsConnect = false, ReqTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } },
                    this.session.InputEpoch);
            }
        }

        public void Dispose()
        {
            // A second call returns at the closed check; disposal stops the voice gate for all
            // tokens, zeroes the clipboard round and reports audio as denied, without messaging
            // the peer.
            lock (this.voiceEvents)
            {
                ulong token;
                lock (this.gate)
                {
                    if (this.closed)
                        return;
                    this.closed = true;
                    token = this.voiceToken;
                    this.requestTimestamp = 0;
                    this.clipboardRound = 0;
                    this.voice.Stop(null);
                }
                if (token != 0)
                    this.emit("voice-capture-stop", token.ToString(CultureInfo.InvariantCulture));
                this.emit("audio-permission", "0");
            }
        }
    }
}
