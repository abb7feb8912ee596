using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hbb;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace DalraVio.Session
{
    /// <summary>One TCP connection carrying <see cref="FrameChannel"/> frames.</summary>
    internal sealed class SocketTransport : IDisposable
    {
        internal const int HubPort = 1314;
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly TcpClient client;

        internal SocketTransport(TcpClient client)
        {
            this.client = client;
            Frames = new FrameChannel(client.GetStream());
        }

        internal FrameChannel Frames { get; }

        /// <summary>Splits "host", "host:port", "[v6]:port" or a bare IPv6 address.</summary>
        internal static void ParseEndpoint(string endpoint, int defaultPort, out string host, out int port)
        {
            string text = (endpoint ?? string.Empty).Trim();
            int scheme = text.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) text = text.Substring(scheme + 3).TrimEnd('/');
            host = text;
            port = defaultPort;
            int colon = text.LastIndexOf(':');
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                int close = text.IndexOf(']');
                if (close < 0) throw new FormatException("Bad endpoint: " + endpoint);
                host = text.Substring(1, close - 1);
                if (close + 1 < text.Length && text[close + 1] != ':') throw new FormatException("Bad endpoint: " + endpoint);
                colon = close + 1 < text.Length ? close + 1 : -1;
            }
            else if (colon >= 0 && text.IndexOf(':') == colon) host = text.Substring(0, colon);
            else colon = -1;
            if (colon >= 0 && (!int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1 || port > 65535))
                throw new FormatException("Bad endpoint port: " + endpoint);
            if (host.Length == 0) throw new FormatException("Bad endpoint: " + endpoint);
        }

        /// <summary>
        /// Runs <paramref name="work"/> with a deadline; running out of time is a
        /// <see cref="TimeoutException"/>.
        /// </summary>
        internal static async Task<T> Within<T>(TimeSpan limit, CancellationToken token, Func<CancellationToken, Task<T>> work)
        {
            using (var window = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                window.CancelAfter(limit);
                try { return await work(window.Token).ConfigureAwait(false); }
                catch (Exception error) when (window.IsCancellationRequested && !token.IsCancellationRequested
                    && !(error is InvalidDataException))
                {
                    throw new TimeoutException("No answer within " + limit.TotalSeconds + " s.", error);
                }
            }
        }

        internal static async Task<SocketTransport> ConnectAsync(string endpoint, int defaultPort, ProxySettings proxy,
            CancellationToken token)
        {
            ParseEndpoint(endpoint, defaultPort, out string host, out int port);
            bool proxied = proxy != null && !string.IsNullOrWhiteSpace(proxy.Endpoint);
            string proxyHost = host, scheme = "";
            int proxyPort = port;
            if (proxied)
            {
                int mark = proxy.Endpoint.IndexOf("://", StringComparison.Ordinal);
                scheme = mark < 0 ? "http" : proxy.Endpoint.Substring(0, mark).ToLowerInvariant();
                ParseEndpoint(proxy.Endpoint, 1080, out proxyHost, out proxyPort);
            }
            var client = new TcpClient { NoDelay = true };
            try
            {
                using (token.Register(client.Dispose))
                {
                    await client.ConnectAsync(proxyHost, proxyPort).ConfigureAwait(false);
                    if (proxied) await Tunnel(client.GetStream(), scheme, host, port, proxy).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                return new SocketTransport(client);
            }
            catch
            {
                client.Dispose();
                token.ThrowIfCancellationRequested();
                throw;
            }
        }

        /// <summary>Opens a tunnel through an HTTP (CONNECT) or SOCKS5 proxy.</summary>
        private static async Task Tunnel(NetworkStream stream, string scheme, string host, int port, ProxySettings proxy)
        {
            string user = proxy.Username ?? "", password = proxy.Password ?? "";
            if (scheme.StartsWith("socks", StringComparison.Ordinal))
            {
                bool login = user.Length != 0;
                await stream.WriteAsync(new byte[] { 5, 1, (byte)(login ? 2 : 0) }, 0, 3).ConfigureAwait(false);
                byte[] reply = await Read(stream, 2).ConfigureAwait(false);
                if (reply[1] == 2 && login)
                {
                    byte[] u = Encoding.UTF8.GetBytes(user), p = Encoding.UTF8.GetBytes(password);
                    byte[] auth = new byte[3 + u.Length + p.Length];
                    auth[0] = 1; auth[1] = (byte)u.Length; u.CopyTo(auth, 2); auth[2 + u.Length] = (byte)p.Length; p.CopyTo(auth, 3 + u.Length);
                    await stream.WriteAsync(auth, 0, auth.Length).ConfigureAwait(false);
                    if ((await Read(stream, 2).ConfigureAwait(false))[1] != 0) throw new IOException("SOCKS proxy refused the credentials.");
                }
                else if (reply[1] != 0) throw new IOException("SOCKS proxy offers no usable authentication.");
                byte[] name = Encoding.ASCII.GetBytes(host);
                byte[] request = new byte[7 + name.Length];
                request[0] = 5; request[1] = 1; request[3] = 3; request[4] = (byte)name.Length; name.CopyTo(request, 5);
                request[5 + name.Length] = (byte)(port >> 8); request[6 + name.Length] = (byte)port;
                await stream.WriteAsync(request, 0, request.Length).ConfigureAwait(false);
                byte[] head = await Read(stream, 5).ConfigureAwait(false);
                if (head[1] != 0) throw new IOException("SOCKS proxy refused the connection: " + head[1]);
                await Read(stream, (head[3] == 1 ? 4 : head[3] == 4 ? 16 : head[4] + 1) + 2 - 1).ConfigureAwait(false);
                return;
            }
            string text = "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n"
                + (user.Length == 0 ? "" : "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)) + "\r\n")
                + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            var answer = new StringBuilder();
            while (!answer.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (answer.Length > 8192) throw new IOException("Proxy answer too long.");
                answer.Append((char)(await Read(stream, 1).ConfigureAwait(false))[0]);
            }
            string status = answer.ToString().Split(' ').Length > 1 ? answer.ToString().Split(' ')[1] : "";
            if (status != "200") throw new IOException("Proxy refused the connection: " + status);
        }

        private static async Task<byte[]> Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int read = await stream.ReadAsync(buffer, done, count - done).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("Proxy closed the connection.");
                done += read;
            }
            return buffer;
        }

        /// <summary>
        /// Connects to the hub and secures the link; the hub must sign its key with the pinned hub
        /// key.
        /// </summary>
        internal static Task<SocketTransport> ConnectHubAsync(PeerConnectOptions route, CancellationToken token)
        {
            byte[] hubKey;
            try { hubKey = Convert.FromBase64String((route.HubKey ?? "").Trim()); }
            catch (FormatException) { hubKey = null; }
            if (hubKey == null || hubKey.Length != Ed25519.PublicKeySize)
                throw new InvalidDataException("The hub key is not a valid public key.");
            return Within(Timeout, token, async window =>
            {
                route.StageTrace?.Invoke("hub-connect " + route.Hub);
                SocketTransport hub = await ConnectAsync(route.Hub, HubPort, route.Proxy, window).ConfigureAwait(false);
                try
                {
                    byte[] own = LinkKeys.NewPrivate(), mine = LinkKeys.Public(own);
                    var hello = new KeyExchange();
                    hello.Keys.Add(Google.Protobuf.ByteString.CopyFrom(mine));
                    await hub.Frames.SendAsync(new RendezvousMessage { KeyExchange = hello }, window).ConfigureAwait(false);
                    KeyExchange answer = (await hub.Frames.ReceiveAsync(RendezvousMessage.Parser, window).ConfigureAwait(false))?.KeyExchange;
                    if (answer == null || answer.Keys.Count != 2 || answer.Keys[1].Length != Ed25519.SignatureSize)
                        throw new InvalidDataException("The hub did not answer the key exchange.");
                    byte[] theirs = answer.Keys[0].ToByteArray(), signed = LinkKeys.Hash(theirs, mine);
                    if (!Ed25519.Verify(answer.Keys[1].ToByteArray(), 0, hubKey, 0, signed, 0, signed.Length))
                        throw new InvalidDataException("The hub's key does not match the pinned hub key.");
                    hub.Frames.Secure(LinkKeys.Secret(own, theirs, true), true);
                    route.StageTrace?.Invoke("hub-secured");
                    return hub;
                }
                catch { hub.Dispose(); throw; }
            });
        }

        /// <summary>Meets the other side of <paramref name="session"/> at a relay.</summary>
        internal static async Task<SocketTransport> ConnectRelayAsync(string relay, string session, ProxySettings proxy,
            CancellationToken token)
        {
            SocketTransport link = await ConnectAsync(relay, HubPort, proxy, token).ConfigureAwait(false);
            try
            {
                await link.Frames.SendAsync(new RendezvousMessage { RequestRelay = new RequestRelay { Session = session } }, token)
                    .ConfigureAwait(false);
                return link;
            }
            catch { link.Dispose(); throw; }
        }

        public void Dispose()
        {
            Frames.Dispose();
            client.Dispose();
        }
    }
}
