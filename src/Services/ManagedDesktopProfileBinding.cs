/*
 * Builds a desktop session's peer binding. A fallback document is built from the new-peer display
 * defaults of the user policy, and the stored peer profile is loaded over it. Its login data is
 * applied to the configuration's login request, and the saved password read from it replaces the
 * configuration's copy. The returned preferences come from the same profile. Every save callback,
 * on the configuration and on the result, writes back to the same peer id.
 */
using System;
using System.Threading.Tasks;
using DalraVio.Settings;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedDesktopProfileBinding
    {
        internal EffectivePeerDisplay Preferences { get; private set; }
        internal Func<PeerDisplayUpdate, Task> SaveDisplay { get; private set; }

        internal static async Task<ManagedDesktopProfileBinding> BindAsync(
            ManagedDesktopSessionConfiguration configuration,
            WindowsSettingsOwner owner,
            string peerId,
            AccountKeyContext keys,
            SettingsDocument identity,
            string sid,
            OptionPolicy userDefaults)
        {
            // Any null configuration, profile, keys, identity or defaults throws; owner, peerId
            // and sid are not checked here.
            if (configuration == null || configuration.Profile == null || keys == null ||
                identity == null || userDefaults == null)
                throw new ArgumentNullException();

            // The fallback starts as an empty peer document, and each default option is copied
            // into it in turn.
            SettingsDocument fallback = SettingsDocument.Parse(new byte[0], SettingsSchema.Peer);
            foreach (var option in SettingsDocument.CreateNewPeerDisplayDefaults(userDefaults).CopyOptions())
                fallback = fallback.WithOption(option.Key, option.Value);
            SettingsDocument profile = await ManagedPeerProfileBinding.LoadAsync(
                owner, peerId, fallback).ConfigureAwait(false);
            ManagedPeerProfileBinding.ApplyLogin(
                configuration.Profile, configuration.DeviceIdentity, profile, keys, identity, sid);
            var savedPassword = ManagedPeerProfileBinding.ReadPassword(profile, keys, identity, sid);
            // The previous password bytes are zeroed in place before the array reference is
            // replaced.
            if (configuration.SavedPassword != null)
                Array.Clear(configuration.SavedPassword, 0, configuration.SavedPassword.Length);
            configuration.SavedPassword = savedPassword;
            // These callbacks capture owner, peerId, keys, identity and sid, so later saves target
            // the same peer and key context.
            configuration.SavePassword = digest => ManagedPeerProfileBinding.SavePasswordAsync(
                owner, peerId, keys, identity, sid, digest);
            configuration.SaveTrustedDevice = trust => ManagedPeerProfileBinding.TryUpdatePeerAsync(
                owner, peerId, new PeerProfileUpdate { TrustThisDevice = trust });
            return new ManagedDesktopProfileBinding
            {
                Preferences = profile.ResolvePeerDisplay(userDefaults),
                SaveDisplay = update => ManagedPeerProfileBinding.TryUpdatePeerAsync(
                    owner, peerId, new PeerProfileUpdate { Display = update })
            };
        }
    }
}
