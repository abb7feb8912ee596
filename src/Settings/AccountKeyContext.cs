using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalraVio.Settings
{
    internal enum IdentityIdStatus { Present, Missing, RecoveryRequired }

    internal enum PasswordMigrationStatus { Current, ProposalAvailable, SaltRequired, RecoveryRequired }

    internal enum LegacySecretStatus { Empty, LegacyPlain, Decrypted, UnreadableEncrypted }

    internal sealed class IdentityIdReadResult
    {
        private readonly string id;

        internal IdentityIdReadResult(IdentityIdStatus status, string id)
        {
            Status = status;
            this.id = id;
        }

        internal IdentityIdStatus Status { get; }

        internal string ReadId() => Status == IdentityIdStatus.Present ? id : throw new InvalidOperationException("No readable identity ID.");
    }

    internal sealed class PasswordMigrationAssessment
    {
        private readonly SettingsDocument proposed;

        internal PasswordMigrationAssessment(PasswordMigrationStatus status, SettingsDocument proposed)
        {
            Status = status;
            this.proposed = proposed;
        }

        internal PasswordMigrationStatus Status { get; }

        /// <summary>
        /// The identity with its password in canonical form (unchanged when it already is).
        /// </summary>
        internal SettingsDocument ReadProposedDocument() => proposed ?? throw new InvalidOperationException("The stored password needs " + Status + ".");
    }

    internal sealed class SecretReadResult : IDisposable
    {
        private readonly byte[] value;

        internal SecretReadResult(LegacySecretStatus status, byte[] value)
        {
            Status = status;
            this.value = value;
        }

        internal LegacySecretStatus Status { get; }
        internal byte[] CopyBytes() => (byte[])value.Clone();
        public void Dispose() => Array.Clear(value, 0, value.Length);
    }

    /// <summary>
    /// Protects small secrets (saved peer passwords, OS credentials) for one Windows account,
    /// identity key pair and machine: Windows data protection for the current user, with entropy
    /// from all three. Protected values are the prefix "00" and base64; anything else is legacy
    /// clear text.
    /// </summary>
    internal sealed class AccountKeyContext : IDisposable
    {
        private const string ProtectedPrefix = "00";
        private readonly string sid;
        private readonly byte[] publicKey;
        private byte[] entropy;

        internal AccountKeyContext(string sid, SettingsDocument identity, byte[] machineUid)
        {
            if (string.IsNullOrEmpty(sid) || identity == null || machineUid == null || machineUid.Length == 0)
                throw new ArgumentNullException();
            this.sid = sid;
            publicKey = identity.ReadIdentity().CopyPublicKey();
            using (var sha = SHA256.Create())
                entropy = sha.ComputeHash(Encoding.UTF8.GetBytes("DalraVio account key\0" + sid + "\0")
                    .Concat(publicKey).Concat(machineUid).ToArray());
        }

        internal IdentityIdReadResult ReadIdentityId(string sid, SettingsDocument identity)
        {
            string id = Demand(sid, identity).Id;
            if (id.Length == 0) return new IdentityIdReadResult(IdentityIdStatus.Missing, null);
            return new IdentityIdReadResult(InitialIdentity.IsValidId(id) ? IdentityIdStatus.Present : IdentityIdStatus.RecoveryRequired, id);
        }

        internal PasswordMigrationAssessment AssessPermanentPassword(string sid, SettingsDocument identity)
        {
            SettingsDocument.StoredIdentity stored = Demand(sid, identity);
            if (stored.PasswordStorage.Length == 0)
                return new PasswordMigrationAssessment(PasswordMigrationStatus.Current, identity);
            if (PermanentPasswordStorage.IsCanonical(stored.PasswordStorage))
            {
                if (!PermanentPasswordStorage.TryDecode(stored.PasswordStorage, out byte[] digest))
                    return new PasswordMigrationAssessment(PasswordMigrationStatus.RecoveryRequired, null);
                Array.Clear(digest, 0, digest.Length);
                return new PasswordMigrationAssessment(PasswordMigrationStatus.Current, identity);
            }
            // A clear-text password from an older store can only be hashed once there is a salt.
            if (stored.Salt.Length == 0)
                return new PasswordMigrationAssessment(PasswordMigrationStatus.SaltRequired, null);
            return new PasswordMigrationAssessment(PasswordMigrationStatus.ProposalAvailable,
                identity.WithPermanentPassword(stored.PasswordStorage, null));
        }

        /// <summary>Empty plaintext stays empty, so saving it clears the stored secret.</summary>
        internal byte[] ProtectSecret(string sid, SettingsDocument identity, byte[] plaintext)
        {
            Demand(sid, identity);
            if (plaintext.Length == 0) return new byte[0];
            byte[] cipher = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
            return Encoding.ASCII.GetBytes(ProtectedPrefix + Convert.ToBase64String(cipher));
        }

        internal SecretReadResult ReadSecret(string sid, SettingsDocument identity, byte[] stored, string prefix)
        {
            Demand(sid, identity);
            if (stored == null || stored.Length == 0) return new SecretReadResult(LegacySecretStatus.Empty, new byte[0]);
            string text = Encoding.UTF8.GetString(stored);
            if (!text.StartsWith(prefix, StringComparison.Ordinal))
                return new SecretReadResult(LegacySecretStatus.LegacyPlain, (byte[])stored.Clone());
            try
            {
                byte[] cipher = Convert.FromBase64String(text.Substring(prefix.Length));
                return new SecretReadResult(LegacySecretStatus.Decrypted,
                    ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return new SecretReadResult(LegacySecretStatus.UnreadableEncrypted, new byte[0]);
            }
        }

        private SettingsDocument.StoredIdentity Demand(string sid, SettingsDocument identity)
        {
            if (entropy == null) throw new ObjectDisposedException(nameof(AccountKeyContext));
            SettingsDocument.StoredIdentity stored = identity.ReadIdentity();
            if (sid != this.sid || !stored.CopyPublicKey().SequenceEqual(publicKey))
                throw new ArgumentException("The key context belongs to another account or identity.");
            return stored;
        }

        public void Dispose()
        {
            if (entropy != null) Array.Clear(entropy, 0, entropy.Length);
            entropy = null;
        }
    }
}
