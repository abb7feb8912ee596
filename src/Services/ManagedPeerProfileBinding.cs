/*
 * Loads and updates the per-peer settings document and decodes the secrets it stores. LoadAsync
 * creates the peer document if it is missing and reads it, falling back to an in-memory document
 * on SecurityException. ReadPassword and ReadTextSecret decrypt stored values with the account
 * keys, and ApplyLogin uses them to fill a login request's device ID and OS login.
 * SavePasswordAsync encrypts a digest and writes it through TryUpdatePeerAsync. Temporary byte
 * buffers are cleared once they have been used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DalraVio.Settings;

namespace DalraVio.Client.Wpf.Services;

internal static class ManagedPeerProfileBinding
{
    /// <summary>
    /// Without an initial document, an empty one parsed with the peer schema serves as both the
    /// creation template and the fallback.
    /// </summary>
    internal static async Task<SettingsDocument> LoadAsync(
        WindowsSettingsOwner owner, string peerId, SettingsDocument? initial = null)
    {
        if (owner is null) throw new ArgumentNullException(nameof(owner));
        var fallback = initial ?? SettingsDocument.Parse(Array.Empty<byte>(), SettingsSchema.Peer);
        try
        {
            await owner.CreateIfMissingAsync(fallback, peerId).ConfigureAwait(false);
            var snapshot = await owner.ReadAsync(SettingsSchema.Peer, peerId).ConfigureAwait(false);
            // The document is captured before the snapshot is released in the finally block.
            try { return snapshot.Document; }
            finally { await owner.ReleaseAsync(snapshot).ConfigureAwait(false); }
        }
        catch (System.Security.SecurityException)
        {
            WpfClientLog.Info("Peer profile stays in memory; stored ciphertext was not read or rewritten.");
            return fallback;
        }
    }

    /// <summary>
    /// Returns either an empty array or a 32-byte digest. Any other length, or an encrypted value
    /// that cannot be read, throws InvalidDataException.
    /// </summary>
    internal static byte[] ReadPassword(
        SettingsDocument peer, AccountKeyContext keys, SettingsDocument identity, string sid)
    {
        var stored = peer.ReadPeerProfile().CopyOpaquePassword();
        try
        {
            using var secret = keys.ReadSecret(sid, identity, stored, "00");
            if (secret.Status == LegacySecretStatus.UnreadableEncrypted)
                throw new InvalidDataException("Saved peer password requires recovery.");
            var digest = secret.CopyBytes();
            if (digest.Length != 0 && digest.Length != 32)
            {
                Array.Clear(digest, 0, digest.Length);
                throw new InvalidDataException("Invalid saved peer password digest.");
            }
            return digest;
        }
        finally { Array.Clear(stored, 0, stored.Length); }
    }

    internal static void ApplyLogin(
        Hbb.LoginRequest profile, byte[] deviceIdentity,
        SettingsDocument peer, AccountKeyContext keys,
        SettingsDocument identity, string sid)
    {
        var options = peer.CopyStoredOptions();
        // The device identity is sent only when trust-this-device is exactly "Y", and in that case
        // a null identity throws; otherwise Hwid is empty.
        profile.Hwid = options.TryGetValue("trust-this-device", out var trust) && trust == "Y"
            ? Google.Protobuf.ByteString.CopyFrom(
                deviceIdentity ?? throw new InvalidDataException("Trusted device identity is unavailable."))
            : Google.Protobuf.ByteString.Empty;
        profile.OsLogin = OptionalOsLogin(
            ReadTextSecret(options, "os-username", keys, identity, sid),
            ReadTextSecret(options, "os-password", keys, identity, sid));
    }

    /// <summary>
    /// Returns null only when both values are null or empty; otherwise a missing part becomes an
    /// empty string.
    /// </summary>
    internal static Hbb.OSLogin? OptionalOsLogin(string? username, string? password)
    {
        if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password)) return null;
        return new Hbb.OSLogin { Username = username ?? string.Empty, Password = password ?? string.Empty };
    }

    internal static async Task SavePasswordAsync(
        WindowsSettingsOwner owner, string peerId, AccountKeyContext keys,
        SettingsDocument identity, string sid, byte[]? digest)
    {
        // A null digest, or one that is neither empty nor 32 bytes, is rejected before anything is
        // encrypted.
        if (digest is null || digest.Length != 0 && digest.Length != 32)
            throw new ArgumentException("Password digest must be empty or SHA256.");
        var stored = keys.ProtectSecret(sid, identity, digest);
        try
        {
            await TryUpdatePeerAsync(owner, peerId,
                new PeerProfileUpdate { ProtectedPassword = stored }).ConfigureAwait(false);
        }
        finally { Array.Clear(stored, 0, stored.Length); }
    }

    internal static async Task TryUpdatePeerAsync(
        WindowsSettingsOwner owner, string peerId, PeerProfileUpdate update)
    {
        // Only SecurityException is swallowed and logged; other failures reach the caller.
        try { await owner.UpdatePeerAsync(peerId, update).ConfigureAwait(false); }
        catch (System.Security.SecurityException)
        {
            WpfClientLog.Info("Peer profile was not stored; Windows account context could not enqueue settings IO.");
        }
    }

    private static string ReadTextSecret(
        Dictionary<string, string> options, string name,
        AccountKeyContext keys, SettingsDocument identity, string sid)
    {
        // A missing or empty option yields "" without touching the keys.
        if (!options.TryGetValue(name, out var stored) || stored.Length == 0) return "";
        var bytes = Encoding.UTF8.GetBytes(stored);
        try
        {
            using var secret = keys.ReadSecret(sid, identity, bytes, "00");
            if (secret.Status == LegacySecretStatus.UnreadableEncrypted)
                throw new InvalidDataException("Saved OS credentials require recovery.");
            var value = secret.CopyBytes();
            // The decoder is set to throw on invalid bytes, so a corrupt UTF-8 secret raises an
            // exception instead of producing replacement characters.
            try { return new UTF8Encoding(false, true).GetString(value); }
            finally { Array.Clear(value, 0, value.Length); }
        }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
}
