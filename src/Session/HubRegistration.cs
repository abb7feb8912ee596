using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Hbb;

namespace DalraVio.Session
{
    /// <summary>
    /// The host's registration with the hub: registers the ID and key, sends heartbeats, and
    /// receives incoming requests.
    /// </summary>
    internal sealed class HubRegistration : IDisposable
    {
        private readonly SocketTransport hub;
        private readonly RegisterPk request;

        private HubRegistration(SocketTransport hub, RegisterPk request, ProxySettings proxy)
        {
            this.hub = hub;
            this.request = request;
            Proxy = proxy;
        }

        internal bool Confirmed { get; private set; }
        internal RegisterPkResponse.Types.Result RegistrationResult { get; private set; }
        internal Action<ConfigUpdate> ConfigUpdate { get; set; }
        internal Action<string?> ReconfirmationTrace { get; set; }
        internal Action<string> RegistrationReplyTrace { get; set; }
        /// <summary>The proxy the host also uses to reach relays.</summary>
        internal ProxySettings Proxy { get; }

        /// <summary>Connects, sends <paramref name="request"/> and waits for the hub's
        /// answer.</summary>
        /// <exception cref="HubRegistrationRejectedException">The hub refused the registration
        /// (e.g. the ID is taken).</exception>
        internal static async Task<HubRegistration> ConnectAsync(PeerConnectOptions route, RegisterPk request, CancellationToken token)
        {
            SocketTransport hub = await SocketTransport.ConnectHubAsync(route, token).ConfigureAwait(false);
            var registration = new HubRegistration(hub, request, route.Proxy);
            try
            {
                await hub.Frames.SendAsync(new RendezvousMessage { RegisterPk = request }, token).ConfigureAwait(false);
                RendezvousMessage reply = await SocketTransport.Within(SocketTransport.Timeout, token,
                    window => hub.Frames.ReceiveAsync(RendezvousMessage.Parser, window)).ConfigureAwait(false);
                if (reply?.RegisterPkResponse == null) throw new InvalidDataException("The hub did not answer the registration.");
                registration.Accept(reply.RegisterPkResponse);
                return registration;
            }
            catch { registration.Dispose(); throw; }
        }

        private void Accept(RegisterPkResponse reply)
        {
            RegistrationResult = reply.Result;
            Confirmed = reply.Result == RegisterPkResponse.Types.Result.Ok;
            if (!Confirmed) throw new HubRegistrationRejectedException(reply.Result);
        }

        internal Task SendPeerHeartbeatAsync(CancellationToken token)
            => hub.Frames.SendAsync(new RendezvousMessage { RegisterPeer = new RegisterPeer { Id = request.Id } }, token);

        internal Task SendAsync(RendezvousMessage message, CancellationToken token) => hub.Frames.SendAsync(message, token);

        /// <summary>
        /// The next incoming connection request; hub notices on the way are applied. Null when the
        /// hub closed.
        /// </summary>
        internal async Task<HubIncomingRequest> ReceiveIncomingAsync(CancellationToken token)
        {
            while (true)
            {
                RendezvousMessage message = await hub.Frames.ReceiveAsync(RendezvousMessage.Parser, token).ConfigureAwait(false);
                if (message == null) return null;
                switch (message.UnionCase)
                {
                    case RendezvousMessage.UnionOneofCase.PunchHole:
                        return new HubIncomingRequest(this, message.PunchHole);
                    case RendezvousMessage.UnionOneofCase.ConfigUpdate:
                        ConfigUpdate?.Invoke(message.ConfigUpdate);
                        break;
                    case RendezvousMessage.UnionOneofCase.RegisterPeerResponse when message.RegisterPeerResponse.RequestPk:
                        Confirmed = false;
                        ReconfirmationTrace?.Invoke("received");
                        await hub.Frames.SendAsync(new RendezvousMessage { RegisterPk = request }, token).ConfigureAwait(false);
                        break;
                    case RendezvousMessage.UnionOneofCase.RegisterPkResponse:
                        RegistrationReplyTrace?.Invoke("hub registration reply result=" + message.RegisterPkResponse.Result);
                        Accept(message.RegisterPkResponse);
                        ReconfirmationTrace?.Invoke("confirmed");
                        break;
                }
            }
        }

        public void Dispose() => hub.Dispose();
    }

    /// <summary>
    /// The hub refused the registration. An I/O failure, so the hub owner retries it like one once
    /// it stops replacing the ID.
    /// </summary>
    internal sealed class HubRegistrationRejectedException : IOException
    {
        internal HubRegistrationRejectedException(RegisterPkResponse.Types.Result result)
            : base("The hub refused the registration: " + result + ".")
        {
            Result = result;
        }

        internal RegisterPkResponse.Types.Result Result { get; }
    }

    /// <summary>A controller's request, handed by the hub, to open a link to this host.</summary>
    internal sealed class HubIncomingRequest
    {
        internal HubIncomingRequest(HubRegistration registration, PunchHole hole)
        {
            Registration = registration;
            Hole = hole;
        }

        internal HubRegistration Registration { get; }
        internal PunchHole Hole { get; }
    }
}
