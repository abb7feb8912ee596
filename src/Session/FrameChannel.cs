using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

namespace DalraVio.Session
{
    /// <summary>
    /// Frames with a 4-byte big-endian length over a stream. After <see cref="Secure"/> every frame
    /// is sealed with ChaCha20-Poly1305, one key per direction and a counter nonce.
    /// </summary>
    internal sealed class FrameChannel : IDisposable
    {
        /// <summary>
        /// 32 MiB: the largest message the session adapters send (33554416 bytes) plus the 16-byte
        /// tag.
        /// </summary>
        private const int MaximumFrame = 32 << 20;
        private readonly Stream stream;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private byte[] sendKey, receiveKey;
        private ulong sent, received;

        internal FrameChannel(Stream stream) { this.stream = stream; }

        /// <summary>
        /// A value both ends of a secured link share and no one else knows (what the host signs).
        /// </summary>
        internal byte[] Binding { get; private set; }

        internal void Secure(byte[] secret, bool initiator)
        {
            Binding = LinkKeys.Hash(secret, new byte[] { 3 });
            sendKey = LinkKeys.Hash(secret, new[] { (byte)(initiator ? 1 : 2) });
            receiveKey = LinkKeys.Hash(secret, new[] { (byte)(initiator ? 2 : 1) });
        }

        internal Task SendAsync(IMessage message, CancellationToken token) => SendAsync(message.ToByteArray(), token);

        internal async Task SendAsync(byte[] payload, CancellationToken token)
        {
            await sending.WaitAsync(token).ConfigureAwait(false);
            try
            {
                byte[] body = sendKey == null ? payload : Seal(true, sendKey, sent++, payload);
                byte[] frame = new byte[4 + body.Length];
                for (int i = 0; i < 4; i++) frame[i] = (byte)(body.Length >> (24 - 8 * i));
                Buffer.BlockCopy(body, 0, frame, 4, body.Length);
                using (token.Register(Dispose))
                {
                    await Unless(stream.WriteAsync(frame, 0, frame.Length, token)).ConfigureAwait(false);
                    await stream.FlushAsync(token).ConfigureAwait(false);
                }
            }
            finally { sending.Release(); }
        }

        internal async Task<T> ReceiveAsync<T>(MessageParser<T> parser, CancellationToken token) where T : IMessage<T>
        {
            byte[] frame = await ReceiveAsync(token).ConfigureAwait(false);
            try { return frame == null ? default : parser.ParseFrom(frame); }
            catch (InvalidProtocolBufferException error) { throw new InvalidDataException("Malformed message.", error); }
        }

        /// <summary>
        /// Next frame, or null when the other side closed the stream between frames.
        /// </summary>
        internal async Task<byte[]> ReceiveAsync(CancellationToken token)
        {
            // Stream reads on .NET Framework ignore the token, so cancelling closes the stream.
            using (token.Register(Dispose))
            {
                try
                {
                    byte[] header = new byte[4];
                    if (!await ReadAsync(header, true).ConfigureAwait(false)) return null;
                    int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
                    if (length < 0 || length > MaximumFrame) throw new InvalidDataException("Frame too large.");
                    byte[] body = new byte[length];
                    await ReadAsync(body, false).ConfigureAwait(false);
                    return receiveKey == null ? body : Seal(false, receiveKey, received++, body);
                }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }

        private async Task<bool> ReadAsync(byte[] buffer, bool mayEnd)
        {
            for (int done = 0; done < buffer.Length;)
            {
                Task<int> reading = stream.ReadAsync(buffer, done, buffer.Length - done);
                await Unless(reading).ConfigureAwait(false);
                int read = reading.Result;
                if (read == 0)
                {
                    if (mayEnd && done == 0) return false;
                    throw new EndOfStreamException("Connection closed inside a frame.");
                }
                done += read;
            }
            return true;
        }

        private static byte[] Seal(bool encrypt, byte[] key, ulong counter, byte[] input)
        {
            byte[] nonce = new byte[12];
            for (int i = 0; i < 8; i++) nonce[4 + i] = (byte)(counter >> (8 * i));
            var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            try { cipher.DoFinal(output, cipher.ProcessBytes(input, 0, input.Length, output, 0)); }
            catch (InvalidCipherTextException error) { throw new InvalidDataException("Frame failed authentication.", error); }
            return output;
        }

        /// <summary>
        /// Waits for <paramref name="work"/>, or throws <see cref="ObjectDisposedException"/> once
        /// the channel is closed: under Mono a socket operation started while the socket closes may
        /// never complete, so closing alone does not end every wait.
        /// </summary>
        private async Task Unless(Task work)
        {
            if (await Task.WhenAny(work, closed.Task).ConfigureAwait(false) != work) throw new ObjectDisposedException(nameof(FrameChannel));
            await work.ConfigureAwait(false);
        }

        public void Dispose()
        {
            closed.TrySetResult(true);
            stream.Dispose();
        }
    }

    /// <summary>Ephemeral X25519 keys, the shared secret of a link and its confirmation.</summary>
    internal static class LinkKeys
    {
        private static readonly SecureRandom Random = new SecureRandom();

        internal static byte[] NewPrivate()
        {
            byte[] key = new byte[X25519.ScalarSize];
            X25519.GeneratePrivateKey(Random, key);
            return key;
        }

        internal static byte[] Public(byte[] privateKey)
        {
            byte[] key = new byte[X25519.PointSize];
            X25519.GeneratePublicKey(privateKey, 0, key, 0);
            return key;
        }

        /// <summary>
        /// The secret of a link between an initiator and a responder, bound to both public keys.
        /// </summary>
        internal static byte[] Secret(byte[] own, byte[] peer, bool initiator)
        {
            if (peer == null || peer.Length != X25519.PointSize) throw new InvalidDataException("Bad peer key.");
            byte[] agreement = new byte[X25519.PointSize];
            if (!X25519.CalculateAgreement(own, 0, peer, 0, agreement, 0)) throw new InvalidDataException("Bad peer key.");
            byte[] mine = Public(own);
            return Hash(agreement, initiator ? mine : peer, initiator ? peer : mine);
        }

        internal static byte[] Hash(params byte[][] parts)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(parts.SelectMany(part => part).ToArray());
        }

        /// <summary>
        /// Secures a peer link and checks that the other side holds the same keys for the session.
        /// </summary>
        internal static async Task ConfirmAsync(FrameChannel frames, byte[] own, byte[] peer, bool controller,
            string session, CancellationToken token)
        {
            frames.Secure(Secret(own, peer, controller), controller);
            byte[] expected = Encoding.UTF8.GetBytes(session);
            Task send = frames.SendAsync(expected, token);
            byte[] answer = await frames.ReceiveAsync(token).ConfigureAwait(false);
            await send.ConfigureAwait(false);
            if (answer == null || !answer.SequenceEqual(expected)) throw new InvalidDataException("Peer link confirmation failed.");
        }
    }
}
