using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;

namespace DalraVio.Settings
{
    /// <summary>A new identity: a 9-digit ID, an Ed25519 key pair and a password salt.</summary>
    internal static class InitialIdentity
    {
        internal static readonly byte[] SecretKeyEntropy = Encoding.UTF8.GetBytes("DalraVio identity secret key");
        private const string SaltAlphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        internal static SettingsDocument Create()
        {
            var privateKey = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
            byte[] publicKey = privateKey.GeneratePublicKey().GetEncoded();
            // The secret key is the 64-byte seed-and-public-key form the hub registration signs
            // with.
            byte[] secretKey = privateKey.GetEncoded().Concat(publicKey).ToArray();
            byte[] protectedKey = ProtectedData.Protect(secretKey, SecretKeyEntropy, DataProtectionScope.CurrentUser);
            Array.Clear(secretKey, 0, secretKey.Length);
            return SettingsDocument.Parse(new byte[0], SettingsSchema.Identity).With((fields, options) =>
            {
                fields["id"] = NewId();
                fields["salt"] = CreateSalt();
                fields["pk"] = Convert.ToBase64String(publicKey);
                fields["sk"] = Convert.ToBase64String(protectedKey);
            });
        }

        internal static string NewId()
        {
            return (100000000 + RandomBelow(900000000)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string CreateSalt()
        {
            return new string(Enumerable.Range(0, 12).Select(_ => SaltAlphabet[RandomBelow(SaltAlphabet.Length)]).ToArray());
        }

        internal static bool IsValidId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length >= 6 && id.Length <= 16 &&
                id.All(c => char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_');
        }

        private static int RandomBelow(int bound)
        {
            byte[] bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create())
            {
                uint limit = uint.MaxValue - uint.MaxValue % (uint)bound;
                uint value;
                do { random.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= limit);
                return (int)(value % (uint)bound);
            }
        }
    }

    internal static class SharedIdentityValidation
    {
        /// <summary>Throws unless the stored secret key derives the stored public key.</summary>
        internal static void DemandValidKeyPair(SettingsDocument identity)
        {
            SettingsDocument.StoredIdentity stored = identity.ReadIdentity();
            byte[] publicKey = stored.CopyPublicKey();
            byte[] secretKey = stored.CopySecretKey();
            try
            {
                if (publicKey.Length != 32 || secretKey.Length != 64 ||
                    !new Ed25519PrivateKeyParameters(secretKey, 0).GeneratePublicKey().GetEncoded().SequenceEqual(publicKey) ||
                    !secretKey.Skip(32).SequenceEqual(publicKey))
                {
                    throw new InvalidDataException("The stored identity key pair is invalid.");
                }
            }
            finally { Array.Clear(secretKey, 0, secretKey.Length); }
        }
    }

    /// <summary>
    /// The permanent password is kept as "sha256:" + base64 of SHA-256(password + salt). Any other
    /// non-empty value is a clear-text password from an older store, to be upgraded.
    /// </summary>
    internal static class PermanentPasswordStorage
    {
        private const string Prefix = "sha256:";

        internal static byte[] Digest(string password, string salt)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt));
        }

        internal static string Encode(byte[] digest) => Prefix + Convert.ToBase64String(digest);

        internal static bool IsCanonical(string stored) => stored.StartsWith(Prefix, StringComparison.Ordinal);

        internal static bool TryDecode(string stored, out byte[] digest)
        {
            digest = null;
            if (stored == null || !IsCanonical(stored)) return false;
            try { digest = Convert.FromBase64String(stored.Substring(Prefix.Length)); }
            catch (FormatException) { return false; }
            if (digest.Length == 32) return true;
            Array.Clear(digest, 0, digest.Length);
            digest = null;
            return false;
        }

        internal static bool MatchesStoredHash(string password, string stored, string salt)
        {
            if (password == null || string.IsNullOrEmpty(salt) || !TryDecode(stored, out byte[] digest)) return false;
            byte[] candidate = Digest(password, salt);
            try
            {
                int difference = 0;
                for (int i = 0; i < 32; i++) difference |= digest[i] ^ candidate[i];
                return difference == 0;
            }
            finally { Array.Clear(digest, 0, 32); Array.Clear(candidate, 0, 32); }
        }
    }

    internal sealed class WindowsAccountContext : IDisposable
    {
        private readonly WindowsIdentity identity;

        private WindowsAccountContext(WindowsIdentity identity)
        {
            this.identity = identity;
            // Mono has no SIDs on Unix; the uid gets its "Unix user" SID (S-1-22-1-uid) there.
            AccountSid = Environment.OSVersion.Platform == PlatformID.Unix
                ? "S-1-22-1-" + identity.Token.ToInt64()
                : identity.User.Value;
        }

        internal string AccountSid { get; }

        internal static WindowsAccountContext CaptureCurrent() => new WindowsAccountContext(WindowsIdentity.GetCurrent());

        public void Dispose() => identity.Dispose();
    }

    internal static class WindowsMachineIdentity
    {
        /// <summary>
        /// The machine GUID Windows keeps in the registry (/etc/machine-id under Mono on Unix), as
        /// UTF-8.
        /// </summary>
        internal static byte[] ReadLegacyMachineUid()
        {
            string uid;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                uid = File.ReadAllText("/etc/machine-id");
            }
            else
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    uid = key?.GetValue("MachineGuid") as string;
            }
            if (string.IsNullOrWhiteSpace(uid)) throw new InvalidDataException("The machine ID is unavailable.");
            return Encoding.UTF8.GetBytes(uid.Trim());
        }
    }

    /// <summary>
    /// A stored document is pinned to another Windows account than the one reading it.
    /// </summary>
    [Serializable]
    internal sealed class PinnedConfigProfileRejectedException : Exception
    {
        internal PinnedConfigProfileRejectedException(string message) : base(message)
        {
        }
    }
}
