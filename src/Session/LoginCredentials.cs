using System;
using DalraVio.Settings;

namespace DalraVio.Session
{
    internal static class LoginCredentials
    {
        /// <summary>
        /// The 32-byte digest a host keeps for a password under its salt (kept as the "saved
        /// password").
        /// </summary>
        internal static byte[] SaltPassword(string password, string salt) => PermanentPasswordStorage.Digest(password ?? "", salt ?? "");
    }

    /// <summary>The names the operator goes by in a session.</summary>
    internal static class OperatorIdentity
    {
        /// <summary>The current Windows account's user name (LoginRequest.MyName).</summary>
        internal static string MachineUserName() => Environment.UserName ?? "";

        /// <summary>The operator's own name, or the peer ID when the operator gave none.</summary>
        internal static string Fallback(string name, string peerId)
            => string.IsNullOrWhiteSpace(name) ? (peerId ?? "").Trim() : name.Trim();
    }
}
