using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Hbb;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace DalraVio.Session
{
    internal enum ClientSessionState { AwaitingLogin, LoginSent, AwaitingSecondFactor, Authorized }

    /// <summary>
    /// Input sent for an input epoch the session has left (a new login, or the caller's own check).
    /// </summary>
    internal sealed class StaleSessionAuthorityException : InvalidOperationException
    {
        internal StaleSessionAuthorityException() : base("The session authority changed.") { }
    }

    /// <summary>
    /// The controller side of a peer session over a <see cref="PeerConnection"/>; speaks the
    /// handshake described in <see cref="HostSession"/>: checks the host's signed challenge, logs
    /// in, then carries application messages.
    /// </summary>
    internal sealed class ClientSession : IDisposable
    {
        private static long epochs;
        private readonly PeerConnection transport;
        private readonly LoginRequest profile;
        private readonly ConcurrentDictionary<PermissionInfo.Types.Permission, bool> permissions =
            new ConcurrentDictionary<PermissionInfo.Types.Permission, bool>();
        private readonly CancellationTokenSource closed = new CancellationTokenSource();
        private Hash challenge;
        private volatile ClientSessionState state;
        private long epoch;

        internal ClientSession(PeerConnection transport, LoginRequest profile)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.profile = profile?.Clone() ?? throw new ArgumentNullException(nameof(profile));
        }

        internal ClientSessionState State => state;

        /// <summary>Changes with every admission; 0 while the session is not admitted.</summary>
        internal ulong InputEpoch => state == ClientSessionState.Authorized ? (ulong)Interlocked.Read(ref epoch) : 0;

        /// <summary>
        /// What the peer last said about <paramref name="permission"/>; on until it says otherwise.
        /// </summary>
        internal bool IsPermissionEnabled(PermissionInfo.Types.Permission permission)
            => !permissions.TryGetValue(permission, out bool enabled) || enabled;

        /// <summary>
        /// Reads messages until the peer closes the link; login traffic updates the state before
        /// <paramref name="receive"/> sees it.
        /// </summary>
        internal async Task RunAsync(Func<Message, Task> receive, CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, closed.Token))
            {
                while (true)
                {
                    Message message = await NextAsync(linked.Token).ConfigureAwait(false);
                    if (message == null) return;
                    await receive(message).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs the login of a port-forward session; returns once the host admits it.
        /// </summary>
        internal async Task AuthenticateTunnelAsync(Func<Message, Task> onAuthMessage, CancellationToken token)
        {
            while (state != ClientSessionState.Authorized)
            {
                Message message = await NextAsync(token).ConfigureAwait(false) ?? throw new IOException("The peer closed the connection.");
                await onAuthMessage(message).ConfigureAwait(false);
            }
        }

        private async Task<Message> NextAsync(CancellationToken token)
        {
            Message message = await transport.Transport.Frames.ReceiveAsync(Message.Parser, token).ConfigureAwait(false);
            if (message == null) return null;
            if (message.Hash != null)
            {
                byte[] signed = HostSession.SignedText(transport.Transport.Frames.Binding, message.Hash.Challenge);
                byte[] signature = message.Hash.Signature.ToByteArray();
                if (transport.PeerPublicKey == null || transport.PeerPublicKey.Length != Ed25519.PublicKeySize
                    || signature.Length != Ed25519.SignatureSize
                    || !Ed25519.Verify(signature, 0, transport.PeerPublicKey, 0, signed, 0, signed.Length))
                    throw new InvalidDataException("The peer failed to prove its identity.");
                Volatile.Write(ref challenge, message.Hash.Clone());
                state = ClientSessionState.AwaitingLogin;
            }
            else if (message.LoginResponse != null)
            {
                if (message.LoginResponse.PeerInfo != null)
                {
                    Interlocked.Exchange(ref epoch, Interlocked.Increment(ref epochs));
                    state = ClientSessionState.Authorized;
                }
                else if (state != ClientSessionState.Authorized)
                    state = message.LoginResponse.Error == "2FA Required" || message.LoginResponse.Error == "Wrong 2FA Code"
                        ? ClientSessionState.AwaitingSecondFactor : ClientSessionState.AwaitingLogin;
            }
            else if (message.Misc?.PermissionInfo != null)
                permissions[message.Misc.PermissionInfo.Permission] = message.Misc.PermissionInfo.Enabled;
            return message;
        }

        /// <summary>
        /// Answers the challenge with the typed password, else the saved 32-byte digest, else
        /// nothing (wait for the host user).
        /// </summary>
        internal Task LoginAsync(string password, byte[] savedPasswordDigest, OSLogin osLogin, CancellationToken token)
        {
            Hash hash = Volatile.Read(ref challenge) ?? throw new InvalidOperationException("The peer has not sent its challenge.");
            LoginRequest login = profile.Clone();
            byte[] digest = !string.IsNullOrEmpty(password) ? LoginCredentials.SaltPassword(password, hash.Salt)
                : savedPasswordDigest != null && savedPasswordDigest.Length == 32 ? savedPasswordDigest : null;
            if (digest != null) login.Password = ByteString.CopyFrom(LinkKeys.Hash(digest, Encoding.UTF8.GetBytes(hash.Challenge)));
            if (osLogin != null) login.OsLogin = osLogin.Clone();
            state = ClientSessionState.LoginSent;
            return transport.Transport.Frames.SendAsync(new Message { LoginRequest = login }, token);
        }

        internal Task SendTwoFactorAsync(string code, byte[] deviceIdentity, CancellationToken token)
        {
            var answer = new Auth2FA { Code = code ?? "" };
            if (deviceIdentity != null) answer.Hwid = ByteString.CopyFrom(deviceIdentity);
            return transport.Transport.Frames.SendAsync(new Message { Auth2Fa = answer }, token);
        }

        internal Task SendAsync(Message message, CancellationToken token) => transport.Transport.Frames.SendAsync(message, token);

        internal Task SendAtEpochAsync(Message message, ulong expectedEpoch, CancellationToken token)
            => SendAtEpochAsync(message, expectedEpoch, null, token);

        /// <summary>
        /// Sends only while the session is admitted under <paramref name="expectedEpoch"/> and
        /// <paramref name="stillCurrent"/> agrees.
        /// </summary>
        internal Task SendAtEpochAsync(Message message, ulong expectedEpoch, Func<bool> stillCurrent, CancellationToken token)
        {
            if (state != ClientSessionState.Authorized) throw new UnauthorizedAccessException("The session is not admitted.");
            if (InputEpoch != expectedEpoch || (stillCurrent != null && !stillCurrent())) throw new StaleSessionAuthorityException();
            return SendAsync(message, token);
        }

        internal Task SendTunnelAsync(byte[] payload, CancellationToken token)
            => SendAsync(new Message { TunnelData = ByteString.CopyFrom(payload ?? Array.Empty<byte>()) }, token);

        /// <summary>The next bytes of the forwarded stream; null when the peer closed it.</summary>
        internal async Task<byte[]> ReceiveTunnelAsync(CancellationToken token)
        {
            while (true)
            {
                Message message = await NextAsync(token).ConfigureAwait(false);
                if (message == null) return null;
                if (message.UnionCase == Message.UnionOneofCase.TunnelData) return message.TunnelData.ToByteArray();
            }
        }

        public void Dispose()
        {
            if (closed.IsCancellationRequested) return;
            closed.Cancel();
            transport.Transport.Frames.Dispose();
        }
    }
}
