using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.InstallPolicy;

namespace DalraVio.Settings
{
    /// <summary>
    /// The settings store of the current Windows account: one JSON file per document under the
    /// account's LocalAppData, each pinned to the account that wrote it. A read takes the
    /// document's lock until the snapshot is saved or released.
    /// </summary>
    internal sealed class WindowsSettingsOwner
    {
        private readonly string sid;
        private readonly string folder;
        private readonly Dictionary<string, SemaphoreSlim> locks = new Dictionary<string, SemaphoreSlim>();
        private volatile bool stopped;

        private WindowsSettingsOwner(string sid, string folder)
        {
            this.sid = sid;
            this.folder = folder;
        }

        internal static Task<WindowsSettingsOwner> StartCurrentAsync()
        {
            using (WindowsAccountContext account = WindowsAccountContext.CaptureCurrent())
            {
                string folder = Path.Combine(UserDataReset.DefaultRoot, "settings");
                Directory.CreateDirectory(Path.Combine(folder, "peers"));
                return Task.FromResult(new WindowsSettingsOwner(account.AccountSid, folder));
            }
        }

        internal Task StopAsync()
        {
            stopped = true;
            return Task.CompletedTask;
        }

        internal async Task CreateIfMissingAsync(SettingsDocument seed, string peerId = null)
        {
            string path = PathOf(seed.Schema, peerId);
            await Lock(path).WaitAsync().ConfigureAwait(false);
            try
            {
                if (!File.Exists(path)) Write(path, seed);
            }
            finally { Lock(path).Release(); }
        }

        internal Task<OwnerSnapshot> ReadAsync(SettingsSchema schema, string peerId = null)
        {
            return LockedRead(schema, peerId, path =>
                Load(path, schema) ?? throw new FileNotFoundException(schema + " settings are missing.", path));
        }

        /// <summary>Null when the document was never created.</summary>
        internal async Task<OwnerSnapshot> ReadIfPresentAsync(SettingsSchema schema)
        {
            OwnerSnapshot snapshot = await LockedRead(schema, null, path => Load(path, schema) ?? new OwnerSnapshot(path, null)).ConfigureAwait(false);
            if (snapshot.Document != null) return snapshot;
            await ReleaseAsync(snapshot).ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// A missing document is created from recreateWith; a damaged one is moved aside
        /// ("quarantined ...") and recreated, or, when it cannot be moved, stood in for by
        /// recreateWith in memory only.
        /// </summary>
        internal Task<OwnerSnapshot> ReadOptionalAsync(SettingsSchema schema, SettingsDocument recreateWith)
        {
            return LockedRead(schema, null, path =>
            {
                try
                {
                    OwnerSnapshot loaded = Load(path, schema);
                    if (loaded != null) return loaded;
                    Write(path, recreateWith);
                    return new OwnerSnapshot(path, recreateWith);
                }
                catch (InvalidDataException damaged)
                {
                    try
                    {
                        File.Move(path, path + ".quarantined-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
                        Write(path, recreateWith);
                        return new OwnerSnapshot(path, recreateWith) { RecoveryReason = "quarantined " + damaged.Message };
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        return new OwnerSnapshot(path, recreateWith) { RecoveryReason = "unreadable " + damaged.Message, IsRecoveryDefault = true };
                    }
                }
            });
        }

        /// <summary>
        /// Writes the replacement in place of the snapshot's document and releases the snapshot.
        /// </summary>
        internal async Task SaveAsync(OwnerSnapshot snapshot, SettingsDocument replacement)
        {
            try
            {
                DemandRunning();
                if (snapshot.IsRecoveryDefault)
                    throw new InvalidOperationException("An unreadable stored document is not overwritten.");
                Write(snapshot.Path, replacement);
            }
            finally { await ReleaseAsync(snapshot).ConfigureAwait(false); }
        }

        internal Task ReleaseAsync(OwnerSnapshot snapshot)
        {
            if (Interlocked.Exchange(ref snapshot.Released, 1) == 0) Lock(snapshot.Path).Release();
            return Task.CompletedTask;
        }

        internal async Task UpdatePeerAsync(string peerId, PeerProfileUpdate update)
        {
            await CreateIfMissingAsync(SettingsDocument.Parse(new byte[0], SettingsSchema.Peer), peerId).ConfigureAwait(false);
            OwnerSnapshot snapshot = await ReadAsync(SettingsSchema.Peer, peerId).ConfigureAwait(false);
            SettingsDocument replacement;
            try { replacement = snapshot.Document.WithPeerUpdate(update); }
            catch { await ReleaseAsync(snapshot).ConfigureAwait(false); throw; }
            await SaveAsync(snapshot, replacement).ConfigureAwait(false);
        }

        private async Task<OwnerSnapshot> LockedRead(SettingsSchema schema, string peerId, Func<string, OwnerSnapshot> read)
        {
            string path = PathOf(schema, peerId);
            await Lock(path).WaitAsync().ConfigureAwait(false);
            try { return read(path); }
            catch { Lock(path).Release(); throw; }
        }

        private OwnerSnapshot Load(string path, SettingsSchema schema)
        {
            if (!File.Exists(path)) return null;
            SettingsDocument document = SettingsDocument.Parse(File.ReadAllBytes(path), schema);
            string owner = document.Text(SettingsDocument.OwnerField);
            if (owner.Length != 0 && owner != sid)
                throw new PinnedConfigProfileRejectedException(schema + " settings are pinned to another Windows account.");
            return new OwnerSnapshot(path, document);
        }

        private void Write(string path, SettingsDocument document)
        {
            DemandRunning();
            byte[] bytes = document.With((fields, options) => fields[SettingsDocument.OwnerField] = sid).CopyBytes();
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        private string PathOf(SettingsSchema schema, string peerId)
        {
            DemandRunning();
            if (schema != SettingsSchema.Peer) return Path.Combine(folder, schema.ToString().ToLowerInvariant() + ".json");
            if (string.IsNullOrWhiteSpace(peerId) || peerId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || peerId.Trim('.').Length == 0)
                throw new ArgumentException("Invalid peer ID.", nameof(peerId));
            return Path.Combine(folder, "peers", peerId + ".json");
        }

        private SemaphoreSlim Lock(string path)
        {
            lock (locks)
            {
                if (!locks.TryGetValue(path, out SemaphoreSlim gate)) locks[path] = gate = new SemaphoreSlim(1, 1);
                return gate;
            }
        }

        private void DemandRunning()
        {
            if (stopped) throw new SecurityException("Windows account context could not enqueue settings IO: the settings owner is stopped.");
        }

        internal sealed class OwnerSnapshot
        {
            internal int Released;

            internal OwnerSnapshot(string path, SettingsDocument document)
            {
                Path = path;
                Document = document;
            }

            internal string Path { get; }
            internal SettingsDocument Document { get; }
            internal string RecoveryReason { get; set; }
            internal bool IsRecoveryDefault { get; set; }
        }
    }
}
