using System;
using System.Linq;

namespace DalraVio.Authentication
{
    /// <summary>
    /// The "whitelist" option: peer IDs separated by commas, semicolons or white space. Empty
    /// admits every peer.
    /// </summary>
    internal static class TrustedPeerIds
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };

        internal static string[] Parse(string whitelist)
        {
            return (whitelist ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal static bool Allows(string whitelist, string peerId)
        {
            string[] allowed = Parse(whitelist);
            return allowed.Length == 0 ||
                !string.IsNullOrWhiteSpace(peerId) && allowed.Contains(peerId.Trim(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
