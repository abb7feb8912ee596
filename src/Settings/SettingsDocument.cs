using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalraVio.Settings
{
    /// <summary>
    /// One immutable settings document, stored as a JSON object: string options under "options",
    /// plus the identity, connection or peer fields of its schema. With* return a new document.
    /// </summary>
    internal sealed class SettingsDocument
    {
        internal const string OwnerField = "owner";
        private readonly Dictionary<string, object> root;

        private SettingsDocument(SettingsSchema schema, Dictionary<string, object> root)
        {
            Schema = schema;
            this.root = root;
        }

        internal SettingsSchema Schema { get; }

        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 16 };
        }

        /// <summary>
        /// Empty bytes give a blank document; anything that is not a document of this schema throws
        /// InvalidDataException.
        /// </summary>
        internal static SettingsDocument Parse(byte[] bytes, SettingsSchema schema)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            var document = new SettingsDocument(schema, new Dictionary<string, object>());
            if (bytes.Length == 0) return document;
            object parsed;
            try
            {
                string text = new UTF8Encoding(false, true).GetString(bytes).Trim();
                // The serializer accepts an object cut off before its closing brace, so a truncated
                // file is refused here.
                if (!text.EndsWith("}", StringComparison.Ordinal)) throw new ArgumentException("the document is truncated");
                parsed = Json().DeserializeObject(text);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidDataException("Settings document is not valid JSON: " + ex.Message, ex);
            }
            document = new SettingsDocument(schema, parsed as Dictionary<string, object>
                ?? throw new InvalidDataException("Settings document is not a JSON object."));
            if (document.Text("schema").Length != 0 && document.Text("schema") != schema.ToString())
                throw new InvalidDataException("Settings document belongs to schema " + document.Text("schema") + ".");
            foreach (var option in document.Options())
                if (!(option.Value is string)) throw new InvalidDataException("Settings option " + option.Key + " is not text.");
            return document;
        }

        internal byte[] CopyBytes()
        {
            var copy = new Dictionary<string, object>(root) { ["schema"] = Schema.ToString() };
            return new UTF8Encoding(false).GetBytes(Json().Serialize(copy));
        }

        internal string Text(string field)
        {
            if (!root.TryGetValue(field, out object value) || value == null) return string.Empty;
            return value as string ?? throw new InvalidDataException("Settings field " + field + " is not text.");
        }

        private Dictionary<string, object> Options()
        {
            if (!root.TryGetValue("options", out object value) || value == null) return new Dictionary<string, object>();
            return value as Dictionary<string, object> ?? throw new InvalidDataException("Settings options are not an object.");
        }

        internal SettingsDocument With(Action<Dictionary<string, object>, Dictionary<string, object>> change)
        {
            SettingsDocument copy = Parse(CopyBytes(), Schema);
            Dictionary<string, object> options = copy.Options();
            change(copy.root, options);
            copy.root["options"] = options;
            return copy;
        }

        internal string GetOption(string key)
        {
            return Options().TryGetValue(key, out object value) ? (string)value : string.Empty;
        }

        /// <summary>
        /// An empty value removes the option; reading it back gives the same empty string.
        /// </summary>
        internal SettingsDocument WithOption(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            return With((fields, options) =>
            {
                if (string.IsNullOrEmpty(value)) options.Remove(key);
                else options[key] = value;
            });
        }

        internal Dictionary<string, string> CopyStoredOptions()
        {
            return Options().ToDictionary(option => option.Key, option => (string)option.Value);
        }

        internal StoredIdentity ReadIdentity()
        {
            DemandSchema(SettingsSchema.Identity);
            return new StoredIdentity(Text("id"), Text("salt"), Text("password"), Text("pk"), Text("sk"));
        }

        internal SettingsDocument WithInitialSalt(string salt)
        {
            DemandSchema(SettingsSchema.Identity);
            if (string.IsNullOrEmpty(salt)) throw new ArgumentException("Salt is required.", nameof(salt));
            if (Text("salt").Length != 0) throw new InvalidOperationException("The identity already has a salt.");
            return With((fields, options) => fields["salt"] = salt);
        }

        internal SettingsDocument WithInitialIdentityId(string id)
        {
            DemandSchema(SettingsSchema.Identity);
            if (!InitialIdentity.IsValidId(id)) throw new ArgumentException("Invalid identity ID.", nameof(id));
            return With((fields, options) => fields["id"] = id);
        }

        /// <summary>
        /// Stores the salted digest of the password; a fresh salt replaces none, null keeps the
        /// stored one.
        /// </summary>
        internal SettingsDocument WithPermanentPassword(string password, string freshSalt)
        {
            DemandSchema(SettingsSchema.Identity);
            string salt = freshSalt ?? Text("salt");
            if (salt.Length == 0) throw new InvalidOperationException("A salt is required for a permanent password.");
            byte[] digest = PermanentPasswordStorage.Digest(password, salt);
            try
            {
                string storage = PermanentPasswordStorage.Encode(digest);
                return With((fields, options) => { fields["salt"] = salt; fields["password"] = storage; });
            }
            finally { Array.Clear(digest, 0, digest.Length); }
        }

        internal StoredConnectionProfile ReadConnectionProfile()
        {
            DemandSchema(SettingsSchema.Connection);
            return new StoredConnectionProfile(CopyStoredOptions(), Text("rendezvous-server"), Text("proxy"),
                Text("proxy-username"), Text("proxy-password"));
        }

        internal PeerProfile ReadPeerProfile()
        {
            DemandSchema(SettingsSchema.Peer);
            return new PeerProfile(Text("password"));
        }

        /// <summary>
        /// Each entry is one saved transfer record (JSON text) of the chosen direction.
        /// </summary>
        internal string[] ReadTransferJobs(bool upload)
        {
            DemandSchema(SettingsSchema.Peer);
            string field = upload ? "upload-jobs" : "download-jobs";
            if (!root.TryGetValue(field, out object value) || value == null) return new string[0];
            if (!(value is IEnumerable items) || value is string) throw new InvalidDataException("Saved transfer jobs are not a list.");
            return items.Cast<object>().Select(item => item as string
                ?? throw new InvalidDataException("Saved transfer job is not text.")).ToArray();
        }

        internal EffectivePeerDisplay ResolvePeerDisplay(OptionPolicy userDefaults)
        {
            DemandSchema(SettingsSchema.Peer);
            return new EffectivePeerDisplay(CopyStoredOptions(), userDefaults);
        }

        internal static EffectivePeerDisplay CreateNewPeerDisplayDefaults(OptionPolicy userDefaults)
        {
            return new EffectivePeerDisplay(new Dictionary<string, string>(), userDefaults);
        }

        internal SettingsDocument WithPeerUpdate(PeerProfileUpdate update)
        {
            DemandSchema(SettingsSchema.Peer);
            return With((fields, options) =>
            {
                if (update.TrustThisDevice.HasValue) Set(options, "trust-this-device", update.TrustThisDevice.Value ? "Y" : "");
                if (update.ProtectedPassword != null) fields["password"] = Encoding.UTF8.GetString(update.ProtectedPassword);
                if (update.UploadJobs != null) fields["upload-jobs"] = update.UploadJobs;
                if (update.DownloadJobs != null) fields["download-jobs"] = update.DownloadJobs;
                PeerDisplayUpdate display = update.Display;
                if (display == null) return;
                Set(options, "view_style", display.ViewStyle);
                Set(options, "image_quality", display.ImageQuality);
                Set(options, "keyboard_mode", display.KeyboardMode);
                if (display.CustomImageQuality.HasValue) Set(options, "custom_image_quality", display.CustomImageQuality.Value.ToString());
                if (display.FramesPerSecond.HasValue) Set(options, "custom-fps", display.FramesPerSecond.Value.ToString());
                foreach (var flag in display.Flags ?? new Dictionary<string, bool>()) options[flag.Key] = flag.Value ? "Y" : "N";
            });
        }

        private static void Set(Dictionary<string, object> options, string key, string value)
        {
            if (value == null) return;
            if (value.Length == 0) options.Remove(key);
            else options[key] = value;
        }

        private void DemandSchema(SettingsSchema expected)
        {
            if (Schema != expected) throw new InvalidOperationException("This is a " + Schema + " document, not " + expected + ".");
        }

        /// <summary>
        /// The identity fields; the secret key is kept protected for the Windows account until
        /// copied.
        /// </summary>
        internal sealed class StoredIdentity
        {
            private readonly string publicKey;
            private readonly string protectedSecretKey;

            internal StoredIdentity(string id, string salt, string passwordStorage, string publicKey, string protectedSecretKey)
            {
                Id = id;
                Salt = salt;
                PasswordStorage = passwordStorage;
                this.publicKey = publicKey;
                this.protectedSecretKey = protectedSecretKey;
            }

            internal string Id { get; }
            internal string Salt { get; }
            internal string PasswordStorage { get; }

            internal byte[] CopyPublicKey() => Base64(publicKey, "public key");

            /// <summary>
            /// Throws CryptographicException when another account or machine protected the key.
            /// </summary>
            internal byte[] CopySecretKey()
            {
                byte[] stored = Base64(protectedSecretKey, "secret key");
                try { return ProtectedData.Unprotect(stored, InitialIdentity.SecretKeyEntropy, DataProtectionScope.CurrentUser); }
                finally { Array.Clear(stored, 0, stored.Length); }
            }

            private static byte[] Base64(string value, string name)
            {
                try { return Convert.FromBase64String(value); }
                catch (FormatException ex) { throw new InvalidDataException("Identity " + name + " is not readable.", ex); }
            }
        }

        internal sealed class PeerProfile
        {
            private readonly string password;

            internal PeerProfile(string password)
            {
                this.password = password;
            }

            /// <summary>
            /// The saved password exactly as stored (protected form or legacy text); empty when
            /// none.
            /// </summary>
            internal byte[] CopyOpaquePassword() => Encoding.UTF8.GetBytes(password);
        }
    }
}
