using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Session
{
    /// <summary>
    /// Where and how to reach a peer (also the host's hub route for <see cref="HubRegistration"/>).
    /// </summary>
    internal sealed class PeerConnectOptions
    {
        internal string Hub { get; set; }
        /// <summary>The hub's Ed25519 public key, base64.</summary>
        internal string HubKey { get; set; }
        internal string LocalId { get; set; }
        internal string PeerId { get; set; }
        internal string Version { get; set; }
        internal bool ForceRelay { get; set; }
        internal ConnType ConnectionType { get; set; }
        /// <summary>
        /// How long to wait for the direct link before falling back to the relay.
        /// </summary>
        internal TimeSpan? PunchTimeout { get; set; }
        internal ProxySettings Proxy { get; set; }
        internal Action<string> StageTrace { get; set; }
    }

    /// <summary>
    /// An HTTP or SOCKS5 proxy ("host:port", "http://host:port" or "socks5://host:port").
    /// </summary>
    internal sealed class ProxySettings
    {
        internal string Endpoint { get; set; }
        internal string Username { get; set; }
        internal string Password { get; set; }
    }

    /// <summary>The encrypted framed link to a peer.</summary>
    internal sealed class PeerConnection : IDisposable
    {
        internal PeerConnection(SocketTransport transport, string route, string relayAddress, string relayName, byte[] peerPublicKey)
        {
            Transport = transport;
            Route = route;
            RelayAddress = relayAddress;
            RelayName = relayName;
            PeerPublicKey = peerPublicKey;
        }

        internal SocketTransport Transport { get; }
        /// <summary>"Direct" or "Relay".</summary>
        internal string Route { get; }
        internal string RelayAddress { get; }
        internal string RelayName { get; }
        /// <summary>
        /// The identity key the peer registered with the hub, as the hub vouches for it.
        /// </summary>
        internal byte[] PeerPublicKey { get; }

        public void Dispose() => Transport.Dispose();
    }

    /// <summary>
    /// The controller side of a link: asks the hub to reach the peer, waits for the peer's direct
    /// connection for the punch timeout, and otherwise (or when forced, or behind a proxy) meets it
    /// at the relay.
    /// </summary>
    internal static class PeerConnector
    {
        private static readonly TimeSpan DefaultPunchTimeout = TimeSpan.FromSeconds(5);

        internal static async Task<PeerConnection> ConnectAsync(PeerConnectOptions route, CancellationToken token)
        {
            if (route == null || string.IsNullOrWhiteSpace(route.PeerId)) throw new ArgumentException("Peer route required.");
            using (SocketTransport hub = await SocketTransport.ConnectHubAsync(route, token).ConfigureAwait(false))
            {
                bool relay = route.ForceRelay || route.Proxy != null;
                while (true)
                {
                    byte[] own = LinkKeys.NewPrivate();
                    TcpListener listener = relay ? null : new TcpListener(IPAddress.Any, 0);
                    try
                    {
                        listener?.Start();
                        await hub.Frames.SendAsync(new RendezvousMessage
                        {
                            PunchHoleRequest = new PunchHoleRequest
                            {
                                Id = route.PeerId.Trim(), LocalId = route.LocalId ?? "", ConnType = route.ConnectionType,
                                ForceRelay = relay, Pk = ByteString.CopyFrom(LinkKeys.Public(own)),
                                Port = listener == null ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port, Version = route.Version ?? ""
                            }
                        }, token).ConfigureAwait(false);
                        PunchHoleResponse answer = await SocketTransport.Within(SocketTransport.Timeout, token,
                            window => AnswerAsync(hub, window)).ConfigureAwait(false);
                        byte[] peer = answer.Pk.ToByteArray();
                        if (!relay)
                        {
                            route.StageTrace?.Invoke("punch-wait");
                            SocketTransport direct = await AcceptAsync(listener, own, peer, answer.Session,
                                route.PunchTimeout ?? DefaultPunchTimeout, token).ConfigureAwait(false);
                            if (direct != null) return new PeerConnection(direct, "Direct", "", "", answer.PeerPk.ToByteArray());
                            route.StageTrace?.Invoke("punch-timeout");
                            relay = true;
                            continue;
                        }
                        route.StageTrace?.Invoke("relay " + answer.RelayServer);
                        SocketTransport link = await SocketTransport.Within(SocketTransport.Timeout, token, async window =>
                        {
                            SocketTransport met = await SocketTransport.ConnectRelayAsync(answer.RelayServer, answer.Session,
                                route.Proxy, window).ConfigureAwait(false);
                            try { await LinkKeys.ConfirmAsync(met.Frames, own, peer, true, answer.Session, window).ConfigureAwait(false); }
                            catch { met.Dispose(); throw; }
                            return met;
                        }).ConfigureAwait(false);
                        return new PeerConnection(link, "Relay", answer.RelayServer, answer.RelayName, answer.PeerPk.ToByteArray());
                    }
                    finally { listener?.Stop(); }
                }
            }
        }

        private static async Task<PunchHoleResponse> AnswerAsync(SocketTransport hub, CancellationToken token)
        {
            while (true)
            {
                RendezvousMessage message = await hub.Frames.ReceiveAsync(RendezvousMessage.Parser, token).ConfigureAwait(false)
                    ?? throw new IOException("The hub closed the connection.");
                PunchHoleResponse answer = message.PunchHoleResponse;
                if (answer == null) continue;
                if (answer.Failure == PunchHoleResponse.Types.Failure.IdNotExist) throw new IOException("ID does not exist.");
                if (answer.Failure != PunchHoleResponse.Types.Failure.Ok) throw new IOException("Remote peer is offline.");
                return answer;
            }
        }

        /// <summary>
        /// The first connection that proves the session keys within <paramref name="wait"/>; null
        /// when none came.
        /// </summary>
        private static async Task<SocketTransport> AcceptAsync(TcpListener listener, byte[] own, byte[] peer, string session,
            TimeSpan wait, CancellationToken token)
        {
            // A zero punch timeout waits for no direct link at all.
            if (wait <= TimeSpan.Zero) return null;
            using (var window = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (window.Token.Register(listener.Stop))
            {
                window.CancelAfter(wait);
                while (true)
                {
                    SocketTransport link;
                    try { link = new SocketTransport(await listener.AcceptTcpClientAsync().ConfigureAwait(false)); }
                    catch (Exception) when (window.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                        return null;
                    }
                    try
                    {
                        await LinkKeys.ConfirmAsync(link.Frames, own, peer, true, session, window.Token).ConfigureAwait(false);
                        return link;
                    }
                    catch (Exception)
                    {
                        link.Dispose();
                        token.ThrowIfCancellationRequested();
                        if (window.IsCancellationRequested) return null;
                    }
                }
            }
        }
    }
}
