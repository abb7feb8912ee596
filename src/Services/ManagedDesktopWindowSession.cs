/*
 * Builds and runs one viewer window's remote-desktop session: it checks a full set of platform
 * callbacks, copies them, derives the login options from display preferences, and wires a session
 * adapter, media owner and controls together. Inbound frames and messages come back through
 * ReceiveVideo and ReceiveOther, which check the shared flags under stateGate before passing data
 * to the attached decoder, the media owner or the platform callback. Callers attach a decoder and
 * start the transport, either through Start or through AttachVideo then StartTransport, and the
 * transport may start only once. DetachViewer can leave an attached file manager running with
 * audio, clipboard and keyboard switched off, while Dispose tears everything down and ends the
 * runtime lifetime.
 */
using Hbb;
using System;
using System.Threading;
using System.Threading.Tasks;
using ProtobufByteString = Google.Protobuf.ByteString;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Callbacks and settings for one session; the session constructor rejects it unless every member
/// except RuntimeLifetime is non-null.
/// </summary>
internal sealed class ManagedDesktopWindowConfiguration
{
    internal ManagedDesktopSessionConfiguration Transport { get; set; }
    internal DalraVio.Settings.EffectivePeerDisplay Preferences;
    internal SupportedDecoding Decoding;
    internal Func<DalraVio.Settings.PeerDisplayUpdate, Task> SaveDisplay;
    internal Action<bool> FileClipboardEnabled;
    internal Func<Message, CancellationToken, Task> ReceivePlatform;
    internal Func<bool> SwitchSides, NewRdp, PrepareDirectRetry;
    internal Func<string, bool, bool> PrivacyMode;
    internal Func<int, int, bool> TemporaryFramesPerSecond;
    internal Func<string, string> GlobalOption;
    internal Func<string> VideoDirectory;
    internal Func<int, Tuple<int, int>> CustomResolution;
    /// <summary>
    /// Optional; disposed by Dispose, or by the constructor when building the media owner or
    /// controls fails.
    /// </summary>
    internal IDisposable RuntimeLifetime;
}

/// <summary>
/// Owns one viewer window's remote-desktop session. Every state flag is read and written under
/// stateGate, so frame delivery, message handling and teardown see one consistent view.
/// </summary>
internal sealed class ManagedDesktopWindowSession : IDisposable
{
    internal readonly ManagedDesktopSessionAdapter Transport;
    internal readonly ManagedDesktopMediaOwner Media;
    internal readonly ManagedDesktopControls Controls;
    internal readonly ManagedDesktopWindowConfiguration Configuration;
    readonly object stateGate = new object();
    /// <summary>
    /// DetachViewer swaps this to null, after which EmitToViewer silently drops every event.
    /// </summary>
    Action<string, string> emit;
    DalraVioVideoBridge video;
    ManagedClipboardWatcher clipboard;
    /// <summary>
    /// closed is set once by Dispose, viewerDetached once by DetachViewer, transportStarted once by
    /// StartTransport; fileUiAttached toggles with AttachFileUi and DetachFileUi.
    /// </summary>
    bool closed, viewerDetached, fileUiAttached, transportStarted;

    internal ManagedDesktopWindowSession(ManagedDesktopWindowConfiguration configuration, Action<string, string> emit)
    {
        if (configuration?.Transport == null || configuration.Preferences == null || configuration.Decoding == null ||
            configuration.SaveDisplay == null || configuration.FileClipboardEnabled == null ||
            configuration.ReceivePlatform == null || configuration.SwitchSides == null || configuration.NewRdp == null ||
            configuration.PrepareDirectRetry == null || configuration.PrivacyMode == null ||
            configuration.TemporaryFramesPerSecond == null || configuration.GlobalOption == null ||
            configuration.VideoDirectory == null || configuration.CustomResolution == null)
            throw new ArgumentException("Complete managed desktop platform owners required.");
        this.emit = emit ?? throw new ArgumentNullException(nameof(emit));
        // A private copy, so the caller's object can change later without affecting the session;
        // Decoding is cloned, and Transport is left null here because the adapter gets its own
        // configuration below.
        Configuration = new ManagedDesktopWindowConfiguration
        {
            Preferences = configuration.Preferences,
            Decoding = configuration.Decoding.Clone(),
            SaveDisplay = configuration.SaveDisplay,
            FileClipboardEnabled = configuration.FileClipboardEnabled,
            ReceivePlatform = configuration.ReceivePlatform,
            SwitchSides = configuration.SwitchSides,
            NewRdp = configuration.NewRdp,
            PrepareDirectRetry = configuration.PrepareDirectRetry,
            PrivacyMode = configuration.PrivacyMode,
            TemporaryFramesPerSecond = configuration.TemporaryFramesPerSecond,
            GlobalOption = configuration.GlobalOption,
            VideoDirectory = configuration.VideoDirectory,
            CustomResolution = configuration.CustomResolution,
            RuntimeLifetime = configuration.RuntimeLifetime
        };
        var source = configuration.Transport;
        // Cloned so that setting Option does not alter the caller's profile; a missing profile
        // throws.
        var profile = source.Profile?.Clone() ?? throw new ArgumentException("Desktop login profile required.");
        // Wallpaper removal is requested only when the global option is exactly "Y".
        profile.Option = ManagedDesktopControls.InitialOptions(Configuration.Preferences, Configuration.Decoding,
            Configuration.GlobalOption("wpf-remove-remote-wallpaper") == "Y");
        var desktopConfiguration = new ManagedDesktopSessionConfiguration
        {
            Connect = source.Connect,
            Profile = profile,
            Password = source.Password,
            SavedPassword = source.SavedPassword,
            DeviceIdentity = source.DeviceIdentity,
            SavePassword = source.SavePassword,
            SaveTrustedDevice = source.SaveTrustedDevice,
            SavePeerInformation = source.SavePeerInformation,
            Video = ReceiveVideo,
            ReceiveOther = ReceiveOther
        };
        Transport = new ManagedDesktopSessionAdapter(desktopConfiguration, EmitToViewer);
        // A failed constructor never reaches Dispose, so whatever was already built, plus the
        // runtime lifetime, is released here before rethrowing.
        try
        {
            Media = new ManagedDesktopMediaOwner(Transport, EmitToViewer);
            Controls = new ManagedDesktopControls(Transport, Media, Configuration.Preferences,
                Configuration.Decoding, Configuration.SaveDisplay, Configuration.FileClipboardEnabled);
            // Does nothing until the clipboard watcher exists; otherwise it records a new, empty
            // MultiClipboards as a local write.
            Media.ClipboardWritten = () => clipboard?.RememberLocalWrite(new MultiClipboards());
        }
        catch { Media?.Dispose(); Transport.Dispose(); Configuration.RuntimeLifetime?.Dispose(); throw; }
    }

    /// <summary>
    /// The volatile read pairs with the Interlocked.Exchange in DetachViewer.
    /// </summary>
    void EmitToViewer(string name, string payload) => Volatile.Read(ref emit)?.Invoke(name, payload);

    /// <summary>
    /// The decoder is attached before the transport starts, so early frames find it; AttachVideo
    /// still throws if a decoder is already attached or the session is closed.
    /// </summary>
    internal void Start(DalraVioVideoBridge decoder)
    {
        AttachVideo(decoder);
        if (!transportStarted) StartTransport();
    }

    internal void StartTransport()
    {
        // Only the flag is set under the lock; Transport.Start and the clipboard start run outside
        // it, and any second call throws.
        lock (stateGate)
        {
            if (closed || transportStarted)
                throw new InvalidOperationException("Window session already started or closed.");
            transportStarted = true;
        }
        Transport.Start();
        StartClipboard();
    }

    internal void AttachVideo(DalraVioVideoBridge decoder)
    {
        if (decoder == null) throw new ArgumentNullException(nameof(decoder));
        lock (stateGate)
        {
            if (closed) throw new ObjectDisposedException(nameof(ManagedDesktopWindowSession));
            if (video != null) throw new InvalidOperationException("Video already attached.");
            video = decoder;
        }
    }

    void StartClipboard()
    {
        // Without a WPF application the watcher starts on the calling thread; from another thread
        // it is queued to the UI dispatcher.
        var dispatcher = global::System.Windows.Application.Current?.Dispatcher;
        void start()
        {
            // Checked again because a queued start may run after detach or dispose; a non-null
            // clipboard prevents a second watcher.
            if (closed || viewerDetached || clipboard != null) return;
            // The predicate allows sync only while open, the viewer is attached, neither
            // disable-clipboard nor view-only is set, and the peer grants Clipboard permission;
            // each outgoing packet or file list is recorded as a local write before Controls sends
            // it.
            clipboard = new ManagedClipboardWatcher(
                () => { lock (stateGate) return !closed && !viewerDetached && !Controls.ToggleValue("disable-clipboard") &&
                    !Controls.ToggleValue("view-only") && Transport.IsPermissionEnabled(PermissionInfo.Types.Permission.Clipboard); },
                packet =>
                {
                    clipboard.RememberLocalWrite(packet);
                    Controls.SendClipboard(packet);
                },
                files =>
                {
                    clipboard.RememberLocalWrite(files);
                    Controls.SendCliprdr(files);
                });
        }
        if (dispatcher == null || dispatcher.CheckAccess()) start();
        else dispatcher.BeginInvoke(new Action(start));
    }

    /// <summary>
    /// Yields true only when a decoder is attached and accepts the frame; because the method is not
    /// async, cancellation or a closed session throws OperationCanceledException straight to the
    /// caller.
    /// </summary>
    Task<bool> ReceiveVideo(VideoFrame frame, bool recording, CancellationToken token)
    {
        lock (stateGate)
        {
            token.ThrowIfCancellationRequested();
            if (closed) throw new OperationCanceledException();
            return Task.FromResult(!viewerDetached && video != null &&
                video.SubmitManagedFrame(frame, recording));
        }
    }

    /// <summary>
    /// After detach or close, messages are dropped; peer info from a login response reaches
    /// Controls before Media sees the message, and anything Media does not handle is awaited on
    /// ReceivePlatform outside the lock, since a lock cannot span an await.
    /// </summary>
    async Task ReceiveOther(Message message, CancellationToken token)
    {
        bool handled;
        lock (stateGate)
        {
            if (viewerDetached || closed) return;
            if (message.LoginResponse?.PeerInfo != null)
                Controls.SetPeerInfo(message.LoginResponse.PeerInfo);
            handled = Media.Receive(message);
        }
        if (!handled) await Configuration.ReceivePlatform(message, token).ConfigureAwait(false);
    }

    /// <summary>
    /// One sink at a time, and none once the session is closed or the viewer is detached.
    /// </summary>
    internal void AttachFileUi(Action<string, string> sink)
    {
        if (sink == null) throw new ArgumentNullException(nameof(sink));
        lock (stateGate)
        {
            if (closed || viewerDetached) throw new ObjectDisposedException(nameof(ManagedDesktopWindowSession));
            if (fileUiAttached) throw new InvalidOperationException("The file manager is already attached.");
            Transport.AttachFileUi(sink);
            fileUiAttached = true;
        }
    }

    /// <summary>
    /// Returns false when no file UI was attached, otherwise whether the viewer had already been
    /// detached.
    /// </summary>
    internal bool DetachFileUi()
    {
        lock (stateGate)
        {
            if (!fileUiAttached) return false;
            fileUiAttached = false;
            Transport.DetachFileUi();
            return viewerDetached;
        }
    }

    /// <summary>
    /// Returns whether an attached file manager outlives the viewer; a repeat call only recomputes
    /// that answer without tearing anything down again.
    /// </summary>
    internal bool DetachViewer()
    {
        bool restored;
        lock (stateGate)
        {
            if (viewerDetached) return !closed && fileUiAttached;
            viewerDetached = true;
            video = null;
            Interlocked.Exchange(ref emit, null);
            restored = !closed && fileUiAttached;
        }
        // Voice is closed and the restricting option message is sent outside the lock, stamped
        // with the current input epoch.
        if (restored)
        {
            Media.CloseVoice("Closed locally");
            // A restored file transfer must not retain the window's display,
            // device, clipboard, or text authority after its viewer closes.
            Transport.Send(new Message { Misc = new Misc { Option = new OptionMessage {
                DisableAudio = OptionMessage.Types.BoolOption.Yes,
                DisableClipboard = OptionMessage.Types.BoolOption.Yes,
                DisableKeyboard = OptionMessage.Types.BoolOption.Yes,
                BlockInput = OptionMessage.Types.BoolOption.No,
                ShowRemoteCursor = OptionMessage.Types.BoolOption.No
            }}}, Transport.InputEpoch);
        }
        // Controls and Media go away with the viewer, but Transport keeps running for the file
        // manager until Dispose.
        clipboard?.Dispose();
        clipboard = null;
        Controls.Dispose();
        Media.Dispose();
        return restored;
    }

    /// <summary>
    /// False once closed or when no decoder is attached, for example after DetachViewer.
    /// </summary>
    internal bool ResetVideo(int display)
    {
        lock (stateGate)
        {
            if (closed || video == null) return false;
            video.ResetManagedDisplay(display);
            return true;
        }
    }

    /// <summary>
    /// With no custom resolution, 0 and 0 are passed; a tuple of (1920, 1080) passes those two
    /// values.
    /// </summary>
    internal bool SwitchDisplay(int display)
    {
        var custom = Configuration.CustomResolution(display);
        return Controls.SwitchDisplay(display, custom?.Item1 ?? 0, custom?.Item2 ?? 0);
    }

    /// <summary>
    /// Text that does not parse gives false without sending anything; SendTerminal and Screenshot
    /// follow the same rule.
    /// </summary>
    internal bool SendMisc(string encoded)
    {
        var misc = ManagedViewerPackets.Misc(encoded);
        return misc != null && Controls.Send(misc);
    }
    /// <summary>
    /// Unlike SendMisc, this goes straight to the transport, tagged with the current input epoch.
    /// </summary>
    internal bool SendTerminal(string encoded)
    {
        var action = ManagedViewerPackets.Terminal(encoded);
        return action != null && Transport.Send(new Message { TerminalAction = action }, Transport.InputEpoch);
    }
    internal bool Screenshot(string encoded)
    {
        var request = ManagedViewerPackets.Screenshot(encoded);
        return request != null &&
            Transport.Send(new Message { ScreenshotRequest = request }, Transport.InputEpoch);
    }
    /// <summary>
    /// The epoch is captured first; the write is allowed only while the session is open, the epoch
    /// is non-zero and the transport's epoch is still the same, and success means ApplyNormalized
    /// returned 1.
    /// </summary>
    internal bool CopyScreenshot(string encoded)
    {
        var epoch = Transport.InputEpoch;
        return ManagedClipboardWriter.ApplyNormalized(encoded, false, () =>
        {
            lock (stateGate) return !closed && epoch != 0 && Transport.InputEpoch == epoch;
        }) == 1;
    }

    /// <summary>
    /// Tears down synchronously, then waits until the transport's Completion task finishes.
    /// </summary>
    internal async Task StopAsync()
    {
        Dispose();
        await Transport.Completion.ConfigureAwait(false);
    }

    /// <summary>
    /// Only the first call tears down; frames arriving afterwards see closed and throw, and the
    /// runtime lifetime is released last, after the transport.
    /// </summary>
    public void Dispose()
    {
        lock (stateGate)
        {
            if (closed) return;
            closed = true;
            video = null;
        }
        clipboard?.Dispose();
        clipboard = null;
        Controls.Dispose();
        Media.Dispose();
        Transport.Dispose();
        Configuration.RuntimeLifetime?.Dispose();
    }
}
