using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalraVio.Settings
{
    /// <summary>
    /// Layered options: the first non-empty value of primary, fallback and third wins.
    /// </summary>
    internal sealed class OptionPolicy
    {
        private readonly IDictionary<string, string>[] layers;

        internal OptionPolicy(IDictionary<string, string> primary, IDictionary<string, string> fallback, IDictionary<string, string> third)
        {
            layers = new[] { primary, fallback, third };
        }

        internal string GetRawEffective(string key)
        {
            foreach (IDictionary<string, string> layer in layers)
                if (layer != null && layer.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value)) return value;
            return string.Empty;
        }
    }

    internal sealed class StoredConnectionProfile
    {
        private readonly Dictionary<string, string> options;

        internal StoredConnectionProfile(Dictionary<string, string> options, string rendezvousServer, string proxy,
            string proxyUsername, string proxyPassword)
        {
            this.options = options;
            RendezvousServer = rendezvousServer;
            Proxy = proxy;
            ProxyUsername = proxyUsername;
            ProxyPassword = proxyPassword;
        }

        internal string RendezvousServer { get; }
        internal string Proxy { get; }
        internal string ProxyUsername { get; }
        internal string ProxyPassword { get; }
        internal Dictionary<string, string> CopyOptions() => new Dictionary<string, string>(options);
    }

    /// <summary>Changes to one peer document; null members stay as stored.</summary>
    internal sealed class PeerProfileUpdate
    {
        internal bool? TrustThisDevice { get; set; }
        internal byte[] ProtectedPassword { get; set; }
        internal string[] UploadJobs { get; set; }
        internal string[] DownloadJobs { get; set; }
        internal PeerDisplayUpdate Display { get; set; }
    }

    internal sealed class PeerDisplayUpdate
    {
        internal string ViewStyle { get; set; }
        internal string ImageQuality { get; set; }
        internal int? CustomImageQuality { get; set; }
        internal int? FramesPerSecond { get; set; }
        internal string KeyboardMode { get; set; }
        internal Dictionary<string, bool> Flags { get; set; }
    }

    /// <summary>
    /// A peer's display preferences: the peer's own value, else the user default, else the built-in
    /// one. Flags are stored as "Y"/"N"; strings are view_style and image_quality; options the
    /// other display options.
    /// </summary>
    internal sealed class EffectivePeerDisplay
    {
        private static readonly string[] FlagNames =
        {
            "show_remote_cursor", "follow_remote_cursor", "follow_remote_window", "disable_audio", "disable_clipboard",
            "lock_after_session_end", "show_quality_monitor", "view_only", "show_my_cursor", "privacy_mode",
            "enable-file-copy-paste", "allow_swap_key", "terminal-persistent", "sync-init-clipboard"
        };
        private static readonly string[] StringNames = { "view_style", "image_quality", "reverse_mouse_wheel" };
        private static readonly string[] OptionNames = { "custom-fps", "codec-preference", "swap-left-right-mouse" };
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> options = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();

        internal EffectivePeerDisplay(Dictionary<string, string> peer, OptionPolicy userDefaults)
        {
            string Effective(string key) => peer.TryGetValue(key, out string own) && own.Length != 0 ? own : userDefaults.GetRawEffective(key);
            foreach (string name in StringNames) strings[name] = Effective(name);
            if (strings["view_style"].Length == 0) strings["view_style"] = "shrink";
            if (strings["image_quality"].Length == 0) strings["image_quality"] = "balanced";
            foreach (string name in OptionNames.Where(name => Effective(name).Length != 0)) options[name] = Effective(name);
            foreach (string name in FlagNames) flags[name] = Effective(name) == "Y";
            CustomImageQuality = int.TryParse(Effective("custom_image_quality"), NumberStyles.None, CultureInfo.InvariantCulture, out int quality) ? quality : 50;
            KeyboardMode = Effective("keyboard_mode").Length != 0 ? Effective("keyboard_mode") : "legacy";
            DefaultCodecPreference = userDefaults.GetRawEffective("codec-preference");
        }

        internal int CustomImageQuality { get; }
        internal string KeyboardMode { get; }
        internal string DefaultCodecPreference { get; }
        internal Dictionary<string, string> CopyStrings() => new Dictionary<string, string>(strings);
        internal Dictionary<string, string> CopyOptions() => new Dictionary<string, string>(options);
        internal Dictionary<string, bool> CopyFlags() => new Dictionary<string, bool>(flags);
    }
}
