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

    /// <summary>How an incoming session is admitted: by password, by a click on the host, or either.</summary>
    internal enum HostApprovalMode { Password, Click, Both }

    /// <summary>The host's password material: salt, permanent digest and the rotating temporary password.</summary>
    internal sealed class HostCredentials : IDisposable
    {
        private const string Letters = "abcdefghijkmnpqrstuvwxyz23456789";
        private readonly string salt;
        private readonly bool useTemporary, usePermanent;
        private readonly byte[] permanentDigest;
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
            string alphabet = numeric ? "0123456789" : Letters;
            char[] password = new char[temporaryLength];
            byte[] random = new byte[1];
            using (var generator = RandomNumberGenerator.Create())
                for (int i = 0; i < password.Length; i++)
                {
                    // Bytes past the last whole multiple of the alphabet are drawn again, so no character is favoured.
                    do generator.GetBytes(random); while (random[0] >= 256 - 256 % alphabet.Length);
                    password[i] = alphabet[random[0] % alphabet.Length];
                }
            TemporaryPassword = new string(password);
        }

        public void Dispose() => Array.Clear(permanentDigest, 0, permanentDigest.Length);
    }
}
