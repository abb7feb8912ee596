/*
 * Builds the window configuration for an outgoing managed desktop session to one peer. The
 * constructor fixes the peer ID, password and a session mode of connect, terminal or view-camera.
 * CreateAsync acquires a runtime lease, builds the transport through ManagedDesktopConnectFactory,
 * marks the login profile for terminal or camera mode, binds stored peer preferences, and returns
 * a configuration that holds the lease as its RuntimeLifetime. If any step throws, the lease is
 * disposed before the exception propagates. On success the returned configuration carries the
 * lease, and several of its window callbacks are fixed stubs that decline or ignore requests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services;

internal sealed class ManagedOutgoingDesktopFactory
{
    /// <summary>
    /// Shared empty option set, passed to OptionPolicy for the layers that have no stored values
    /// here.
    /// </summary>
    private static readonly System.Collections.Generic.IDictionary<string, string> EmptyOptions =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
    private readonly string peerId;
    private readonly string password;
    /// <summary>
    /// After construction this is always "connect", "terminal" or "view-camera", in lower case.
    /// </summary>
    private readonly string sessionMode;

    internal ManagedOutgoingDesktopFactory(string peerId, string password)
        : this(peerId, password, "connect") {}

    /// <summary>
    /// The peer ID is required and trimmed, and a null password becomes empty. A blank mode falls
    /// back to "connect"; any other mode is trimmed and lowercased, so " Terminal " becomes
    /// "terminal", and anything outside the three known modes throws.
    /// </summary>
    internal ManagedOutgoingDesktopFactory(string? peerId, string? password, string? sessionMode)
    {
        this.peerId = string.IsNullOrWhiteSpace(peerId) ? throw new ArgumentException("Peer ID required.", nameof(peerId)) : peerId.Trim();
        this.password = password ?? string.Empty;
        this.sessionMode = string.IsNullOrWhiteSpace(sessionMode) ? "connect" : sessionMode.Trim().ToLowerInvariant();
        if (this.sessionMode != "connect" && this.sessionMode != "terminal" && this.sessionMode != "view-camera")
            throw new ArgumentException("Unsupported managed session mode.", nameof(sessionMode));
    }

    internal Task<ManagedDesktopWindowConfiguration> CreateAsync(bool forceRelay, CancellationToken token)
        => CreateAsync(forceRelay, token, null);

    /// <summary>
    /// A null punchTimeout, as passed by the shorter overload, is handed unchanged to
    /// ManagedDesktopConnectFactory.
    /// </summary>
    internal async Task<ManagedDesktopWindowConfiguration> CreateAsync(bool forceRelay, CancellationToken token, TimeSpan? punchTimeout)
    {
        token.ThrowIfCancellationRequested();
        // The journal records each stage between Begin and Complete, and the catch block reports
        // the failing stage through Fail.
        var trace = ConnectionStageJournal.Create("outgoing-factory");
        ManagedRuntimeLease? lease = null;
        try
        {
            trace.Begin("runtime-lease");
            lease = await ManagedRuntimeLease.AcquireAsync().ConfigureAwait(false);
            trace.Complete();
            token.ThrowIfCancellationRequested();
            trace.Begin("route-configuration");
            var runtime = lease.Profile;
            // The copied UUID is cleared in the finally block whether or not Create throws.
            var machineUuid = runtime.CopyMachineUuid();
            ManagedDesktopSessionConfiguration transport;
            try
            {
                // The two callbacks passed here always answer false and complete at once.
                transport = ManagedDesktopConnectFactory.Create(
                    runtime,
                    peerId,
                    password,
                    forceRelay,
                    machineUuid,
                    (_, __, ___) => Task.FromResult(false),
                    (_, __) => Task.CompletedTask,
                    punchTimeout);
                // Mode "connect" leaves the login profile unchanged; the other two modes each set
                // their own marker on it.
                if (sessionMode == "terminal")
                    transport.Profile.Terminal = new Hbb.Terminal();
                else if (sessionMode == "view-camera")
                    transport.Profile.ViewCamera = new Hbb.ViewCamera();
            }
            finally { Array.Clear(machineUuid, 0, machineUuid.Length); }

            trace.Complete();
            trace.Begin("peer-profile-bind");
            // Options for the peer binding come only from the user-default store.
            var settingsPolicy = new Settings.OptionPolicy(runtime.UserDefault.CopyStoredOptions(), EmptyOptions, EmptyOptions);
            var identity = runtime.CaptureIdentitySnapshot();
            transport.SavePeerInformation = information => runtime.RememberPeerInformation(peerId, information);
            var bound = await ManagedDesktopProfileBinding.BindAsync(
                transport, runtime.Owner, peerId, identity.Keys, identity.Identity,
                runtime.AccountSid, settingsPolicy).ConfigureAwait(false);
            trace.Complete();
            token.ThrowIfCancellationRequested();
            // The effective global option lookup is built from the connection's stored options and
            // then the user defaults.
            var globalPolicy = new Settings.OptionPolicy(runtime.Connection.CopyStoredOptions(), runtime.UserDefault.CopyStoredOptions(), EmptyOptions);
            return new ManagedDesktopWindowConfiguration
            {
                Transport = transport,
                Preferences = bound.Preferences,
                Decoding = SupportedCodecs(),
                SaveDisplay = bound.SaveDisplay,
                FileClipboardEnabled = _ => { },
                ReceivePlatform = RejectUnhandledPacket,
                SwitchSides = Unsupported,
                NewRdp = Unsupported,
                PrepareDirectRetry = () => true,
                PrivacyMode = (_, __) => false,
                TemporaryFramesPerSecond = (_, __) => false,
                GlobalOption = globalPolicy.GetRawEffective,
                VideoDirectory = DefaultVideoDirectory,
                CustomResolution = _ => null,
                RuntimeLifetime = lease
            };
        }
        catch (Exception ex)
        {
            trace.Fail(ex);
            // The lease is null here if AcquireAsync itself threw; otherwise it is released
            // because no configuration will own it.
            lease?.Dispose();
            throw;
        }
    }

    internal static string ReadBootstrapOption(string key) => string.Empty;

    internal static string DefaultVideoDirectory()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // Falls back to the application folder when no Videos folder is defined, so the result
        // always ends in the "DalraVio" subfolder.
        return System.IO.Path.Combine(string.IsNullOrWhiteSpace(root) ? AppDomain.CurrentDomain.BaseDirectory : root, "DalraVio");
    }

    /// <summary>
    /// Advertises VP8, VP9, AV1, H.264 and H.265 decoding.
    /// </summary>
    private static Hbb.SupportedDecoding SupportedCodecs()
        => new()
        {
            AbilityVp8 = 1,
            AbilityVp9 = 1,
            AbilityAv1 = 1,
            AbilityH264 = 1,
            AbilityH265 = 1
        };

    private static bool Unsupported() => false;

    /// <summary>
    /// Cancellation is checked first. Otherwise the call always throws, naming the message's union
    /// case, or "null" for a missing message.
    /// </summary>
    private static Task RejectUnhandledPacket(Hbb.Message message, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        throw new InvalidOperationException("Unsupported managed desktop packet: " + (message is null ? "null" : message.UnionCase.ToString()));
    }
}
