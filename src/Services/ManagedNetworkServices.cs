/*
 * Accepts incoming peer sessions and answers LAN discovery pings. ManagedIncomingHostOwner takes a
 * hub request, reserves one of 64 slots and connects the peer. It then runs authentication and a
 * host session, passing packets and authentication changes to the configured callbacks; a detached
 * observer releases the slot and forgets the task when the session ends. StopAsync cancels a
 * shared lifetime token and waits for the tracked sessions. ManagedLanDiscoveryOwner binds a UDP
 * port and answers protobuf "ping" discovery messages with a "pong" describing this machine. Each
 * owner's Dispose blocks on its StopAsync.
 */
using DalraVio.Session;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Callback set for one host owner; the owner's constructor rejects the configuration if any
    /// delegate is null, while Permissions is passed through unchecked.
    /// </summary>
    internal sealed class ManagedIncomingHostConfiguration
    {
        internal HostPermission Permissions { get; set; }
        internal Func<IPAddress, bool> AdmitAddress { get; set; }
        internal Func<Hbb.LoginRequest, CancellationToken, Task<string>> ValidateLogin { get; set; }
        internal Func<Hbb.LoginRequest, CancellationToken, Task<Hbb.PeerInfo>> Activate { get; set; }
        internal Func<HostTrustedDevice, CancellationToken, Task> SaveTrustedDevice { get; set; }
        internal Func<ManagedIncomingConnection, Task> Opened { get; set; }
        internal Func<ManagedIncomingConnection, HostApplicationPacket, Task> Receive { get; set; }
        internal Func<ManagedIncomingConnection, HostAuthenticationResult, Hbb.LoginRequest, Task> AuthenticationChanged { get; set; }
        internal Func<ManagedIncomingConnection, Task> Closed { get; set; }
    }

    internal sealed class ManagedIncomingHostOwner : IDisposable
    {
        /// <summary>
        /// Upper bound on concurrent sessions; the slots semaphore starts with this many free
        /// entries.
        /// </summary>
        private const int MaximumSessions = 64;
        private readonly ManagedRuntimeProfile runtime;
        private readonly ManagedHostPolicy policy;
        private readonly ManagedIncomingHostConfiguration configuration;
        private readonly object gate = new object();
        /// <summary>
        /// One limiter instance is handed to every HostAuthentication this owner creates, so its
        /// state spans all sessions rather than one connection.
        /// </summary>
        private readonly HostAttemptLimiter attempts = new HostAttemptLimiter(4096);
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly SemaphoreSlim slots = new SemaphoreSlim(MaximumSessions, MaximumSessions);
        /// <summary>
        /// Running session tasks, guarded by gate, kept so StopAsync can await them; ObserveAsync
        /// removes each one when it finishes.
        /// </summary>
        private readonly HashSet<Task> sessions = new HashSet<Task>();
        /// <summary>
        /// Set once under gate; AcceptAsync checks it before connecting and again before
        /// registering a session.
        /// </summary>
        private bool stopping;
        internal ManagedIncomingHostOwner(
            ManagedRuntimeProfile runtime, ManagedHostPolicy policy,
            ManagedIncomingHostConfiguration configuration)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            if (configuration.AdmitAddress == null || configuration.ValidateLogin == null
                || configuration.Activate == null || configuration.SaveTrustedDevice == null
                || configuration.Opened == null || configuration.Receive == null
                || configuration.AuthenticationChanged == null || configuration.Closed == null)
                throw new ArgumentException("Complete managed incoming host owners required.");
        }

        internal async Task AcceptAsync(HubIncomingRequest request, CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            lock (gate)
            {
                if (stopping)
                    throw new ObjectDisposedException(nameof(ManagedIncomingHostOwner));
            }
            // Either the caller's token or the owner's lifetime cancels the session; on success
            // RunAsync takes ownership and disposes this source, on failure the catch below does.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            var reserved = false;
            try
            {
                // A zero timeout makes this a non-blocking try: with all 64 slots taken, the 65th
                // request fails at once instead of queueing.
                if (!await slots.WaitAsync(0, linked.Token).ConfigureAwait(false))
                    throw new InvalidOperationException("Managed incoming session limit reached.");
                // Marks that a slot is held, so the catch releases it only when it was actually
                // acquired.
                reserved = true;
                var incoming = await IncomingPeerConnector.ConnectAsync(
                    request, configuration.Permissions, configuration.AdmitAddress,
                    linked.Token).ConfigureAwait(false);
                var session = RunAsync(incoming, linked);
                lock (gate)
                {
                    // Covers StopAsync running while the peer was connecting, after the snapshot
                    // of sessions was taken; lifetime is already cancelled by then.
                    if (stopping)
                    {
                        incoming.Dispose();
                        throw new ObjectDisposedException(nameof(ManagedIncomingHostOwner));
                    }
                    sessions.Add(session);
                }
                // Not awaited; on the success path the slot stays reserved until ObserveAsync
                // releases it when the session task ends.
                ObserveAsync(session);
            }
            catch
            {
                if (reserved) slots.Release();
                linked.Dispose();
                throw;
            }
        }

        private async Task RunAsync(
            IncomingPeerConnection incoming, CancellationTokenSource linked)
        {
            using (linked) using (incoming)
            {
                var token = linked.Token;
                // Working copies of the key pair, zeroed in the finally below whether the accept,
                // authentication or session succeeds or throws.
                var secret = runtime.CopySecretKey();
                var publicKey = runtime.CopyPublicKey();
                try
                {
                    using (var authentication = new HostAuthentication(
                        runtime.LocalId, incoming.RemoteEndPoint.Address,
                        policy.Credentials, attempts, policy.Approval,
                        null, false, null, false))
                    using (var host = await HostSession.AcceptAsync(
                        incoming.Transport.Frames, runtime.LocalId, secret, publicKey,
                        authentication, incoming.Permissions, configuration.ValidateLogin,
                        configuration.Activate, configuration.SaveTrustedDevice,
                        token).ConfigureAwait(false))
                    {
                        using (var connection = new ManagedIncomingConnection(
                            host, linked, incoming.Permissions, runtime, incoming.Route,
                            incoming.RelayAddress))
                        {
                            // Opened runs before the try, so if it throws, host.RunAsync never
                            // starts and Closed is not called for this connection.
                            await configuration.Opened(connection).ConfigureAwait(false);
                            try
                            {
                                await host.RunAsync(
                                    packet => configuration.Receive(connection, packet),
                                    (result, login) =>
                                    {
                                        // The connection's own authentication state is updated
                                        // before AuthenticationChanged runs, so the callback sees
                                        // the new result on the connection.
                                        connection.UpdateAuthentication(result, login);
                                        return configuration.AuthenticationChanged(
                                            connection, result, login);
                                    }, token).ConfigureAwait(false);
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                            catch (System.IO.IOException)
                            {
                            }
                            finally
                            {
                                // Runs after any end of the host loop; disposal and IO errors are
                                // swallowed above, while other exceptions still propagate to
                                // ObserveAsync once Closed completes.
                                await configuration.Closed(connection).ConfigureAwait(false);
                            }
                        }
                    }
                }
                finally
                {
                    Array.Clear(secret, 0, secret.Length);
                    Array.Clear(publicKey, 0, publicKey.Length);
                }
            }
        }

        /// <summary>
        /// Cancellation is swallowed only when the owner's lifetime was cancelled; a cancellation
        /// from the caller's token alone faults this task, which AcceptAsync does not await.
        /// </summary>
        private async Task ObserveAsync(Task session)
        {
            try
            {
                await session.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (System.IO.IOException)
            {
            }
            finally
            {
                // Runs exactly once per registered session, undoing both the registration and the
                // slot reservation.
                lock (gate) sessions.Remove(session);
                slots.Release();
            }
        }

        internal async Task StopAsync()
        {
            Task[] owned;
            lock (gate)
            {
                // Makes StopAsync idempotent; later calls return without waiting.
                if (stopping) return;
                stopping = true;
                // Cancelling and snapshotting inside the same lock as AcceptAsync's second check
                // means no session can be added after the snapshot.
                lifetime.Cancel();
                // A copy, because ObserveAsync removes entries from the set while this method
                // awaits.
                owned = new List<Task>(sessions).ToArray();
            }
            try
            {
                await Task.WhenAll(owned).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (System.IO.IOException)
            {
            }
            catch (AggregateException exception)
            {
                // Any inner exception other than these three is rethrown in a new
                // AggregateException from StopAsync.
                exception.Handle(inner =>
                    inner is OperationCanceledException
                    || inner is ObjectDisposedException
                    || inner is System.IO.IOException);
            }
        }

        public void Dispose()
        {
            // Blocks the calling thread until every tracked session has finished, then frees the
            // token source and semaphore.
            StopAsync().GetAwaiter().GetResult();
            lifetime.Dispose();
            slots.Dispose();
        }
    }

    internal sealed class ManagedLanDiscoveryOwner : IDisposable
    {
        /// <summary>
        /// UDP port the discovery listener binds on all IPv4 interfaces.
        /// </summary>
        internal const int Port = 21118;
        private readonly ManagedRuntimeProfile profile;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private UdpClient socket;
        private Task worker;

        internal ManagedLanDiscoveryOwner(ManagedRuntimeProfile profile)
        {
            this.profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        /// <summary>
        /// Returns false when the socket cannot be created or bound; the socket is disposed and no
        /// worker starts.
        /// </summary>
        internal bool Start()
        {
            try
            {
                socket = new UdpClient(AddressFamily.InterNetwork);
                socket.Client.SetSocketOption(
                    SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                worker = RunAsync();
                return true;
            }
            catch (SocketException)
            {
                socket?.Dispose();
                socket = null;
                return false;
            }
        }

        private async Task RunAsync()
        {
            // StopAsync cancels lifetime and then closes the socket, which makes the pending
            // receive throw into the filtered catches below.
            while (!lifetime.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException) when (lifetime.IsCancellationRequested)
                {
                    break;
                }
                catch (SocketException) when (lifetime.IsCancellationRequested)
                {
                    break;
                }
                // A reset reported by an earlier pong to a closed port ends only that receive.
                catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                // Empty or oversized datagrams are dropped without parsing.
                if (result.Buffer == null || result.Buffer.Length == 0
                    || result.Buffer.Length > 64 * 1024)
                    continue;
                try
                {
                    // Malformed payloads raise InvalidProtocolBufferException, caught below, so a
                    // bad datagram only skips that iteration.
                    var message = Hbb.RendezvousMessage.Parser.ParseFrom(result.Buffer);
                    var discovery = message.PeerDiscovery;
                    // Messages without a PeerDiscovery part give null here, which never equals
                    // "ping", so only pings, in any letter case, get a reply.
                    if (!string.Equals(
                        discovery?.Cmd, "ping", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var pong = new Hbb.PeerDiscovery
                    {
                        Cmd = "pong",
                        Id = profile.LocalId,
                        Username = Environment.UserName,
                        Hostname = Environment.MachineName,
                        Platform = "Windows"
                    };
                    var response = new Hbb.RendezvousMessage
                    {
                        PeerDiscovery = pong
                    }.ToByteArray();
                    // The pong goes back to the sender's endpoint; send failures while running are
                    // ignored and the loop continues.
                    await socket.SendAsync(
                        response, response.Length, result.RemoteEndPoint)
                        .ConfigureAwait(false);
                }
                catch (InvalidProtocolBufferException)
                {
                }
                catch (SocketException) when (!lifetime.IsCancellationRequested)
                {
                }
            }
        }

        internal async Task StopAsync()
        {
            // A second call returns at once without awaiting the worker.
            if (lifetime.IsCancellationRequested) return;
            lifetime.Cancel();
            socket?.Close();
            if (worker != null)
            {
                try
                {
                    // Exceptions from the worker other than these two propagate to the caller.
                    await worker.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        public void Dispose()
        {
            // The socket was already closed by StopAsync; Dispose releases it when Start had
            // created one.
            StopAsync().GetAwaiter().GetResult();
            socket?.Dispose();
            lifetime.Dispose();
        }
    }
}
