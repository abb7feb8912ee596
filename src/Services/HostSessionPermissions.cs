/*
 * Turns connection options of a ManagedRuntimeProfile into a HostPermission flag set. FromProfile
 * starts from Tunnel and adds one flag per option that Enabled accepts. Enabled treats an option
 * as on unless it is N, while Allowed requires an explicit Y.
 */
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
        /// <summary>
        /// Throws on a null profile. Each option adds exactly one flag, so setting only
        /// enable-audio to N yields every listed flag except Audio.
        /// </summary>
        internal static HostPermission FromProfile(ManagedRuntimeProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            // Tunnel is granted whatever the profile says, as the program rewrites enable-tunnel
            // to N on every start; every right below depends on a connection option.
            var permissions = HostPermission.Tunnel;
            if (Enabled(profile, "enable-restart"))
                permissions |= HostPermission.Restart;
            if (Enabled(profile, "enable-block-input"))
                permissions |= HostPermission.BlockInput;
            if (Enabled(profile, "enable-camera"))
                permissions |= HostPermission.Camera;
            if (Enabled(profile, "enable-terminal"))
                permissions |= HostPermission.Terminal;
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
        /// Default-on: any value other than N, in any case and including empty, counts as enabled,
        /// so n disables. A null profile or blank key returns false.
        /// </summary>
        internal static bool Enabled(ManagedRuntimeProfile profile, string key)
        {
            if (profile == null || string.IsNullOrWhiteSpace(key))
                return false;
            return !string.Equals(profile.GetOption(SettingsSchema.Connection, key), "N", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Default-off counterpart: only Y, in any case, returns true, so an empty value is refused
        /// here while Enabled would accept it.
        /// </summary>
        internal static bool Allowed(ManagedRuntimeProfile profile, string key)
        {
            if (profile == null || string.IsNullOrWhiteSpace(key))
                return false;
            return string.Equals(profile.GetOption(SettingsSchema.Connection, key), "Y", StringComparison.OrdinalIgnoreCase);
        }
    }
}
