/*
 * Turns relay names and relay endpoints into short labels. Normalize maps blanks and the generic
 * names to FREE and otherwise returns the trimmed text. IsRelayName is true exactly when Normalize
 * would not return FREE, so the two lists of generic names must stay in step. BadgeFromEndpoint
 * first reduces an endpoint to a host name with NormalizeEndpoint, then turns that host into a
 * short badge.
 */
using System;

namespace DalraVio.Client.Wpf.Services;

    internal static class RelayDisplayName
    {
        /// <summary>
        /// Normalize maps this value to FREE as well, so it never returns NO HUB.
        /// </summary>
        internal const string NoHub = "NO HUB";
        internal const string Free = "FREE";

        /// <summary>
        /// Null becomes FREE. Comparisons ignore case, so ' hub ' also becomes FREE.
        /// </summary>
        internal static string Normalize(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text) ||
                string.Equals(text, "DalraVio Hub", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "DalraVio Relay", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "hub", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, NoHub, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, Free, StringComparison.OrdinalIgnoreCase))
                return Free;
            return text;
        }

        internal static string BadgeFromEndpoint(string relayServer)
        {
            string host = NormalizeEndpoint(relayServer);
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;
            int dot = host.IndexOf('.');
            // Only the first label before a dot is kept; a leading dot (dot == 0) leaves the host
            // unchanged.
            if (dot > 0) host = host.Substring(0, dot);
            // The hub prefix is tried before relay. A numeric suffix keeps all its digits, so an R
            // badge is never cut to 8 characters.
            string suffix = NumericSuffix(host, "hub");
            if (string.IsNullOrWhiteSpace(suffix))
                suffix = NumericSuffix(host, "relay");
            if (!string.IsNullOrWhiteSpace(suffix)) return "R" + suffix;
            if (host.Length > 8) host = host.Substring(0, 8);
            return host.ToUpperInvariant();
        }

        private static string NormalizeEndpoint(string value)
        {
            string host = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;
            host = host.Replace('\\', '/');
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) host = host.Substring(scheme + 3);
            int path = host.IndexOf('/');
            if (path >= 0) host = host.Substring(0, path);
            int userInfo = host.LastIndexOf('@');
            // An '@' at the very end is left in place.
            if (userInfo >= 0 && userInfo + 1 < host.Length)
                host = host.Substring(userInfo + 1);
            // A bracketed IPv6 address is returned without its brackets before the port step runs,
            // so '[::1]:80' yields '::1'. An empty or unterminated bracket falls through to the
            // port step.
            if (host.StartsWith("[", StringComparison.Ordinal))
            {
                int end = host.IndexOf(']');
                if (end > 1) return host.Substring(1, end - 1);
            }
            int colon = host.IndexOf(':');
            // A colon at index 0 is kept.
            if (colon > 0) host = host.Substring(0, colon);
            return host;
        }

        /// <summary>
        /// Returns the text after the prefix (prefix matched ignoring case) only when it has at
        /// least one character and every character is a digit; char.IsDigit accepts any Unicode
        /// decimal digit. 'hub' and 'hubx' both give an empty string.
        /// </summary>
        private static string NumericSuffix(string value, string prefix)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.Length <= prefix.Length ||
                !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            string suffix = value.Substring(prefix.Length);
            for (int i = 0; i < suffix.Length; i++)
                if (!char.IsDigit(suffix[i])) return string.Empty;
            return suffix;
        }

        internal static bool IsRelayName(string value)
        {
            // Trims first, as Normalize does, so surrounding spaces do not change the result.
            string text = (value ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(text) &&
                !string.Equals(text, NoHub, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(text, Free, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(text, "DalraVio Hub", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(text, "DalraVio Relay", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(text, "hub", StringComparison.OrdinalIgnoreCase);
        }
    }
