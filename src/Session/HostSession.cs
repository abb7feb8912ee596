using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Hbb;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace DalraVio.Session
{
    /// <summary>
    /// Host side of a peer session, over the FrameChannel that IncomingPeerConnector secured. Each
    /// frame is one Hbb.Message.
    /// <list type="number">
    /// <item>Host -> controller: Hash { salt = the host's password salt, challenge = fresh random
    /// text, signature = Ed25519(identity secret key, SHA-256("dalravio-host"
    /// + FrameChannel.Binding + UTF-8 challenge)) }. The controller checks the signature with
    /// PeerConnection.PeerPublicKey (the key the hub vouches for) over its own
    /// Transport.Frames.Binding, and drops the link when it fails.</item>
    /// <item>Controller -> host: LoginRequest { my_id, my_name, version, option, file_transfer |
    /// port_forward, terminal, view_camera, hwid, password = SHA-256(LoginCredentials.SaltPassword(
    /// password, salt) + UTF-8 challenge), or empty to wait for a click on the host }.</item>
    /// <item>Host -> controller: LoginResponse { peer_info } when admitted, or LoginResponse
    /// { error } with "Wrong Password", "Password Required", "No Password Access", "Too many wrong
    /// password attempts" or the host's own refusal. An empty-password login in click mode gets no
    /// answer until the host user approves (then peer_info) or closes the link. The controller may
    /// send another LoginRequest (same challenge) after an error.</item>
    /// <item>After peer_info both sides exchange application messages; the host drops those it does
    /// not permit.</item>
    /// </list>
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly FrameChannel frames;
        private readonly HostAuthentication authentication;
        private readonly string challenge;
        private readonly Func<LoginRequest, CancellationToken, Task<string>> validateLogin;
        private readonly Func<LoginRequest, CancellationToken, Task<PeerInfo>> activate;
        private readonly SemaphoreSlim authGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource closed = new CancellationTokenSource();
        private Func<HostAuthenticationResult, LoginRequest, Task> authenticationChanged;
        private HostPermission permissions;
        private LoginRequest login;
        private volatile HostAuthenticationState state;
        private bool disposed;

        private HostSession(FrameChannel frames, HostAuthentication authentication, string challenge, HostPermission permissions,
            Func<LoginRequest, CancellationToken, Task<string>> validateLogin, Func<LoginRequest, CancellationToken, Task<PeerInfo>> activate)
        {
            this.frames = frames;
            this.authentication = authentication;
            this.challenge = challenge;
            this.permissions = permissions;
            this.validateLogin = validateLogin;
            this.activate = activate;
        }

        internal HostPermission Permissions { get { lock (closed) return permissions; } }

        /// <summary>
        /// Proves the host identity and sends the login challenge; the login itself is read by
        /// <see cref="RunAsync"/>.
        /// </summary>
        internal static async Task<HostSession> AcceptAsync(FrameChannel frames, string localId, byte[] secretKey, byte[] publicKey,
            HostAuthentication authentication, HostPermission permissions, Func<LoginRequest, CancellationToken, Task<string>> validateLogin,
            Func<LoginRequest, CancellationToken, Task<PeerInfo>> activate, Func<HostTrustedDevice, CancellationToken, Task> saveTrustedDevice,
            CancellationToken token)
        {
            if (frames?.Binding == null) throw new InvalidOperationException("The peer link is not secured.");
            if (secretKey == null || secretKey.Length < Ed25519.SecretKeySize) throw new ArgumentException("Identity key required.", nameof(secretKey));
            byte[] nonce = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            string challenge = Convert.ToBase64String(nonce);
            byte[] signature = new byte[Ed25519.SignatureSize];
            byte[] signed = SignedText(frames.Binding, challenge);
            Ed25519.Sign(secretKey, 0, signed, 0, signed.Length, signature, 0);
            var session = new HostSession(frames, authentication, challenge, permissions, validateLogin, activate);
            await frames.SendAsync(new Message
            {
                Hash = new Hash { Salt = authentication.Salt, Challenge = challenge, Signature = ByteString.CopyFrom(signature) }
            }, token).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// What the host signs: binds the identity proof to this link and challenge.
        /// </summary>
        internal static byte[] SignedText(byte[] binding, string challenge)
            => LinkKeys.Hash(Encoding.UTF8.GetBytes("dalravio-host"), binding, Encoding.UTF8.GetBytes(challenge));

        /// <summary>
        /// Reads the login and then the application messages until the controller closes the link
        /// or the token ends it.
        /// </summary>
        internal async Task RunAsync(Func<HostApplicationPacket, Task> receive, Func<HostAuthenticationResult, LoginRequest, Task> authenticationChanged,
            CancellationToken token)
        {
            this.authenticationChanged = authenticationChanged;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, closed.Token))
            {
                try
                {
                    while (true)
                    {
                        Message message = await frames.ReceiveAsync(Message.Parser, linked.Token).ConfigureAwait(false);
                        if (message == null) return;
                        if (state == HostAuthenticationState.Authorized && message.LoginRequest == null)
                            await receive(new HostApplicationPacket(this, message)).ConfigureAwait(false);
                        else if (message.LoginRequest != null) await LoginAsync(message.LoginRequest, linked.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            }
        }

        private Task LoginAsync(LoginRequest request, CancellationToken token) => UnderGateAsync(async () =>
        {
            if (state == HostAuthenticationState.Authorized) return;
            login = request.Clone();
            string refusal = await validateLogin(login, token).ConfigureAwait(false);
            HostAuthenticationResult result = string.IsNullOrEmpty(refusal)
                ? authentication.Check(login, challenge)
                : new HostAuthenticationResult(HostAuthenticationState.Refused, refusal, false);
            await ApplyAsync(result, token).ConfigureAwait(false);
        });

        /// <summary>
        /// Admits a login that waits for the host user (click approval, or after a refusal).
        /// </summary>
        internal Task ApproveAsync(CancellationToken token) => UnderGateAsync(async () =>
        {
            if (disposed) throw new ObjectDisposedException(nameof(HostSession));
            if (state == HostAuthenticationState.Authorized) return;
            if (login == null) throw new InvalidOperationException("No login to approve.");
            await ApplyAsync(new HostAuthenticationResult(HostAuthenticationState.Authorized, "", false), token).ConfigureAwait(false);
        });

        private async Task ApplyAsync(HostAuthenticationResult result, CancellationToken token)
        {
            var response = new LoginResponse();
            if (result.State == HostAuthenticationState.Authorized) response.PeerInfo = await activate(login, token).ConfigureAwait(false);
            else if (!string.IsNullOrEmpty(result.Error)) response.Error = result.Error;
            if (response.UnionCase != LoginResponse.UnionOneofCase.None)
                await frames.SendAsync(new Message { LoginResponse = response }, token).ConfigureAwait(false);
            state = result.State;
            Func<HostAuthenticationResult, LoginRequest, Task> changed = authenticationChanged;
            if (changed != null) await changed(result, login).ConfigureAwait(false);
        }

        private async Task UnderGateAsync(Func<Task> work)
        {
            await authGate.WaitAsync(closed.Token).ConfigureAwait(false);
            try { await work().ConfigureAwait(false); }
            finally { authGate.Release(); }
        }

        internal void SetPermission(HostPermission permission, bool enabled)
        {
            lock (closed) permissions = enabled ? permissions | permission : permissions & ~permission;
        }

        /// <summary>
        /// Throws unless the session is open, admitted and holds <paramref name="required"/>.
        /// </summary>
        internal void Demand(HostPermission required)
        {
            if (disposed) throw new ObjectDisposedException(nameof(HostSession));
            if (state != HostAuthenticationState.Authorized) throw new InvalidOperationException("The session is not authorized.");
            if ((Permissions & required) != required) throw new UnauthorizedAccessException("Permission " + required + " is off.");
        }

        internal Task SendAsync(Message message, HostPermission requiredPermission, CancellationToken token)
        {
            Demand(requiredPermission);
            return frames.SendAsync(message, token);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            closed.Cancel();
            frames.Dispose();
        }
    }

    /// <summary>One application message received on an admitted session.</summary>
    internal sealed class HostApplicationPacket
    {
        private readonly HostSession session;

        internal HostApplicationPacket(HostSession session, Message message)
        {
            this.session = session;
            Message = message;
        }

        internal Message Message { get; }

        /// <summary>
        /// Throws when the session is no longer admitted or lacks <paramref name="permission"/>
        /// now.
        /// </summary>
        internal void DemandCurrent(HostPermission permission) => session.Demand(permission);
    }
}
