/*
 * Runs the hosting side of the client. StartAsync takes a shared runtime lease, builds a policy, a
 * connection manager bridge, an incoming host owner and a hub owner from that lease's profile,
 * applies LAN discovery, starts the hub and then watches it for failure. After startup every field
 * is read and replaced under `gate`, while slow work such as password storage, stopping and
 * disposal runs outside the lock on references copied inside it. StopAsync sets `stopping` and
 * clears all fields in one locked step, so later calls report Stopped, return defaults or throw
 * ObjectDisposedException. ReleaseHubRegistration and ReleaseSettingsOwner give up single parts
 * early while the rest stays open.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using DalraVio.Session;
using DalraVio.Settings;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Instances come only from StartAsync, through the private constructor, so callers never see a
    /// half-built owner unless startup fails and stops it.
    /// </summary>
    internal sealed class ManagedHostRuntimeOwner : IDisposable
    {
        private ManagedRuntimeProfile profile;
        private ManagedRuntimeLease runtimeLease;
        private ManagedHostPolicy policy;
        private ManagedConnectionManagerBridge connectionManager;
        private ManagedIncomingHostOwner incoming;
        private ManagedHubOwner hub;
        private ManagedLanDiscoveryOwner lanDiscovery;
        /// <summary>
        /// Task from MonitorAsync; StopAsync awaits it after releasing the other owners.
        /// </summary>
        private Task monitor;
        /// <summary>
        /// One-way flag: StopAsync sets it and nothing in this type clears it, so an owner cannot
        /// be restarted.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Set only by MonitorAsync, and never while stopping; nothing in this type resets it.
        /// </summary>
        private Exception lastFailure;
        private readonly object gate = new object();

        private ManagedHostRuntimeOwner()
        {
        }

        /// <summary>
        /// Reports 0 rather than throwing once StopAsync has cleared the bridge.
        /// </summary>
        internal int IncomingConnectionCount
        {
            get
            {
                lock (gate)
                {
                    return connectionManager == null ? 0 : connectionManager.ConnectionCount;
                }
            }
        }

        internal IConnectionManagerBridge ConnectionManager
        {
            get
            {
                lock (gate)
                {
                    return connectionManager ?? throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner));
                }
            }
        }

        /// <summary>
        /// Each read builds a new facade over the current profile and this owner; it throws after
        /// StopAsync or ReleaseSettingsOwner, both of which null the profile.
        /// </summary>
        internal IClientSettingsFacade ClientSettings
        {
            get
            {
                lock (gate)
                {
                    return new ManagedClientSettingsFacade(
                        profile ?? throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner)),
                        this);
                }
            }
        }

        /// <summary>
        /// Empty string when the profile has been released or stopped.
        /// </summary>
        internal string LocalId
        {
            get
            {
                lock (gate)
                {
                    return profile?.LocalId ?? string.Empty;
                }
            }
        }

        internal void SetPeerInformationSink(Action<string, PeerInfo> sink)
        {
            lock (gate)
            {
                (profile ?? throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner)))
                    .SetPeerInformationSink(sink);
            }
        }

        // Resolved under `gate` against the same profile that owns `hub` and `incoming`.
        internal string ResolveHubEndpoint()
        {
            lock (gate)
            {
                if (profile == null) return string.Empty;
                // A non-blank custom option wins over the profile's rendezvous server.
                var custom = profile.GetOption(
                    SettingsSchema.Connection, "custom-rendezvous-server");
                if (!string.IsNullOrWhiteSpace(custom))
                    return ClientHubDefaults.Normalize(custom);
                // Example: no custom option and a RendezvousServer of "   " trims to length 0, so
                // the default host is returned; a missing ConnectionProfile takes the same path.
                var stock = profile.ConnectionProfile != null
                    ? (profile.ConnectionProfile.RendezvousServer ?? string.Empty).Trim()
                    : string.Empty;
                return stock.Length == 0
                    ? ClientHubDefaults.DefaultHost
                    : ClientHubDefaults.Normalize(stock);
            }
        }

        /// <summary>
        /// Empty string after stop, because StopAsync nulls the policy.
        /// </summary>
        internal string TemporaryPassword
        {
            get
            {
                lock (gate)
                {
                    return policy?.Credentials.TemporaryPassword ?? string.Empty;
                }
            }
        }

        internal LocalHostNetworkState NetworkState
        {
            get
            {
                lock (gate)
                {
                    // Precedence is stopping, then a recorded hub failure, then hub connectivity;
                    // a released hub (null) reads as Starting, not Connected.
                    return stopping
                        ? LocalHostNetworkState.Stopped
                        : lastFailure != null
                            ? LocalHostNetworkState.Failed
                            : hub != null && hub.IsConnected
                                ? LocalHostNetworkState.Connected
                                : LocalHostNetworkState.Starting;
                }
            }
        }

        internal void RotateTemporaryPassword()
        {
            lock (gate)
            {
                // Unlike the read-only members, changing credentials after stop throws instead of
                // quietly returning.
                if (stopping || policy == null)
                {
                    throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner));
                }
                policy.Credentials.RotateTemporaryPassword();
            }
        }

        internal void SetPermanentPassword(string password)
        {
            // The profile is copied under the lock so the blocking password store below runs
            // without holding `gate`.
            ManagedRuntimeProfile currentProfile;
            lock (gate)
            {
                if (stopping || policy == null || profile == null)
                {
                    throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner));
                }
                currentProfile = profile;
            }

            // Blocks on the profile's async store and receives a SHA-256 byte array that is handed
            // to the policy.
            var sha256 = currentProfile.SetPermanentPasswordAsync(password)
                .GetAwaiter().GetResult();
            try
            {
                // Rechecked because StopAsync may have run while the lock was released for the
                // store call.
                lock (gate)
                {
                    if (stopping || policy == null)
                    {
                        throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner));
                    }
                    policy.Credentials.ReplacePermanentPassword(sha256);
                }
            }
            finally
            {
                // Clears the hash even when the replacement throws, so the bytes are not left
                // behind in this array.
                Array.Clear(sha256, 0, sha256.Length);
            }
        }

        internal void SetPermanentPasswordEnabled(bool enabled)
        {
            lock (gate)
            {
                if (stopping || policy == null)
                {
                    throw new ObjectDisposedException(nameof(ManagedHostRuntimeOwner));
                }
                policy.Credentials.SetPermanentEnabled(enabled);
            }
        }

        /// <summary>
        /// Asks the stored profile first, outside the lock; only when that says no does it fall
        /// back to the policy's in-memory material, under a second lock. After stop it returns
        /// false.
        /// </summary>
        internal bool HasPermanentPassword()
        {
            ManagedRuntimeProfile currentProfile;
            lock (gate)
            {
                if (stopping || profile == null)
                {
                    return false;
                }
                currentProfile = profile;
            }
            if (currentProfile.HasPermanentPassword())
            {
                return true;
            }
            lock (gate)
            {
                return !stopping
                    && policy != null
                    && policy.Credentials.HasPermanentMaterial;
            }
        }

        internal bool IsPermanentPasswordEnabled()
        {
            lock (gate)
            {
                return !stopping && policy != null && policy.Credentials.PermanentEnabled;
            }
        }

        internal static async Task<ManagedHostRuntimeOwner> StartAsync(
            ManagedHostRuntimeConfiguration configuration)
        {
            // Null and incomplete configurations fail before any lease is taken.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            configuration.DemandComplete();

            var owner = new ManagedHostRuntimeOwner();
            // -1 marks that startup timing is not being captured.
            var enteredAge = WpfClientLog.CaptureStartupTiming
                ? WpfClientLog.ProcessAgeMilliseconds() : -1L;
            var stages = System.Diagnostics.Stopwatch.StartNew();
            var trace = ConnectionStageJournal.Create("host-start");
            try
            {
                // The lease comes first because the profile every later stage uses is read from
                // it.
                trace.Begin("runtime-lease");
                owner.runtimeLease = await ManagedRuntimeLease.AcquireAsync()
                    .ConfigureAwait(false);
                trace.Complete();
                owner.profile = owner.runtimeLease.Profile;
                // These timings are cumulative since the stopwatch started, not per stage: a
                // lease_ms of 40 and a password_ms of 55 mean the password stage took 15.
                var leaseMs = stages.ElapsedMilliseconds;
                trace.Begin("password-material");
                await owner.profile.EnsureHostPasswordMaterialAsync()
                    .ConfigureAwait(false);
                trace.Complete();
                var passwordMs = stages.ElapsedMilliseconds;
                trace.Begin("host-policy");
                owner.policy = ManagedHostPolicy.Create(owner.profile);
                trace.Complete();
                var policyMs = stages.ElapsedMilliseconds;
                // The bridge has to exist before the incoming owner, because the host session
                // configuration is created from it.
                owner.connectionManager = new ManagedConnectionManagerBridge();
                var sessionPermissions = HostSessionPermissions.FromProfile(
                    owner.profile);
                var hostSessionConfiguration = owner.connectionManager.CreateHostConfiguration(
                    sessionPermissions,
                    configuration.AdmitAddress,
                    configuration.ValidateLogin,
                    configuration.Activate,
                    configuration.SaveTrustedDevice,
                    configuration.Receive,
                    configuration.AuthenticationChanged);
                owner.incoming = new ManagedIncomingHostOwner(
                    owner.profile,
                    owner.policy,
                    hostSessionConfiguration);
                // The hub is given the incoming owner's AcceptAsync as its callback, so the
                // incoming owner is built first.
                owner.hub = new ManagedHubOwner(
                    owner.profile,
                    owner.incoming.AcceptAsync);
                trace.Begin("lan-discovery");
                // Runs under the gate with stopping still false, so discovery starts here only if
                // the profile enables it.
                owner.ApplyLanDiscovery();
                trace.Complete();
                var lanMs = stages.ElapsedMilliseconds;
                // The hub starts only after policy, incoming host and discovery are in place.
                owner.hub.Start();
                if (WpfClientLog.CaptureStartupTiming)
                {
                    WpfClientLog.Info(
                        $"WPF host runtime start stages entered_age_ms={enteredAge} "
                        + $"lease_ms={leaseMs} password_ms={passwordMs} "
                        + $"policy_ms={policyMs} lan_ms={lanMs} "
                        + $"hub_start_ms={stages.ElapsedMilliseconds} "
                        + $"hub_start_age_ms={WpfClientLog.ProcessAgeMilliseconds()}");
                }
                // MonitorAsync reads `hub` directly, so it is started only after the hub has been
                // assigned and started.
                owner.monitor = owner.MonitorAsync(configuration.Failure);
                return owner;
            }
            catch (Exception ex)
            {
                // StopAsync skips every owner still null, so a failure at any stage releases only
                // what was already created, and the original exception is then rethrown.
                trace.Fail(ex);
                await owner.StopAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Ends quietly when the hub completes or is cancelled. Any other fault is recorded, which
        /// makes NetworkState report Failed, and is passed to the failure callback outside the lock
        /// unless a stop is under way. The callback's own exceptions are swallowed, so this task
        /// does not rethrow them when StopAsync awaits it.
        /// </summary>
        private async Task MonitorAsync(Action<Exception> failure)
        {
            try
            {
                await hub.Completion.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    if (stopping)
                    {
                        return;
                    }
                    lastFailure = ex;
                }
                try
                {
                    failure(ex);
                }
                catch
                {
                    // A failed notification is ignored.
                }
            }
        }

        /// <summary>
        /// Releases and disposes the hub registration while the settings
        /// authority and the other owners stay open.
        /// </summary>
        internal void ReleaseHubRegistration()
        {
            // Only Dispose is called on the hub here, not StopAsync; the other owners and the
            // lease stay untouched.
            ManagedHubOwner currentHub;
            lock (gate)
            {
                currentHub = hub;
                // Clearing the field makes NetworkState report Starting and keeps StopAsync from
                // disposing the same hub twice.
                hub = null;
            }
            currentHub?.Dispose();
        }

        /// <summary>
        /// Drops the profile and lease references and releases the shared
        /// runtime lease for an elevated take-over.
        /// </summary>
        internal void ReleaseSettingsOwner()
        {
            // After this, ClientSettings and SetPeerInformationSink throw, LocalId and
            // ResolveHubEndpoint return empty, and ApplyLanDiscovery retires discovery because a
            // null profile reads as disabled. StopAsync then has no lease instance to release.
            lock (gate)
            {
                runtimeLease = null;
                profile = null;
            }
            ManagedRuntimeLease.ReleaseSharedForElevatedTakeover();
        }

        /// <summary>
        /// Stops in this order: hub, LAN discovery, incoming host; then it disposes the bridge and
        /// policy, releases the lease, awaits the monitor and finally disposes the three owners.
        /// </summary>
        internal async Task StopAsync()
        {
            ManagedHubOwner currentHub;
            ManagedIncomingHostOwner currentIncoming;
            ManagedConnectionManagerBridge currentManager;
            ManagedHostPolicy currentPolicy;
            ManagedLanDiscoveryOwner currentLanDiscovery;
            ManagedRuntimeLease currentLease;
            Task currentMonitor;
            lock (gate)
            {
                // A second call returns at once, even while the first is still stopping.
                if (stopping)
                {
                    return;
                }
                stopping = true;
                currentHub = hub;
                hub = null;
                currentIncoming = incoming;
                incoming = null;
                currentManager = connectionManager;
                connectionManager = null;
                currentPolicy = policy;
                policy = null;
                currentLanDiscovery = lanDiscovery;
                lanDiscovery = null;
                profile = null;
                currentLease = runtimeLease;
                runtimeLease = null;
                currentMonitor = monitor;
                monitor = null;
            }

            // A failed stop is kept, so the owners after it are still released; the first failure
            // is rethrown at the end.
            Exception stopFailure = null;
            // Only the three owner stops are wrapped; a throwing Dispose or lease release escapes
            // directly and skips the steps after it.
            async Task StopOwnerAsync(Func<Task> stop)
            {
                try
                {
                    await stop().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    stopFailure = stopFailure ?? ex;
                }
            }
            if (currentHub != null)
            {
                // The hub stops before the incoming owner whose AcceptAsync it calls.
                await StopOwnerAsync(currentHub.StopAsync).ConfigureAwait(false);
            }
            if (currentLanDiscovery != null)
            {
                await StopOwnerAsync(currentLanDiscovery.StopAsync).ConfigureAwait(false);
            }
            if (currentIncoming != null)
            {
                await StopOwnerAsync(currentIncoming.StopAsync).ConfigureAwait(false);
            }
            currentManager?.Dispose();
            currentPolicy?.Dispose();
            if (currentLease != null)
            {
                await currentLease.ReleaseAsync().ConfigureAwait(false);
            }
            if (currentMonitor != null)
            {
                try
                {
                    await currentMonitor.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
            currentHub?.Dispose();
            currentLanDiscovery?.Dispose();
            currentIncoming?.Dispose();
            if (stopFailure != null)
            {
                // Rethrows the first stop failure with its original stack trace.
                ExceptionDispatchInfo.Capture(stopFailure).Throw();
            }
        }

        /// <summary>
        /// Starts or stops LAN discovery to match the current switch, using
        /// one profile snapshot taken under the runtime gate; a call resolved
        /// from a superseded snapshot does nothing.
        /// </summary>
        internal void ApplyLanDiscovery()
        {
            // Works in two locked phases. It reads the switch outside the lock, then applies the
            // result only if the profile is still the same instance.
            ManagedRuntimeProfile currentProfile;
            lock (gate)
            {
                if (stopping)
                {
                    return;
                }
                currentProfile = profile;
            }
            // A null profile, such as one cleared by ReleaseSettingsOwner, counts as disabled and
            // so retires any running discovery.
            var enabled = currentProfile != null
                && HostSessionPermissions.Enabled(
                    currentProfile,
                    "enable-lan-discovery");

            ManagedLanDiscoveryOwner retired = null;
            ManagedLanDiscoveryOwner starting = null;
            lock (gate)
            {
                // Only while this snapshot is still the live authority.
                if (stopping || !ReferenceEquals(profile, currentProfile))
                {
                    return;
                }
                if (enabled)
                {
                    // Enabling while discovery is already running does nothing, so repeated calls
                    // do not create a second owner.
                    if (lanDiscovery == null)
                    {
                        starting = new ManagedLanDiscoveryOwner(currentProfile);
                        lanDiscovery = starting;
                    }
                }
                else
                {
                    retired = lanDiscovery;
                    lanDiscovery = null;
                }
            }

            if (starting != null)
            {
                // Start runs outside the lock, after the new owner has been published in the
                // field.
                starting.Start();
                return;
            }
            if (retired == null)
            {
                return;
            }
            try
            {
                // Stop errors on a retired owner are ignored, and it is disposed anyway.
                retired.StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
            retired.Dispose();
        }

        public void Dispose()
        {
            // Blocks the caller until StopAsync finishes, so a stop failure is thrown from
            // Dispose.
            StopAsync().GetAwaiter().GetResult();
        }
    }
}
