/*
 * Creates the configuration for an outgoing file-transfer session. After checking the peer ID, it
 * acquires a runtime lease, builds the route and a login request marked with FileTransfer, and
 * binds stored peer data through ManagedFileProfileBinding. The returned configuration carries the
 * lease. If anything after acquisition throws, the lease is disposed and the exception rethrown.
 */
using System;
using System.Threading.Tasks;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services;

internal static class ManagedOutgoingFileFactory
{
    internal static async Task<ManagedFileSessionConfiguration> CreateAsync(string? peerId, string? password, bool forceRelay)
    {
        if (string.IsNullOrWhiteSpace(peerId)) throw new ArgumentException("Peer ID required.", nameof(peerId));
        var lease = await ManagedRuntimeLease.AcquireAsync().ConfigureAwait(false);
        try
        {
            var runtime = lease.Profile;
            var route = ManagedOutgoingRoute.Create(runtime, peerId.Trim(), forceRelay);
            var machineUuid = runtime.CopyMachineUuid();
            var configuration = new ManagedFileSessionConfiguration
            {
                Connect = token => PeerConnector.ConnectAsync(route, token),
                Profile = new Hbb.LoginRequest
                {
                    Username = peerId.Trim(), MyId = runtime.LocalId,
                    MyName = OperatorIdentity.MachineUserName(), MyPlatform = "Windows",
                    Version = ClientProductInfo.Version, FileTransfer = new Hbb.FileTransfer()
                },
                Password = password ?? string.Empty, DeviceIdentity = machineUuid, RuntimeLifetime = lease
            };
            // Peer information reported later in the session is stored under this peer ID.
            configuration.SavePeerInformation = information => runtime.RememberPeerInformation(peerId, information);
            var identity = runtime.CaptureIdentitySnapshot();
            await ManagedFileProfileBinding.BindAsync(
                configuration, runtime.Owner, peerId.Trim(), identity.Keys,
                identity.Identity, runtime.AccountSid)
                .ConfigureAwait(false);
            return configuration;
        }
        catch { lease.Dispose(); throw; }
    }
}
