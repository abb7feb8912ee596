using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using DalraVio.Settings;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedRdpTunnelOwner : IDisposable
    {
        /// <summary>
        /// Caps concurrent tunneled sessions; the same number sizes both the slot semaphore and the
        /// listener backlog.
        /// </summary>
        private const int MaximumConnections = 16;
        private readonly string peerId;
        private readonly string password;
        private readonly bool forceRelay;
        /// <summary>
        /// Cancelled only by StopAsync; the accept, connect, login and copy steps all observe this
        /// token, so cancelling it winds down the whole owner.
        /// </summary>
        private readonly CancellationTokenSource lifetime =
            new CancellationTokenSource();
        /// <summary>
        /// A slot is taken in the accept loop and given back only by ObserveConnectionAsync when
        /// that connection's task finishes.
        /// </summary>
        private readonly SemaphoreSlim slots =
            new SemaphoreSlim(MaximumConnections, MaximumConnections);
        /// <summary>
        /// Guards disposed, accepting and the connections set, which the accept loop, the observers
        /// and StopAsync reach from different threads.
        /// </summary>
        private readonly object gate = new object();
        private readonly HashSet<Task> connections = new HashSet<Task>();
        private ManagedRuntimeLease lease;
        private TcpListener listener;
        private Task accepting;
        private bool disposed;

        /// <summary>
        /// Carries readiness, rejection, connect and failure messages; Emit swallows handler
        /// exceptions, so a throwing subscriber does not stop the accept loop or a connection.
        /// </summary>
        internal event Action<string> StatusChanged;
        /// <summary>
        /// Zero until StartAsync binds the listener; LaunchClient treats any value below 1 as not
        /// ready.
        /// </summary>
        internal int LocalPort { get; private set; }

        internal ManagedRdpTunnelOwner(string peerId, string password,
            bool forceRelay)
        {
            if (string.IsNullOrWhiteSpace(peerId))
            {
                throw new ArgumentException("Peer ID required.", "peerId");
            }

            this.peerId = peerId.Trim();
            // An empty password later means the login relies on the password saved for this peer.
            this.password = password ?? string.Empty;
            this.forceRelay = forceRelay;
        }

        internal async Task StartAsync()
        {
            lock (gate)
            {
                // Rejects a second start and any start after StopAsync has set disposed.
                if (disposed || accepting != null)
                {
                    throw new InvalidOperationException(
                        "RDP tunnel owner already started or stopped.");
                }
            }

            // Taken before the listener starts, because every connection reads lease.Profile.
            lease = await ManagedRuntimeLease.AcquireAsync().ConfigureAwait(false);
            try
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start(MaximumConnections);
                LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                accepting = AcceptLoopAsync();
                Emit("RDP-туннель готов на 127.0.0.1:" + LocalPort + ".");
            }
            catch (Exception ex)
            {
                // The original failure is captured so cleanup can run and the failure is still
                // rethrown with its stack trace; a cleanup error is only attached under
                // CleanupError in the exception's Data. Cleanup goes through StopAsync, which
                // marks the owner disposed.
                ExceptionDispatchInfo dispatch =
                    ExceptionDispatchInfo.Capture(ex);
                try
                {
                    await StopAsync().ConfigureAwait(false);
                }
                catch (Exception cleanup)
                {
                    dispatch.SourceException.Data["CleanupError"] = cleanup
                        .Message;
                }
                dispatch.Throw();
                throw;
            }
        }

        internal void LaunchClient()
        {
            int port = LocalPort;
            if (port < 1)
            {
                throw new InvalidOperationException("RDP tunnel is not ready.");
            }

            // Launches the Windows Remote Desktop client aimed at the tunnel; the process is
            // neither tracked nor awaited.
            Process.Start(new ProcessStartInfo(
                "mstsc.exe", "/v:127.0.0.1:" + port)
            {
                UseShellExecute = false
            });
        }

        private async Task AcceptLoopAsync()
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    TcpClient local;
                    // The accept call takes no token, so this registration stops the listener on
                    // cancellation to break a pending accept; the registration is dropped after
                    // each accept.
                    using (CancellationTokenRegistration _ =
                        lifetime.Token.Register(delegate
                        {
                            try { listener.Stop(); } catch { }
                        }))
                    {
                        local = await listener.AcceptTcpClientAsync()
                            .ConfigureAwait(false);
                    }

                    // A zero timeout means that when all 16 slots are busy the new socket is
                    // closed at once instead of waiting.
                    if (!await slots.WaitAsync(0, lifetime.Token)
                        .ConfigureAwait(false))
                    {
                        local.Dispose();
                        Emit("Отклонено подключение: достигнут предел "
                            + "RDP-сессий.");
                        continue;
                    }

                    // Added under the lock so StopAsync's snapshot can include it; the observer
                    // task is not awaited because it frees the slot and removes the entry itself.
                    Task connection = RunConnectionAsync(local);
                    lock (gate)
                    {
                        connections.Add(connection);
                    }
                    ObserveConnectionAsync(connection);
                }
            }
            catch (ObjectDisposedException)
                when (lifetime.IsCancellationRequested) { }
            catch (SocketException) when (lifetime.IsCancellationRequested) { }
            catch (OperationCanceledException)
                when (lifetime.IsCancellationRequested) { }
        }

        /// <summary>
        /// Reports a faulted connection, then removes its task and returns its slot in a finally,
        /// so the slot comes back whether the connection ends normally or fails.
        /// </summary>
        private async Task ObserveConnectionAsync(Task connection)
        {
            try
            {
                await connection.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Emit("RDP-туннель завершён: " + ex.Message);
            }
            finally
            {
                lock (gate)
                {
                    connections.Remove(connection);
                }
                slots.Release();
            }
        }

        /// <summary>
        /// Handles one local socket from accept to close; the machine UUID and saved password
        /// arrays are zeroed in the finally however the connection ends.
        /// </summary>
        private async Task RunConnectionAsync(TcpClient local)
        {
            using (local)
            {
                // Disables Nagle batching so small interactive RDP packets are sent without delay.
                local.NoDelay = true;
                ManagedRuntimeProfile runtime = lease.Profile;
                PeerConnectOptions route = ManagedOutgoingRoute.Create(
                    runtime, peerId, forceRelay);
                route.ConnectionType = ConnType.Rdp;
                byte[] machine = runtime.CopyMachineUuid();
                byte[] saved = null;
                // One snapshot of keys and identity is used both to read the saved password and to
                // save a new one, so the two steps use the same keys and identity.
                ManagedRuntimeProfile.IdentitySnapshot context =
                    runtime.CaptureIdentitySnapshot();
                SettingsDocument settings =
                    await ManagedPeerProfileBinding.LoadAsync(
                        runtime.Owner, peerId).ConfigureAwait(false);

                try
                {
                    LoginRequest profile = new LoginRequest
                    {
                        Username = peerId,
                        MyId = runtime.LocalId,
                        MyName = OperatorIdentity.MachineUserName(),
                        MyPlatform = "Windows",
                        Version = ClientProductInfo.Version,
                        PortForward = new PortForward { Host = "RDP", Port = 0 }
                    };
                    ManagedPeerProfileBinding.ApplyLogin(profile, machine,
                        settings, context.Keys, context.Identity,
                        runtime.AccountSid);
                    // Null or empty when nothing is stored; with no typed password, a missing
                    // saved value ends the handshake with an error.
                    saved = ManagedPeerProfileBinding.ReadPassword(
                        settings, context.Keys, context.Identity,
                        runtime.AccountSid);

                    using (PeerConnection remote =
                        await PeerConnector.ConnectAsync(route, lifetime.Token)
                            .ConfigureAwait(false))
                    using (ClientSession session =
                        new ClientSession(remote, profile))
                    {
                        Hash challenge = null;
                        // The callback runs per handshake message: a Hash message carries the salt
                        // challenge and triggers the login, while a login error or a 2FA request
                        // aborts the tunnel, since 2FA cannot be answered from here.
                        await session.AuthenticateTunnelAsync(async message =>
                        {
                            if (message.Hash != null)
                            {
                                // Cloned so its salt is still available after the handshake for
                                // saving the password.
                                challenge = message.Hash.Clone();
                                if (password.Length == 0)
                                {
                                    if (saved == null || saved.Length == 0)
                                    {
                                        throw new InvalidOperationException(
                                            "Для RDP-туннеля требуется пароль "
                                            + "DalraVio.");
                                    }
                                }
                                // A typed password is passed along with any saved value; an empty
                                // one is sent as null so only the saved value is used.
                                await session.LoginAsync(
                                    password.Length == 0 ? null : password,
                                    saved, null, lifetime.Token)
                                    .ConfigureAwait(false);
                            }
                            else
                            {
                                if (message.LoginResponse?.UnionCase ==
                                    LoginResponse.UnionOneofCase.Error)
                                {
                                    throw new InvalidOperationException(
                                        message.LoginResponse.Error);
                                }
                                if (message.Auth2Fa != null)
                                {
                                    throw new InvalidOperationException(
                                        "RDP-туннель требует подтверждения 2FA "
                                        + "в обычном сеансе.");
                                }
                            }
                        }, lifetime.Token).ConfigureAwait(false);

                        // Only a typed password that met a salt challenge is stored, and only once
                        // the handshake returns without error; the digest buffer is zeroed even if
                        // saving throws.
                        if (password.Length != 0 && challenge != null)
                        {
                            byte[] digest = LoginCredentials.SaltPassword(
                                password, challenge.Salt);
                            try
                            {
                                await ManagedPeerProfileBinding.SavePasswordAsync(
                                    runtime.Owner, peerId, context.Keys,
                                    context.Identity, runtime.AccountSid,
                                    digest).ConfigureAwait(false);
                            }
                            finally { Array.Clear(digest, 0, digest.Length); }
                        }

            Emit("RDP-клиент подключён через " + remote.Route + ".");
            // A linked source lets this connection end on its own while owner shutdown still
            // cancels it; its registration closes the local socket so reads blocked on it also
            // end.
            using (CancellationTokenSource connectionLifetime =
                CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token))
            using (CancellationTokenRegistration __ =
                        connectionLifetime.Token.Register(delegate
            {
                try { local.Close(); } catch { }
            }))
            {
                NetworkStream stream = local.GetStream();
                Task toRemote = CopyLocalToRemoteAsync(stream, session,
                    connectionLifetime.Token);
                Task toLocal = CopyRemoteToLocalAsync(session, stream,
                    connectionLifetime.Token);
                // Whichever direction stops first ends the session: when mstsc closes, the local
                // read returns 0, and cancelling plus closing the socket then stops the other
                // copy.
                await Task.WhenAny(toRemote, toLocal).ConfigureAwait(false);
                connectionLifetime.Cancel();
                try { local.Close(); } catch { }
                try
                {
                    // Cancellation, disposal and IO errors are ignored only once the connection
                    // was cancelled; any other fault propagates to ObserveConnectionAsync.
                    await Task.WhenAll(toRemote, toLocal)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (connectionLifetime.IsCancellationRequested) { }
                catch (ObjectDisposedException)
                    when (connectionLifetime.IsCancellationRequested) { }
                catch (System.IO.IOException)
                    when (connectionLifetime.IsCancellationRequested) { }
            }
                    }
                }
                finally
                {
                    Array.Clear(machine, 0, machine.Length);
                    if (saved != null)
                    {
                        Array.Clear(saved, 0, saved.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Reads up to 64 KB at a time and sends a copy sized to the bytes read, so the buffer can
        /// be reused by the next read; a read of 0 means the local client closed.
        /// </summary>
        private static async Task CopyLocalToRemoteAsync(NetworkStream local,
            ClientSession remote, CancellationToken token)
        {
            byte[] buffer = new byte[64 * 1024];
            while (true)
            {
                int read = await local.ReadAsync(buffer, 0, buffer.Length,
                    token).ConfigureAwait(false);
                if (read == 0)
                {
                    return;
                }
                byte[] exact = new byte[read];
                Buffer.BlockCopy(buffer, 0, exact, 0, read);
                await remote.SendTunnelAsync(exact, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A null payload marks the end of the remote tunnel and stops the copy; empty payloads are
        /// skipped rather than written.
        /// </summary>
        private static async Task CopyRemoteToLocalAsync(ClientSession remote,
            NetworkStream local, CancellationToken token)
        {
            while (true)
            {
                byte[] payload = await remote.ReceiveTunnelAsync(token)
                    .ConfigureAwait(false);
                if (payload == null)
                {
                    return;
                }
                if (payload.Length != 0)
                {
                    await local.WriteAsync(payload, 0, payload.Length, token)
                        .ConfigureAwait(false);
                }
            }
        }

        private void Emit(string value)
        {
            try
            {
                Action<string> method = StatusChanged;
                if (method != null)
                {
                    method(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the first call does the work; later calls return at once. Cancellation, listener
        /// stop and the snapshot of the accept task, live connections and lease happen under the
        /// lock, but waiting happens outside it, because finishing connections take the same lock
        /// to remove themselves.
        /// </summary>
        internal async Task StopAsync()
        {
            Task current;
            Task[] active;
            ManagedRuntimeLease currentLease;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                lifetime.Cancel();
                try { listener?.Stop(); } catch { }
                current = accepting;
                // Copied so observers can keep removing entries from the set while this method
                // waits.
                active = new List<Task>(connections).ToArray();
                currentLease = lease;
                lease = null;
            }

            if (current != null)
            {
                try { await current.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            try
            {
                // Other connection faults are swallowed here because ObserveConnectionAsync has
                // already reported them.
                await Task.WhenAll(active).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (System.IO.IOException) { }
            // Other connection faults were already reported by ObserveConnectionAsync.
            catch (Exception) { }
            // Released last, after every snapshotted connection that used the profile has ended.
            if (currentLease != null)
            {
                await currentLease.ReleaseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Blocks on StopAsync before disposing the token source and semaphore that the loop and
        /// connections use.
        /// </summary>
        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
            lifetime.Dispose();
            slots.Dispose();
        }
    }
}
