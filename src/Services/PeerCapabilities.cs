using System;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// What the connected peer can do, derived from its package version and platform. Without peer
    /// info only legacy keyboard input is offered.
    /// </summary>
    internal sealed class PeerCapabilities
    {
        private static readonly Version KeyboardModesSince = new Version(1, 2, 0);
        private readonly Version version;
        private readonly string platform;

        internal static readonly PeerCapabilities Unknown = new PeerCapabilities(string.Empty, string.Empty);

        internal PeerCapabilities(string version, string platform)
        {
            // "1.2.3-beta" reads as 1.2.3; an unparsable version counts as unknown.
            Version.TryParse((version ?? string.Empty).Trim().Split('-')[0], out this.version);
            this.platform = (platform ?? string.Empty).Trim();
        }

        /// <summary>
        /// Screenshots need a peer that reported its version and is not a mobile device.
        /// </summary>
        internal bool SupportsScreenshot => version != null && !IsAndroid;

        /// <summary>
        /// Legacy always works. Map and translate need version 1.2.0 or later, and map is refused
        /// for Android peers.
        /// </summary>
        internal bool SupportsKeyboardMode(string mode)
        {
            if (mode == "legacy") return true;
            if ((mode != "map" && mode != "translate") || version == null || version < KeyboardModesSince) return false;
            return mode != "map" || !IsAndroid;
        }

        private bool IsAndroid => string.Equals(platform, "Android", StringComparison.OrdinalIgnoreCase);
    }
}
