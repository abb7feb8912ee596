using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Session
{
    /// <summary>
    /// The host side of a link: answers the hub with this side's key, then connects to the
    /// controller directly or meets it at the relay the hub named.
    /// </summary>
    internal static class IncomingPeerConnector
    {
        internal static async Task<IncomingPeerConnection> ConnectAsync(HubIncomingRequest request, HostPermission permissions,
            Func<IPAddress, bool> admitAddress, CancellationToken token)
        {
            PunchHole hole = request?.Hole ?? throw new ArgumentNullException(nameof(request));
            SocketTransport.ParseEndpoint(hole.SocketAddr, 0, out string host, out int port);
            var remote = new IPEndPoint(IPAddress.Parse(host), port);
            if (!admitAddress(remote.Address)) throw new UnauthorizedAccessException("Incoming address refused: " + remote.Address);
            byte[] own = LinkKeys.NewPrivate();
            await request.Registration.SendAsync(new RendezvousMessage
            {
                PunchHoleSent = new PunchHoleSent { Session = hole.Session, Pk = ByteString.CopyFrom(LinkKeys.Public(own)) }
            }, token).ConfigureAwait(false);
            bool relay = hole.RelayServer.Length != 0;
            SocketTransport link = await SocketTransport.Within(SocketTransport.Timeout, token, async window =>
            {
                SocketTransport met = relay
                    ? await SocketTransport.ConnectRelayAsync(hole.RelayServer, hole.Session, request.Registration.Proxy, window).ConfigureAwait(false)
                    : await SocketTransport.ConnectAsync(hole.SocketAddr, 0, null, window).ConfigureAwait(false);
                try { await LinkKeys.ConfirmAsync(met.Frames, own, hole.Pk.ToByteArray(), false, hole.Session, window).ConfigureAwait(false); }
                catch { met.Dispose(); throw; }
                return met;
            }).ConfigureAwait(false);
            return new IncomingPeerConnection(remote, link, permissions, relay ? "Relay" : "Direct", relay ? hole.RelayServer : "");
        }
    }

    /// <summary>An incoming link; <see cref="Transport"/>'s frames are encrypted.</summary>
    internal sealed class IncomingPeerConnection : IDisposable
    {
        internal IncomingPeerConnection(IPEndPoint remoteEndPoint, SocketTransport transport, HostPermission permissions,
            string route, string relayAddress)
        {
            RemoteEndPoint = remoteEndPoint;
            Transport = transport;
            Permissions = permissions;
            Route = route;
            RelayAddress = relayAddress;
        }

        /// <summary>The controller's address as the hub saw it.</summary>
        internal IPEndPoint RemoteEndPoint { get; }
        internal SocketTransport Transport { get; }
        internal HostPermission Permissions { get; }
        internal string Route { get; }
        internal string RelayAddress { get; }

        public void Dispose() => Transport.Dispose();
    }
}
