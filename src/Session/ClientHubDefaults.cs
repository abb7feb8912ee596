using System;

namespace DalraVio.Session
{
    internal static class ClientHubDefaults
    {
        internal const string DefaultHost = "hub.example";
        private const int DefaultPort = SocketTransport.HubPort;

        /// <summary>
        /// Trims the hub host, and writes the built-in hub (with or without its default port) as
        /// the bare default host.
        /// </summary>
        internal static string Normalize(string hubHost)
        {
            string host = (hubHost ?? string.Empty).Trim().TrimEnd('/');
            string bare = host.EndsWith(":" + DefaultPort, StringComparison.Ordinal) ? host.Substring(0, host.Length - 5) : host;
            return string.Equals(bare, DefaultHost, StringComparison.OrdinalIgnoreCase) ? DefaultHost : host;
        }

        internal static bool IsDefaultHost(string hub) => Normalize(hub) == DefaultHost;
    }
}
