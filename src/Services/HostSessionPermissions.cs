using System;
using DalraVio.Session;
using DalraVio.Settings;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Maps the materialised connection policy to host session permissions.
    /// </summary>
    internal static class HostSessionPermissions
    {
        internal static HostPermission FromProfile(ManagedRuntimeProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            // These five rights are granted whatever the profile says; only the ones below depend
            // on options.
            var permissions = HostPermission.Restart
                | HostPermission.BlockInput
                | HostPermission.Camera
                | HostPermission.Terminal
                | HostPermission.Tunnel;
            if (Enabled(profile, "enable-keyboard"))
                permissions |= HostPermission.Keyboard;
            if (Enabled(profile, "enable-clipboard"))
                permissions |= HostPermission.Clipboard;
            if (Enabled(profile, "enable-file-transfer"))
                permissions |= HostPermission.File;
            if (Enabled(profile, "enable-audio"))
                permissions |= HostPermission.Audio;
            if (Enabled(profile, "enable-record-session"))
                permissions |= HostPermission.Recording;
            return permissions;
        }

        /// <summary>
        /// Default-on: anything but "N", including a missing option, counts as enabled.
        /// </summary>
        internal static bool Enabled(ManagedRuntimeProfile profile, string key)
        {
            if (profile == null || string.IsNullOrWhiteSpace(key))
                return false;
            return !string.Equals(profile.GetOption(SettingsSchema.Connection, key), "N", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Default-off counterpart to Enabled: only an explicit "Y" passes.
        /// </summary>
        internal static bool Allowed(ManagedRuntimeProfile profile, string key)
        {
            if (profile == null || string.IsNullOrWhiteSpace(key))
                return false;
            return string.Equals(profile.GetOption(SettingsSchema.Connection, key), "Y", StringComparison.OrdinalIgnoreCase);
        }
    }
}
