/*
 * Resolves the hub, hub key, proxy and relay setting for an outgoing connection from the runtime's
 * connection profile. Values in the profile's option map take precedence over the profile's own
 * fields, and the result is a PeerConnectOptions.
 */
using System;
using System.Collections.Generic;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services;

internal static class ManagedOutgoingRoute
{
    internal static PeerConnectOptions Create(
        ManagedRuntimeProfile profile, string peerId, bool forceRelay,
        TimeSpan? punchTimeout = null)
    {
        if (profile is null || string.IsNullOrWhiteSpace(peerId))
            throw new ArgumentException("Managed runtime profile and peer ID required.");
        var connection = profile.ConnectionProfile ?? throw new InvalidOperationException("Connection profile is unavailable.");
        var options = connection.CopyOptions();
        // The hub comes from the custom-rendezvous-server option, then the profile's
        // RendezvousServer, then the default host; any non-empty value is normalized.
        var hub = Option(options, "custom-rendezvous-server");
        if (hub.Length == 0) hub = connection.RendezvousServer.Trim();
        hub = hub.Length == 0 ? ClientHubDefaults.DefaultHost : ClientHubDefaults.Normalize(hub);
        var hubKey = Option(options, "key");
        // The built-in key applies only when no key option is set and the hub is the default host.
        // A custom hub without a key throws below.
        if (hubKey.Length == 0 && ClientHubDefaults.IsDefaultHost(hub))
            hubKey = "<HUB_PUBLIC_KEY>";
        if (hub.Length == 0 || hubKey.Length == 0)
            throw new InvalidOperationException("Existing hub endpoint and key are required.");
        var proxyEndpoint = Option(options, "proxy-url");
        var route = new PeerConnectOptions
        {
            Hub = hub, HubKey = hubKey, LocalId = profile.LocalId, PeerId = peerId.Trim(),
            Version = ClientProductInfo.Version,
            ForceRelay = forceRelay || Option(options, "force-always-relay") == "Y",
            ConnectionType = Hbb.ConnType.DefaultConn,
            PunchTimeout = punchTimeout
        };
        // A proxy-url option wins along with its option credentials. Otherwise the profile's own
        // proxy fields are used, and with neither no proxy is set.
        if (proxyEndpoint.Length != 0)
            route.Proxy = new ProxySettings
            {
                Endpoint = proxyEndpoint,
                Username = Option(options, "proxy-username"),
                Password = Option(options, "proxy-password")
            };
        else if (connection.Proxy.Length != 0)
            route.Proxy = new ProxySettings
            {
                Endpoint = connection.Proxy,
                Username = connection.ProxyUsername,
                Password = connection.ProxyPassword
            };
        return route;
    }

    /// <summary>
    /// A missing key yields an empty string; values that are present are trimmed.
    /// </summary>
    private static string Option(Dictionary<string, string> options, string key)
        => options.TryGetValue(key, out var value) ? value.Trim() : "";
}
