/*
 * Adapts a managed runtime profile and host owner to the client settings interface. Options are
 * read and written in three scopes, connection, local and user default, and each write blocks
 * until the asynchronous profile update finishes. Password calls go to the host, and their
 * failures are logged and turned into false.
 */
using System;
using System.IO;
using DalraVio.Settings;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedClientSettingsFacade : IClientSettingsFacade
    {
        private readonly ManagedRuntimeProfile profile;
        private readonly ManagedHostRuntimeOwner host;

        internal ManagedClientSettingsFacade(ManagedRuntimeProfile profile, ManagedHostRuntimeOwner host)
        {
            // Later calls dereference both collaborators, so a null fails here at construction.
            this.profile = profile ?? throw new ArgumentNullException("profile");
            this.host = host ?? throw new ArgumentNullException("host");
        }

        public void Initialize()
        {
        }

        public string GetOption(string key)
        {
            return profile.GetOption(SettingsSchema.Connection, key);
        }

        public void SetOption(string key, string value)
        {
            // Null values are stored as empty strings. GetAwaiter().GetResult() waits for the
            // write and rethrows its exception directly rather than wrapped in an
            // AggregateException.
            profile.SetOptionAsync(SettingsSchema.Connection, key, value ?? string.Empty).GetAwaiter().GetResult();
            // The LAN discovery change goes to the host only after the write has finished; the key
            // match ignores case.
            if (string.Equals(key, "enable-lan-discovery", StringComparison.OrdinalIgnoreCase))
            {
                host.ApplyLanDiscovery();
            }
        }

        public string GetLocalOption(string key)
        {
            return profile.GetOption(SettingsSchema.Local, key);
        }

        public void SetLocalOption(string key, string value)
        {
            profile.SetOptionAsync(SettingsSchema.Local, key, value ?? string.Empty).GetAwaiter().GetResult();
        }

        public string GetUserDefaultOption(string key)
        {
            return profile.GetOption(SettingsSchema.UserDefault, key);
        }

        public void SetUserDefaultOption(string key, string value)
        {
            profile.SetOptionAsync(SettingsSchema.UserDefault, key, value ?? string.Empty).GetAwaiter().GetResult();
        }

        public string GetVideoSaveDirectory()
        {
            // A configured directory is returned as stored, with no check that it exists.
            string configured = GetOption("video-save-directory");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // If no Videos folder can be found, the path falls back to an DalraVio folder under
            // the application directory.
            return Path.Combine(string.IsNullOrWhiteSpace(videos)
                ? AppDomain.CurrentDomain.BaseDirectory
                : videos, "DalraVio");
        }

        public void UpdateTemporaryPassword()
        {
            host.RotateTemporaryPassword();
        }

        public bool HasPermanentPassword()
        {
            try
            {
                return host.HasPermanentPassword();
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Managed permanent password read failed.", ex);
                // A read failure reports no permanent password instead of throwing to the caller.
                return false;
            }
        }

        public bool IsPermanentPasswordEnabled()
        {
            try
            {
                return host.IsPermanentPasswordEnabled();
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Managed permanent password enable read failed.", ex);
                return false;
            }
        }

        public bool SetPermanentPasswordEnabled(bool enabled)
        {
            try
            {
                host.SetPermanentPasswordEnabled(enabled);
                // Returns true only when the host call did not throw; failures are logged and
                // reported as false.
                return true;
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Managed permanent password enable update failed.", ex);
                return false;
            }
        }
    }
}
