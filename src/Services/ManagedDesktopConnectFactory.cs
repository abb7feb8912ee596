/*
 * Builds the configuration for an outgoing desktop session to a peer. It holds the connection
 * route, the login profile sent to the peer, and the callbacks for video and other messages.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal static class ManagedDesktopConnectFactory
    {
        internal static ManagedDesktopSessionConfiguration Create(ManagedRuntimeProfile runtime, string peerId, string password, bool forceRelay, byte[] deviceIdentity, Func<VideoFrame, bool, CancellationToken, Task<bool>> video, Func<Message, CancellationToken, Task> other, TimeSpan? punchTimeout = null)
        {
            // A null password is allowed and becomes an empty string below.
            if (runtime == null || deviceIdentity == null || video == null || other == null)
                throw new ArgumentNullException();
            PeerConnectOptions route = ManagedOutgoingRoute.Create(runtime, peerId, forceRelay, punchTimeout);
            // The stage trace is attached only while logging is on.
            if (WpfClientLog.LoggingEnabled)
                route.StageTrace = stage => WpfClientLog.Info("WPF outgoing connect stages " + stage);
            // Connect reuses the same route on every call, each with its own token. The device
            // identity is copied, so later changes to the caller's array do not reach the
            // configuration.
            return new ManagedDesktopSessionConfiguration
            {
                Connect = token => PeerConnector.ConnectAsync(route, token),
                Profile = new LoginRequest { Username = peerId.Trim(), MyId = runtime.LocalId, MyName = OperatorIdentity.MachineUserName(), MyPlatform = "Windows", Version = ClientProductInfo.Version },
                Password = password ?? "",
                DeviceIdentity = (byte[])deviceIdentity.Clone(),
                Video = video,
                ReceiveOther = other
            };
        }
    }
}
