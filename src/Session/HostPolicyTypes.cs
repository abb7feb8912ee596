using System;
using System.Security.Cryptography;

namespace DalraVio.Session
{
    [Flags]
    internal enum HostPermission
    {
        None = 0,
        Keyboard = 1,
        Clipboard = 2,
        Audio = 4,
        File = 8,
        Restart = 16,
        Recording = 32,
        BlockInput = 64,
        Camera = 128,
        Terminal = 256,
        Tunnel = 512
    }

    /// <summary>
    /// How an incoming session is admitted: by password, by a click on the host, or either.
    /// </summary>
    internal enum HostApprovalMode { Password, Click, Both }

    /// <summary>
    /// The host's password material: salt, permanent digest and the rotating temporary password.
    /// </summary>
    internal sealed class HostCredentials : IDisposable
    {
        private const string PasswordAlphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        private readonly string salt;
        private readonly bool useTemporary;
        private bool usePermanent;
        private byte[] permanentDigest;
        private readonly int temporaryLength;
        private readonly bool numeric;

        internal HostCredentials(string salt, byte[] permanentDigest, string temporaryPassword, bool useTemporary,
            bool usePermanent, int temporaryLength, bool numeric)
        {
            this.salt = salt;
            this.permanentDigest = (byte[])permanentDigest.Clone();
            TemporaryPassword = temporaryPassword;
            this.useTemporary = useTemporary;
            this.usePermanent = usePermanent;
            this.temporaryLength = temporaryLength;
            this.numeric = numeric;
        }

        internal string TemporaryPassword { get; private set; }

        internal void RotateTemporaryPassword()
        {
            string alphabet = numeric ? "0123456789" : PasswordAlphabet;
            char[] password = new char[temporaryLength];
            byte[] random = new byte[1];
            using (var generator = RandomNumberGenerator.Create())
                for (int i = 0; i < password.Length; i++)
                {
                    // Bytes past the last whole multiple of the alphabet are drawn again, so no
                    // character is favoured.
                    do generator.GetBytes(random); while (random[0] >= 256 - 256 % alphabet.Length);
                    password[i] = alphabet[random[0] % alphabet.Length];
                }
            TemporaryPassword = new string(password);
        }

        internal string Salt => salt;

        internal bool PermanentEnabled { get { lock (this) return usePermanent && permanentDigest.Length == 32; } }

        internal bool HasPermanentMaterial { get { lock (this) return permanentDigest.Length == 32; } }

        /// <summary>Takes a copy of the new SaltPassword digest; the old one is wiped.</summary>
        internal void ReplacePermanentPassword(byte[] sha256)
        {
            lock (this)
            {
                Array.Clear(permanentDigest, 0, permanentDigest.Length);
                permanentDigest = (byte[])sha256.Clone();
            }
        }

        internal void SetPermanentEnabled(bool enabled) { lock (this) usePermanent = enabled; }

        /// <summary>
        /// True when <paramref name="answer"/> is SHA-256(SaltPassword(password, salt) + challenge)
        /// for the temporary or the enabled permanent password.
        /// </summary>
        internal bool Matches(byte[] answer, string challenge)
        {
            if (answer == null || answer.Length != 32) return false;
            byte[] nonce = System.Text.Encoding.UTF8.GetBytes(challenge);
            bool match = false;
            lock (this)
            {
                string temporary = useTemporary ? TemporaryPassword : null;
                if (!string.IsNullOrEmpty(temporary)) match |= Same(LoginCredentials.SaltPassword(temporary, salt), answer, nonce);
                if (usePermanent && permanentDigest.Length == 32) match |= Same(permanentDigest, answer, nonce);
            }
            return match;
        }

        private static bool Same(byte[] digest, byte[] answer, byte[] nonce)
        {
            byte[] expected = LinkKeys.Hash(digest, nonce);
            int difference = 0;
            for (int i = 0; i < 32; i++) difference |= expected[i] ^ answer[i];
            return difference == 0;
        }

        public void Dispose() { lock (this) Array.Clear(permanentDigest, 0, permanentDigest.Length); }
    }
}
