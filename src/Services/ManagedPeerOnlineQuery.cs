/*
 * Asks a rendezvous hub over UDP which peers are online. It resolves the hub to an IPv4 address,
 * sends one OnlineRequest listing the unique peer IDs, waits up to two seconds for one reply, and
 * maps the reply's bit field back to those IDs. The returned map uses case-insensitive keys. It
 * comes back empty, without throwing, for a missing hub or peers, no IPv4 address, a timeout,
 * cancellation during the wait, or an empty reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Hbb;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services;

internal static class ManagedPeerOnlineQuery
{
    internal static async Task<IReadOnlyDictionary<string, bool>> QueryAsync(
        string? hub, string? localId, IList<string>? peers, CancellationToken token)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(hub) || peers is null || peers.Count == 0)
            return result;
        // The hub port is used when the hub string gives none.
        SocketTransport.ParseEndpoint(hub.Trim(), SocketTransport.HubPort, out var host, out var port);
        IPAddress? address = null;
        // Only the first IPv4 address is used, because the socket below is IPv4-only.
        foreach (var candidate in Dns.GetHostAddresses(host))
        {
            if (candidate is not null && candidate.AddressFamily == AddressFamily.InterNetwork)
            {
                address = candidate;
                break;
            }
        }
        if (address is null)
            return result;

        var request = new RendezvousMessage { OnlineRequest = new OnlineRequest { Id = localId ?? string.Empty } };
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // At most 64 IDs are sent. Blank and repeated entries are skipped, with repeats compared
        // case-insensitively, so ["a", "A", "b"] sends "a" and "b".
        for (var index = 0; index < peers.Count && ordered.Count < 64; index++)
        {
            var candidate = (peers[index] ?? string.Empty).Trim();
            if (candidate.Length == 0 || !seen.Add(candidate)) continue;
            ordered.Add(candidate);
            request.OnlineRequest.Peers.Add(candidate);
        }
        if (ordered.Count == 0)
            return result;

        var payload = request.ToByteArray();
        // 65507 bytes is the largest UDP payload over IPv4.
        if (payload.Length > 65507)
            throw new InvalidOperationException("OnlineRequest exceeds a UDP datagram.");

        using var client = new UdpClient(AddressFamily.InterNetwork);
        await client.SendAsync(payload, payload.Length, new IPEndPoint(address, port)).ConfigureAwait(false);
        var receive = client.ReceiveAsync();
        // If the token is cancelled, the delay task completes first, so the method returns the
        // empty result instead of throwing.
        var waited = await Task.WhenAny(receive, Task.Delay(2000, token)).ConfigureAwait(false);
        if (!ReferenceEquals(waited, receive))
            return result;
        var datagram = receive.Result;
        if (datagram.Buffer is null || datagram.Buffer.Length == 0 || datagram.Buffer.Length > 64 * 1024)
            return result;
        var response = RendezvousMessage.Parser.ParseFrom(datagram.Buffer);
        var states = response.OnlineResponse is null ? ByteString.Empty : response.OnlineResponse.States;
        var bits = states is null ? Array.Empty<byte>() : states.ToByteArray();
        // The peer at position i maps to byte i/8 with mask 0x80 >> (i%8). For example, index 10
        // reads byte 1 with mask 0x20. Peers beyond the returned bytes are reported offline.
        for (var index = 0; index < ordered.Count; index++)
        {
            var online = false;
            if (bits.Length > index / 8)
                online = (bits[index / 8] & (0x80 >> (index % 8))) != 0;
            result[ordered[index]] = online;
        }
        return result;
    }
}
