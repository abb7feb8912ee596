// Stand-in for the hub (rendezvous and relay) server. It registers IDs (a taken ID is refused),
// takes heartbeats, answers the UDP online query, hands a controller's request to the registered
// host, and relays a session when both sides meet it on its own port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using Google.Protobuf;
using Hbb;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace DalraVio.Hub
{
    public sealed class HubServer : IDisposable
    {
        private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(30);
        private readonly TcpListener listener;
        private readonly UdpClient udp;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object gate = new object();
        private readonly Dictionary<string, RegisterPk> ids = new Dictionary<string, RegisterPk>();
        private readonly Dictionary<string, Peer> online = new Dictionary<string, Peer>();
        private readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        private readonly Dictionary<string, TaskCompletionSource<TcpClient>[]> relays = new Dictionary<string, TaskCompletionSource<TcpClient>[]>();

        private HubServer(IPAddress address, int port, byte[] seed)
        {
            Seed = seed ?? new byte[Ed25519.SecretKeySize];
            if (seed == null) Ed25519.GeneratePrivateKey(new SecureRandom(), Seed);
            byte[] publicKey = new byte[Ed25519.PublicKeySize];
            Ed25519.GeneratePublicKey(Seed, 0, publicKey, 0);
            PublicKey = Convert.ToBase64String(publicKey);
            listener = new TcpListener(address, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            udp = new UdpClient(new IPEndPoint(address, Port));
        }

        /// <summary>The hub's Ed25519 signing seed.</summary>
        public byte[] Seed { get; }
        /// <summary>The hub's public key, base64: the program's "key" option.</summary>
        public string PublicKey { get; }
        public int Port { get; }
        public string Name { get; set; } = "Stand-in hub";

        /// <summary>Listens on TCP and UDP <paramref name="port"/> (0 = a free port).</summary>
        public static HubServer Start(IPAddress address, int port, byte[] seed = null)
        {
            var hub = new HubServer(address, port, seed);
            _ = hub.AcceptAsync();
            _ = hub.AnswerOnlineAsync();
            return hub;
        }

        private async Task AcceptAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (stop.IsCancellationRequested) { return; }
                catch (SocketException) { continue; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            Peer peer = null;
            try
            {
                using (client)
                {
                    var frames = new FrameChannel(client.GetStream());
                    RendezvousMessage first = await frames.ReceiveAsync(RendezvousMessage.Parser, stop.Token).ConfigureAwait(false);
                    if (first?.RequestRelay != null) { await RelayAsync(first.RequestRelay.Session, client).ConfigureAwait(false); return; }
                    if (first?.KeyExchange == null || first.KeyExchange.Keys.Count != 1) return;
                    byte[] own = LinkKeys.NewPrivate(), mine = LinkKeys.Public(own), theirs = first.KeyExchange.Keys[0].ToByteArray();
                    byte[] signed = LinkKeys.Hash(mine, theirs), signature = new byte[Ed25519.SignatureSize];
                    Ed25519.Sign(Seed, 0, signed, 0, signed.Length, signature, 0);
                    var answer = new KeyExchange();
                    answer.Keys.Add(ByteString.CopyFrom(mine));
                    answer.Keys.Add(ByteString.CopyFrom(signature));
                    await frames.SendAsync(new RendezvousMessage { KeyExchange = answer }, stop.Token).ConfigureAwait(false);
                    frames.Secure(LinkKeys.Secret(own, theirs, false), false);
                    peer = new Peer(frames, (IPEndPoint)client.Client.RemoteEndPoint, (IPEndPoint)client.Client.LocalEndPoint);
                    RendezvousMessage message;
                    while ((message = await frames.ReceiveAsync(RendezvousMessage.Parser, stop.Token).ConfigureAwait(false)) != null)
                        await HandleAsync(peer, message).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (gate) if (peer?.Id != null && online.TryGetValue(peer.Id, out Peer live) && live == peer) online.Remove(peer.Id);
            }
        }

        private async Task HandleAsync(Peer peer, RendezvousMessage message)
        {
            switch (message.UnionCase)
            {
                case RendezvousMessage.UnionOneofCase.RegisterPk:
                    RegisterPk register = message.RegisterPk;
                    bool taken;
                    lock (gate)
                    {
                        taken = ids.TryGetValue(register.Id, out RegisterPk known) && known.Uuid != register.Uuid;
                        if (!taken)
                        {
                            ids[register.Id] = register;
                            online[register.Id] = peer;
                            peer.Id = register.Id;
                            peer.Seen = DateTime.UtcNow;
                        }
                    }
                    var result = taken ? RegisterPkResponse.Types.Result.IdExists : RegisterPkResponse.Types.Result.Ok;
                    await peer.Frames.SendAsync(new RendezvousMessage { RegisterPkResponse = new RegisterPkResponse { Result = result } }, stop.Token).ConfigureAwait(false);
                    if (!taken) await peer.Frames.SendAsync(new RendezvousMessage { ConfigUpdate = new ConfigUpdate { HubDisplayName = Name } }, stop.Token).ConfigureAwait(false);
                    break;
                case RendezvousMessage.UnionOneofCase.RegisterPeer:
                    bool registered;
                    lock (gate) if (registered = peer.Id == message.RegisterPeer.Id) peer.Seen = DateTime.UtcNow;
                    if (!registered) await peer.Frames.SendAsync(new RendezvousMessage { RegisterPeerResponse = new RegisterPeerResponse { RequestPk = true } }, stop.Token).ConfigureAwait(false);
                    break;
                case RendezvousMessage.UnionOneofCase.PunchHoleRequest:
                    await ForwardAsync(peer, message.PunchHoleRequest).ConfigureAwait(false);
                    break;
                case RendezvousMessage.UnionOneofCase.PunchHoleSent:
                    Pending request;
                    lock (gate) if (pending.TryGetValue(message.PunchHoleSent.Session, out request) && request.Host == peer) pending.Remove(message.PunchHoleSent.Session); else request = null;
                    if (request == null) break;
                    await Quietly(request.Controller.Frames.SendAsync(new RendezvousMessage
                    {
                        PunchHoleResponse = new PunchHoleResponse
                        {
                            Pk = message.PunchHoleSent.Pk, PeerPk = request.HostKey, Session = request.Session, RelayName = Name,
                            RelayServer = request.Relay ? Format(request.Controller.Local) : ""
                        }
                    }, stop.Token)).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Hands the controller's request to the registered host, or answers why it can't.
        /// </summary>
        private async Task ForwardAsync(Peer controller, PunchHoleRequest request)
        {
            Peer host;
            PunchHoleResponse.Types.Failure failure = PunchHoleResponse.Types.Failure.Ok;
            var waiting = new Pending { Controller = controller, Session = Guid.NewGuid().ToString("N"), Relay = request.ForceRelay || request.Port == 0 };
            lock (gate)
            {
                if (!ids.TryGetValue(request.Id, out RegisterPk registered)) failure = PunchHoleResponse.Types.Failure.IdNotExist;
                else if (!IsOnline(request.Id)) failure = PunchHoleResponse.Types.Failure.Offline;
                else waiting.HostKey = registered.Pk;
                host = failure == PunchHoleResponse.Types.Failure.Ok ? online[request.Id] : null;
                if (host != null) pending[waiting.Session] = waiting;
                waiting.Host = host;
            }
            if (host == null)
            {
                await controller.Frames.SendAsync(new RendezvousMessage { PunchHoleResponse = new PunchHoleResponse { Failure = failure } }, stop.Token).ConfigureAwait(false);
                return;
            }
            var seen = new IPEndPoint(controller.Remote.Address, request.Port != 0 ? request.Port : controller.Remote.Port);
            await Quietly(host.Frames.SendAsync(new RendezvousMessage
            {
                PunchHole = new PunchHole
                {
                    SocketAddr = Format(seen), RelayServer = waiting.Relay ? Format(host.Local) : "", Session = waiting.Session,
                    Pk = request.Pk, Id = request.LocalId, ConnType = request.ConnType
                }
            }, stop.Token)).ConfigureAwait(false);
        }

        private bool IsOnline(string id) => online.TryGetValue(id, out Peer peer) && DateTime.UtcNow - peer.Seen < OnlineWindow;

        /// <summary>
        /// Pairs the two connections of a session and copies bytes both ways until one closes.
        /// </summary>
        private async Task RelayAsync(string session, TcpClient client)
        {
            TaskCompletionSource<TcpClient>[] pair;
            bool first;
            lock (gate)
            {
                first = !relays.TryGetValue(session, out pair);
                if (first) relays[session] = pair = new[] { new TaskCompletionSource<TcpClient>(), new TaskCompletionSource<TcpClient>() };
                else relays.Remove(session);
            }
            pair[first ? 0 : 1].TrySetResult(client);
            Task<TcpClient> partner = pair[first ? 1 : 0].Task;
            if (await Task.WhenAny(partner, Task.Delay(30000, stop.Token)).ConfigureAwait(false) != partner)
            {
                lock (gate) relays.Remove(session);
                return;
            }
            try
            {
                using (stop.Token.Register(client.Dispose))
                    await client.GetStream().CopyToAsync(partner.Result.GetStream(), 81920, stop.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
            partner.Result.Dispose();
        }

        private async Task AnswerOnlineAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult datagram = await udp.ReceiveAsync().ConfigureAwait(false);
                    OnlineRequest request = RendezvousMessage.Parser.ParseFrom(datagram.Buffer).OnlineRequest;
                    if (request == null) continue;
                    byte[] states = new byte[(request.Peers.Count + 7) / 8];
                    lock (gate)
                        for (int i = 0; i < request.Peers.Count; i++)
                            if (IsOnline(request.Peers[i])) states[i / 8] |= (byte)(0x80 >> (i % 8));
                    byte[] reply = new RendezvousMessage { OnlineResponse = new OnlineResponse { States = ByteString.CopyFrom(states) } }.ToByteArray();
                    await udp.SendAsync(reply, reply.Length, datagram.RemoteEndPoint).ConfigureAwait(false);
                }
                catch (Exception) when (!stop.IsCancellationRequested) { }
                catch (Exception) { return; }
            }
        }

        private static async Task Quietly(Task send)
        {
            try { await send.ConfigureAwait(false); }
            catch (Exception) { }
        }

        private static string Format(IPEndPoint endPoint)
        {
            IPAddress address = endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
            return address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]:" + endPoint.Port : address + ":" + endPoint.Port;
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
            udp.Dispose();
            lock (gate) foreach (Peer peer in online.Values) peer.Frames.Dispose();
        }

        private sealed class Peer
        {
            internal Peer(FrameChannel frames, IPEndPoint remote, IPEndPoint local) { Frames = frames; Remote = remote; Local = local; }
            internal FrameChannel Frames { get; }
            internal IPEndPoint Remote { get; }
            internal IPEndPoint Local { get; }
            internal string Id { get; set; }
            internal DateTime Seen { get; set; }
        }

        private sealed class Pending
        {
            internal Peer Controller, Host;
            internal string Session;
            internal bool Relay;
            internal ByteString HostKey;
        }
    }
}
