/*
 * Opens the per-user managed settings through a WindowsSettingsOwner and keeps them in memory with
 * the account's key material while the client runs. OpenAsync reads or creates the required
 * Identity and Connection documents and the optional Local and UserDefault documents, builds an
 * AccountKeyContext, and then hands ownership of the owner and keys to a new profile. Later writes
 * take the settingsMutation semaphore, read an owner snapshot, save a replacement and publish it
 * under lock(this), so callers always read a consistent set of documents. Replaced key contexts
 * are kept until StopAsync, which disposes them, zeroes the copied key bytes and stops the owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Settings;
using DalraVio.Session;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Two guards work together: settingsMutation serializes every read-modify-write against the
    /// owner, and lock(this) guards the published properties, which readers take without the
    /// semaphore. SemaphoreSlim is not reentrant, so no method may call another semaphore-taking
    /// method while it holds settingsMutation.
    /// </summary>
    internal sealed class ManagedRuntimeProfile : IDisposable
    {
        internal const string FirstRunIdOption = "first-run-id";
        private const string IncompleteSettingsMessage = "Настройки DalraVio неполные: нет файла учётной записи. Переустановите DalraVio, установщик очистит старые данные и создаст новый ID.";
        private const string UnreadableSettingsMessage = "Настройки DalraVio повреждены или не читаются. Переустановите DalraVio, установщик очистит старые данные и создаст новый ID.";
        /// <summary>
        /// Private copies taken at open time; the Copy* accessors hand out clones, and StopAsync
        /// zeroes them and sets them to null, which DemandOpen then treats as closed.
        /// </summary>
        private byte[] machineUuid;
        private byte[] secretKey;
        private byte[] publicKey;
        /// <summary>
        /// Single slot: at most one owner read-modify-write sequence runs at a time.
        /// </summary>
        private readonly SemaphoreSlim settingsMutation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Key contexts replaced by PublishIdentity stay here until StopAsync, because an
        /// IdentitySnapshot handed out earlier may still be using them.
        /// </summary>
        private readonly List<AccountKeyContext> retiredKeys = new List<AccountKeyContext>();
        private bool disposed;
        private Action<string, PeerInfo> peerInformationSink;

        internal WindowsSettingsOwner Owner { get; private set; }
        internal AccountKeyContext Keys { get; private set; }
        internal string AccountSid { get; private set; }
        internal string LocalId { get; private set; }
        internal SettingsDocument Identity { get; private set; }
        internal string SessionSalt { get; private set; }
        internal SettingsDocument Connection { get; private set; }
        internal SettingsDocument Local { get; private set; }
        internal SettingsDocument UserDefault { get; private set; }
        internal StoredConnectionProfile ConnectionProfile { get; private set; }

        /// <summary>
        /// The sink can only be set while open; after StopAsync it is cleared and later calls throw
        /// ObjectDisposedException.
        /// </summary>
        internal void SetPeerInformationSink(Action<string, PeerInfo> sink)
        {
            lock (this)
            {
                DemandOpen();
                this.peerInformationSink = sink;
            }
        }

        /// <summary>
        /// Drops the information silently once disposed instead of throwing, so late network
        /// callbacks during shutdown do nothing.
        /// </summary>
        internal void RememberPeerInformation(string peerId, PeerInfo information)
        {
            Action<string, PeerInfo> sink;
            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                sink = peerInformationSink;
            }
            // The callback runs outside the lock so a sink that calls back into the profile, or
            // runs slowly, cannot hold the profile lock.
            if (sink != null)
            {
                sink(peerId, information);
            }
        }

        /// <summary>
        /// Reads Keys and Identity together under the lock so callers get a matching pair even if
        /// another thread publishes a new identity at the same moment.
        /// </summary>
        internal IdentitySnapshot CaptureIdentitySnapshot()
        {
            lock (this)
            {
                DemandOpen();
                return new IdentitySnapshot(Keys, Identity);
            }
        }

        /// <summary>
        /// Callers must already have saved the document through the owner; this only swaps the
        /// in-memory pair. The outgoing context is retired rather than disposed, so any snapshot
        /// captured before the swap keeps a usable key context.
        /// </summary>
        private void PublishIdentity(SettingsDocument identity, AccountKeyContext keys)
        {
            lock (this)
            {
                if (Keys != null)
                {
                    retiredKeys.Add(Keys);
                }
                Keys = keys;
                Identity = identity;
            }
        }

        /// <summary>
        /// Immutable pair returned by CaptureIdentitySnapshot; it does not own its key context,
        /// which the profile disposes in StopAsync.
        /// </summary>
        internal sealed class IdentitySnapshot
        {
            internal readonly AccountKeyContext Keys;
            internal readonly SettingsDocument Identity;

            internal IdentitySnapshot(AccountKeyContext keys, SettingsDocument identity)
            {
                Keys = keys;
                Identity = identity;
            }
        }

        /// <summary>
        /// On a pinned-profile rejection the exception filter itself runs UserDataReset.Reset; only
        /// when that reset returns true is the open retried, exactly once. A false reset lets the
        /// original exception propagate, and a failure of the second attempt is not caught here.
        /// </summary>
        internal static async Task<ManagedRuntimeProfile> OpenAsync()
        {
            try
            {
                return await OpenCoreAsync().ConfigureAwait(false);
            }
            catch (PinnedConfigProfileRejectedException)
                when (InstallPolicy.UserDataReset.Reset(InstallPolicy.UserDataReset.DefaultRoot))
            {
                // A failed reinstall cannot leave the old identity and Hub trust blocked by the pinned profile.
                WpfClientLog.Info("Rejected DalraVio profile moved aside; creating a new ID.");
                return await OpenCoreAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opens the profile in named journal stages, timing each one; any failure is recorded on
        /// the journal and rethrown. Locals set to null once the profile owns them are the ones the
        /// finally block must not release.
        /// </summary>
        private static async Task<ManagedRuntimeProfile> OpenCoreAsync()
        {
            // IdentitySnapshot and Keys intentionally outlive this method.
            WindowsSettingsOwner owner = null;
            AccountKeyContext keys = null;
            byte[] machine = null;
            Stopwatch stages = Stopwatch.StartNew();
            SessionStageTrace stageJournal = ConnectionStageJournal.Create("profile-open");
            long processCpu = UiDispatcherDiagnostics.CurrentProcessCpu();
            try
            {
                stageJournal.Begin("windows-account");
                string sid;
                using (WindowsAccountContext account = WindowsAccountContext.CaptureCurrent())
                {
                    sid = account.AccountSid;
                }
                stageJournal.Complete();
                long accountMs = stages.ElapsedMilliseconds;
                stageJournal.Begin("settings-owner");
                owner = await WindowsSettingsOwner.StartCurrentAsync().ConfigureAwait(false);
                stageJournal.Complete();
                long ownerMs = stages.ElapsedMilliseconds;
                stageJournal.Begin("identity-and-connection-read");
                SettingsDocument existingIdentity = await ReadIfPresent(
                    owner,
                    SettingsSchema.Identity).ConfigureAwait(false);
                SettingsDocument existingConnection = await ReadIfPresent(
                    owner,
                    SettingsSchema.Connection).ConfigureAwait(false);
                stageJournal.Complete();
                long readsMs = stages.ElapsedMilliseconds;
                bool createdIdentity = false;
                stageJournal.Begin("profile-initialization");
                // A missing Identity is treated as first run only when Connection is missing too;
                // a Connection without an Identity means the store was partly removed, and the
                // user is told to reinstall instead of getting a silently new ID.
                if (existingIdentity == null)
                {
                    if (existingConnection != null)
                    {
                        throw new InvalidDataException(IncompleteSettingsMessage);
                    }
                    // After creating the document it is read back through the owner, so the
                    // profile works with the stored form rather than the in-memory seed.
                    await owner.CreateIfMissingAsync(InitialIdentity.Create())
                        .ConfigureAwait(false);
                    existingIdentity = await Read(owner, SettingsSchema.Identity)
                        .ConfigureAwait(false);
                    createdIdentity = true;
                    WpfClientLog.Info("First-run managed identity created.");
                }
                // Connection is created on its own when absent, which also covers the first-run
                // case where Identity was just created above.
                if (existingConnection == null)
                {
                    await owner.CreateIfMissingAsync(InitialConnection()).ConfigureAwait(false);
                    existingConnection = await Read(owner, SettingsSchema.Connection)
                        .ConfigureAwait(false);
                    WpfClientLog.Info("First-run managed connection settings created. hub=hub.example");
                }
                // Seeds are built before the optional stage so the catch below can fall back to
                // exactly these documents.
                SettingsDocument localSeed = SettingsDocument.Parse(
                    new byte[0],
                    SettingsSchema.Local);
                SettingsDocument userDefaultSeed = SeededUserDefault();
                stageJournal.Complete();
                stageJournal.Begin("optional-preferences");
                // Set before the writes so it still holds a value if the seed creation throws; it
                // is set again once both seeds are written.
                long seedsMs = stages.ElapsedMilliseconds;
                SettingsDocument local;
                SettingsDocument userDefault;
                // Local and UserDefault are optional: a rejected pinned profile here does not fail
                // the open, and the seeds are used in memory for this run.
                try
                {
                    await owner.CreateIfMissingAsync(localSeed).ConfigureAwait(false);
                    await owner.CreateIfMissingAsync(userDefaultSeed).ConfigureAwait(false);
                    seedsMs = stages.ElapsedMilliseconds;
                    local = await ReadOptional(
                        owner,
                        SettingsSchema.Local,
                        localSeed).ConfigureAwait(false);
                    userDefault = await ReadOptional(
                        owner,
                        SettingsSchema.UserDefault,
                        userDefaultSeed).ConfigureAwait(false);
                }
                catch (PinnedConfigProfileRejectedException)
                {
                    WpfClientLog.Info("Optional DalraVio preferences were rejected; defaults stay in memory.");
                    local = localSeed;
                    userDefault = userDefaultSeed;
                }
                long optionalMs = stages.ElapsedMilliseconds;
                stageJournal.Complete();
                stageJournal.Begin("identity-key-context");
                long keysCpu = UiDispatcherDiagnostics.CurrentThreadCpu();
                // The machine bytes feed the key context and are cloned into the profile; the
                // local array is zeroed in the finally block on every path.
                machine = WindowsMachineIdentity.ReadLegacyMachineUid();
                keys = new AccountKeyContext(sid, existingIdentity, machine);
                // Checks the stored key pair before the ID is read from it, so a damaged pair
                // fails the open instead of producing a profile with unusable keys.
                SharedIdentityValidation.DemandValidKeyPair(existingIdentity);
                IdentityIdReadResult readId = keys.ReadIdentityId(sid, existingIdentity);
                // These two statuses stop the open with an error; every other status continues and
                // readId.ReadId() becomes LocalId.
                if (readId.Status == IdentityIdStatus.Missing ||
                    readId.Status == IdentityIdStatus.RecoveryRequired)
                {
                    throw new InvalidDataException("Existing protected identity requires recovery.");
                }
                SettingsDocument.StoredIdentity identity = existingIdentity.ReadIdentity();
                // The profile takes its own copies of the machine bytes and the secret and public
                // keys, so zeroing the locals later does not affect it.
                ManagedRuntimeProfile profile = new ManagedRuntimeProfile
                {
                    Owner = owner,
                    Keys = keys,
                    AccountSid = sid,
                    LocalId = readId.ReadId(),
                    Identity = existingIdentity,
                    Connection = existingConnection,
                    Local = local,
                    UserDefault = userDefault,
                    ConnectionProfile = existingConnection.ReadConnectionProfile(),
                    machineUuid = (byte[])machine.Clone(),
                    secretKey = identity.CopySecretKey(),
                    publicKey = identity.CopyPublicKey()
                };
                // Ownership of the owner and key context now lies with the profile; clearing the
                // locals keeps the finally block from stopping or disposing them.
                owner = null;
                keys = null;
                long keysMs = stages.ElapsedMilliseconds;
                long keysCpuStop = UiDispatcherDiagnostics.CurrentThreadCpu();
                // A negative reading from either CPU sample makes the result -1; otherwise the
                // difference is divided by 10000 for the keys_cpu_ms field, so samples 500000 and
                // 750000 give 25.
                keysCpu = keysCpu < 0 || keysCpuStop < 0 ? -1 : (keysCpuStop - keysCpu) / 10000;
                stageJournal.Complete();
                stageJournal.Begin("profile-post-open");
                // Runs after ownership moved to the profile; AfterOpenAsync catches its own
                // errors, so a settings write failing here does not fail the open.
                await profile.AfterOpenAsync(createdIdentity).ConfigureAwait(false);
                stageJournal.Complete();
                if (WpfClientLog.CaptureStartupTiming)
                {
                    WpfClientLog.Info(
                        "Managed runtime profile open stages account_ms=" +
                        accountMs + " owner_ms=" + ownerMs + " reads_ms=" + readsMs +
                        " seeds_ms=" + seedsMs + " optional_ms=" + optionalMs +
                        " keys_ms=" + keysMs + " keys_cpu_ms=" + keysCpu +
                        " total_ms=" + stages.ElapsedMilliseconds +
                        " cpu_ms=" + ((UiDispatcherDiagnostics.CurrentProcessCpu() - processCpu) / 10000) +
                        " process_age_ms=" + WpfClientLog.ProcessAgeMilliseconds());
                }
                return profile;
            }
            catch (Exception ex)
            {
                stageJournal.Fail(ex);
                throw;
            }
            finally
            {
                // Runs on success and failure alike: the machine bytes are always zeroed, and the
                // owner and keys are released only when the profile never took them over.
                if (machine != null)
                {
                    Array.Clear(machine, 0, machine.Length);
                }
                if (keys != null)
                {
                    keys.Dispose();
                }
                if (owner != null)
                {
                    await owner.StopAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Each call returns a new clone, so callers may zero or change their copy without touching
        /// the profile's bytes.
        /// </summary>
        internal byte[] CopySecretKey()
        {
            DemandOpen();
            return (byte[])secretKey.Clone();
        }

        internal byte[] CopyPublicKey()
        {
            DemandOpen();
            return (byte[])publicKey.Clone();
        }

        internal byte[] CopyMachineUuid()
        {
            DemandOpen();
            return (byte[])machineUuid.Clone();
        }

        /// <summary>
        /// Identity is not handled by Document, so asking for an Identity option throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal string GetOption(SettingsSchema schema, string key)
        {
            if (key == null) { throw new ArgumentNullException("key"); }
            DemandOpen();
            lock (this)
            {
                return Document(schema).GetOption(key);
            }
        }

        // True while the ID shown on the start page is a fresh one generated for this
        // first launch, so the user can still replace it before relying on it.
        internal bool IsFirstRunIdentity
        {
            // After StopAsync this reports false instead of throwing, so UI code may still ask
            // during shutdown.
            get
            {
                if (disposed) { return false; }
                string first;
                lock (this)
                {
                    // A missing Local document counts as an empty option.
                    first = Local == null ? string.Empty : Local.GetOption(FirstRunIdOption);
                }
                // First run holds only while the stored first-run-id equals the current LocalId;
                // for example, an empty value after confirmation, or an ID "A" kept while LocalId
                // became "B", both give false.
                return first.Length > 0 && string.Equals(first, LocalId, StringComparison.Ordinal);
            }
        }

        // Rewrite only the public ID on the Identity document through the owner. The keys,
        // salt and password are untouched; a fresh document is re-probed and published.
        internal async Task<string> ReplaceFirstRunIdAsync()
        {
            // The first-run check runs before the semaphore is taken, and the replacement below
            // keeps the keys and only swaps the ID.
            DemandOpen();
            if (!IsFirstRunIdentity)
            {
                throw new InvalidOperationException("Only a first-run identity ID can be replaced.");
            }
            await settingsMutation.WaitAsync().ConfigureAwait(false);
            string id;
            try
            {
                WindowsSettingsOwner.OwnerSnapshot snapshot = await Owner.ReadAsync(
                    SettingsSchema.Identity).ConfigureAwait(false);
                bool saved = false;
                try
                {
                    id = InitialIdentity.NewId();
                    // A new key context is built for the replaced document, because the published
                    // key context is paired with its identity document.
                    SettingsDocument replacement = snapshot.Document.WithInitialIdentityId(id);
                    AccountKeyContext replacementKeys = new AccountKeyContext(
                        AccountSid,
                        replacement,
                        machineUuid);
                    // The new context is disposed if the save fails, so nothing built for an
                    // unsaved document stays alive.
                    try
                    {
                        await Owner.SaveAsync(snapshot, replacement).ConfigureAwait(false);
                        saved = true;
                    }
                    catch
                    {
                        replacementKeys.Dispose();
                        throw;
                    }
                    // LocalId is set inside the same lock as the publish so readers never see the
                    // new identity paired with the old ID.
                    lock (this)
                    {
                        PublishIdentity(replacement, replacementKeys);
                        LocalId = id;
                    }
                }
                finally
                {
                    // A snapshot is released only when SaveAsync did not succeed; a successful
                    // save does not call ReleaseAsync.
                    if (!saved)
                    {
                        await Owner.ReleaseAsync(snapshot).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                settingsMutation.Release();
            }
            // Called after the semaphore is released, because SetOptionAsync takes
            // settingsMutation itself and would otherwise wait on this method forever. Recording
            // the new ID keeps IsFirstRunIdentity true for it.
            await SetOptionAsync(SettingsSchema.Local, FirstRunIdOption, id).ConfigureAwait(false);
            return id;
        }

        // Called once a regular identity pairing is actually connected: from then on the ID
        // is in use and must not be replaced behind the user's back.
        internal async Task ConfirmFirstRunIdentityAsync()
        {
            // Does nothing when the ID is already confirmed, so repeated connections do not
            // rewrite Local.
            if (!IsFirstRunIdentity)
            {
                return;
            }
            // An empty first-run-id never equals a LocalId, so IsFirstRunIdentity turns false from
            // here on.
            await SetOptionAsync(SettingsSchema.Local, FirstRunIdOption, string.Empty)
                .ConfigureAwait(false);
        }

        private async Task AfterOpenAsync(bool createdIdentity)
        {
            try
            {
                // Marks the newly created ID as first-run so the start page can still offer to
                // replace it.
                if (createdIdentity)
                {
                    await SetOptionAsync(
                        SettingsSchema.Local,
                        FirstRunIdOption,
                        LocalId).ConfigureAwait(false);
                }
                // A stored host that differs from its normalized form, even only by surrounding
                // spaces, is written back once in normalized form.
                string host = GetOption(SettingsSchema.Connection, "custom-rendezvous-server").Trim();
                string normalized = ClientHubDefaults.Normalize(host);
                if (!string.Equals(host, normalized, StringComparison.Ordinal))
                {
                    await SetOptionAsync(
                        SettingsSchema.Connection,
                        "custom-rendezvous-server",
                        normalized).ConfigureAwait(false);
                    WpfClientLog.Info("Retired hub host replaced in connection settings. hub=" + normalized);
                }
            }
            catch (Exception ex)
            {
                // A settings writer failure must never invalidate the whole runtime.
                WpfClientLog.Error("Post-open managed settings update failed.", ex);
            }
        }

        /// <summary>
        /// Local and UserDefault go through the optional read path, Connection through the required
        /// one; the cached document is updated only after the owner accepted the write, except in
        /// the recovery-default case.
        /// </summary>
        internal async Task SetOptionAsync(
            SettingsSchema schema,
            string key,
            string value)
        {
            if (key == null || value == null) { throw new ArgumentNullException(); }
            // The hub host is normalized before any write, so a stored rendezvous server always
            // has the same form that AfterOpenAsync checks for.
            if (schema == SettingsSchema.Connection && key == "custom-rendezvous-server")
            {
                value = ClientHubDefaults.Normalize(value);
            }
            DemandOpen();
            await settingsMutation.WaitAsync().ConfigureAwait(false);
            try
            {
                if (schema == SettingsSchema.Local || schema == SettingsSchema.UserDefault)
                {
                    SettingsDocument seed = schema == SettingsSchema.UserDefault
                        ? SeededUserDefault()
                        : SettingsDocument.Parse(new byte[0], SettingsSchema.Local);
                    // The seed is written only when the document is absent, so a later
                    // ReadOptionalAsync finds a stored document to read.
                    await Owner.CreateIfMissingAsync(seed).ConfigureAwait(false);
                    WindowsSettingsOwner.OwnerSnapshot optional =
                        await Owner.ReadOptionalAsync(schema, seed).ConfigureAwait(false);
                    bool optionalSaved = false;
                    try
                    {
                        if (!string.IsNullOrEmpty(optional.RecoveryReason) &&
                            optional.RecoveryReason.StartsWith("quarantined ", StringComparison.Ordinal))
                        {
                            WpfClientLog.Info(
                                "Optional managed preferences quarantined and recreated. schema=" +
                                schema + " reason=" + optional.RecoveryReason);
                        }
                        SettingsDocument replacement = optional.Document.WithOption(key, value);
                        // When the owner returned recovery defaults, the unreadable stored
                        // document is left untouched and the change lives in memory for this run;
                        // the finally block still releases the snapshot because optionalSaved
                        // stays false.
                        if (optional.IsRecoveryDefault)
                        {
                            WpfClientLog.Info(
                                "Optional managed preferences stay in memory; stored ciphertext was not overwritten. schema=" +
                                schema + " key=" + key + " reason=" + optional.RecoveryReason);
                            lock (this)
                            {
                                if (schema == SettingsSchema.Local)
                                {
                                    Local = replacement;
                                }
                                else
                                {
                                    UserDefault = replacement;
                                }
                            }
                            return;
                        }
                        // The snapshot read above is passed back to the owner together with the
                        // replacement; the cached document is swapped only after this save
                        // succeeds.
                        await Owner.SaveAsync(optional, replacement).ConfigureAwait(false);
                        optionalSaved = true;
                        lock (this)
                        {
                            if (schema == SettingsSchema.Local)
                            {
                                Local = replacement;
                            }
                            else
                            {
                                UserDefault = replacement;
                            }
                        }
                    }
                    finally
                    {
                        if (!optionalSaved)
                        {
                            await Owner.ReleaseAsync(optional).ConfigureAwait(false);
                        }
                    }
                    return;
                }
                // Required documents use ReadAsync, so a missing or unreadable Connection fails
                // the write instead of being recreated.
                WindowsSettingsOwner.OwnerSnapshot snapshot = await Owner.ReadAsync(schema)
                    .ConfigureAwait(false);
                bool saved = false;
                try
                {
                    SettingsDocument replacement = snapshot.Document.WithOption(key, value);
                    await Owner.SaveAsync(snapshot, replacement).ConfigureAwait(false);
                    saved = true;
                    // Connection and its parsed profile are replaced under one lock so readers
                    // never see one updated and the other stale.
                    lock (this)
                    {
                        if (schema == SettingsSchema.Connection)
                        {
                            Connection = replacement;
                            ConnectionProfile = replacement.ReadConnectionProfile();
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("schema");
                        }
                    }
                }
                finally
                {
                    if (!saved)
                    {
                        await Owner.ReleaseAsync(snapshot).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                settingsMutation.Release();
            }
        }

        /// <summary>
        /// Updates only the in-memory Connection and its profile; nothing is written through the
        /// owner, so the change is lost when the profile stops.
        /// </summary>
        internal void RememberConnectionOption(string key, string value)
        {
            if (key == null || value == null) { throw new ArgumentNullException(); }
            DemandOpen();
            lock (this)
            {
                if (Connection == null)
                {
                    throw new InvalidOperationException("Connection settings are required.");
                }
                Connection = Connection.WithOption(key, value);
                ConnectionProfile = Connection.ReadConnectionProfile();
            }
        }

        /// <summary>
        /// Reports true only when the stored password decodes to a 32-byte digest; a missing
        /// identity, an unreadable entry or another length gives false.
        /// </summary>
        internal bool HasPermanentPassword()
        {
            DemandOpen();
            SettingsDocument identity;
            lock (this)
            {
                identity = Identity;
            }
            if (identity == null)
            {
                return false;
            }
            var stored = identity.ReadIdentity();
            byte[] digest;
            if (stored == null ||
                !PermanentPasswordStorage.TryDecode(stored.PasswordStorage, out digest))
            {
                return false;
            }
            try
            {
                // The decoded digest is only measured and then zeroed, so no password material
                // leaves this method.
                return digest != null && digest.Length == 32;
            }
            finally
            {
                if (digest != null)
                {
                    Array.Clear(digest, 0, digest.Length);
                }
            }
        }

        /// <summary>
        /// Prepares SessionSalt for the host password: it first stores any upgraded password form
        /// the key context proposes, then takes the stored salt or creates one.
        /// </summary>
        internal async Task EnsureHostPasswordMaterialAsync()
        {
            DemandOpen();
            IdentitySnapshot snapshot = CaptureIdentitySnapshot();
            SettingsDocument identity = snapshot.Identity;
            if (identity == null)
            {
                throw new InvalidDataException("Identity is required.");
            }
            SettingsDocument.StoredIdentity current = identity.ReadIdentity();
            // The assessment uses the key context captured with this identity, so both come from
            // the same published pair.
            PasswordMigrationAssessment assessment = snapshot.Keys.AssessPermanentPassword(
                AccountSid,
                identity);
            if (assessment.Status == PasswordMigrationStatus.ProposalAvailable)
            {
                try
                {
                    await SaveIdentityDocumentAsync(assessment.ReadProposedDocument()).ConfigureAwait(false);
                    WpfClientLog.Info("Upgraded permanent password stored in canonical form.");
                }
                catch (Exception ex)
                {
                    WpfClientLog.Error(
                        "Could not store the upgraded permanent password; it stays usable for this run.",
                        ex);
                }
                // Identity is read again after the attempt: a successful save has published the
                // upgraded document, and after a failure this is still the earlier one.
                lock (this)
                {
                    identity = Identity;
                }
                current = identity.ReadIdentity();
            }
            // A stored salt always wins; SessionSalt then mirrors the stored document.
            if (current.Salt.Length != 0)
            {
                SessionSalt = current.Salt;
                return;
            }

            // No stored salt: a new one is created for this run either way, but it is saved only
            // when there is no stored password yet.
            SessionSalt = InitialIdentity.CreateSalt();
            if (current.PasswordStorage.Length == 0)
            {
                try
                {
                    await SaveIdentityDocumentAsync(identity.WithInitialSalt(SessionSalt)).ConfigureAwait(false);
                    WpfClientLog.Info("Permanent-password salt created for an upgraded profile.");
                }
                catch (Exception ex)
                {
                    WpfClientLog.Error(
                        "Could not store a new permanent-password salt; the next password save will write it.",
                        ex);
                }
            }
            else
            {
                // A password stored without a salt is left as is, and SessionSalt holds only a
                // salt in memory that SetPermanentPasswordAsync may later use.
                WpfClientLog.Info(
                    "Stored permanent password has no salt and will not be reused. Set a new password for unattended access.");
            }
        }

        /// <summary>
        /// Takes settingsMutation itself, so callers must not hold it; the replacement's key
        /// context is built before saving so a failed build leaves the store unchanged.
        /// </summary>
        private async Task SaveIdentityDocumentAsync(SettingsDocument replacement)
        {
            await settingsMutation.WaitAsync().ConfigureAwait(false);
            try
            {
                WindowsSettingsOwner.OwnerSnapshot snapshot = await Owner.ReadAsync(
                    SettingsSchema.Identity).ConfigureAwait(false);
                bool saved = false;
                AccountKeyContext replacementKeys = null;
                try
                {
                    replacementKeys = new AccountKeyContext(
                        AccountSid,
                        replacement,
                        machineUuid);
                    await Owner.SaveAsync(snapshot, replacement).ConfigureAwait(false);
                    saved = true;
                    // Ownership of the new key context passes to the profile here; clearing the
                    // local keeps the finally block from disposing it.
                    PublishIdentity(replacement, replacementKeys);
                    replacementKeys = null;
                }
                finally
                {
                    if (replacementKeys != null)
                    {
                        replacementKeys.Dispose();
                    }
                    if (!saved)
                    {
                        await Owner.ReleaseAsync(snapshot).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                settingsMutation.Release();
            }
        }

        // The caller owns the digest until its pinned copy is disposed.
        internal async Task<byte[]> SetPermanentPasswordAsync(string password)
        {
            // Blank or whitespace-only passwords are rejected before any settings work begins.
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException(
                    "Permanent password is required.",
                    "password");
            }
            DemandOpen();
            await settingsMutation.WaitAsync().ConfigureAwait(false);
            try
            {
                WindowsSettingsOwner.OwnerSnapshot snapshot = await Owner.ReadAsync(
                    SettingsSchema.Identity).ConfigureAwait(false);
                bool saved = false;
                try
                {
                    var current = snapshot.Document.ReadIdentity();
                    byte[] previousDigest;
                    // Setting the same password again writes nothing and returns the stored
                    // digest; the finally block then releases the unused snapshot.
                    if (current != null &&
                        PermanentPasswordStorage.MatchesStoredHash(
                            password,
                            current.PasswordStorage,
                            current.Salt) &&
                        PermanentPasswordStorage.TryDecode(current.PasswordStorage, out previousDigest))
                    {
                        return previousDigest;
                    }
                    // The salt is chosen only when none is stored: stored salt "" with SessionSalt
                    // "s1" gives "s1", an empty SessionSalt gives a new salt, and a stored salt
                    // gives null so WithPermanentPassword receives no new salt.
                    string freshSalt = (current == null || current.Salt.Length == 0)
                        ? (string.IsNullOrEmpty(SessionSalt)
                            ? InitialIdentity.CreateSalt()
                            : SessionSalt)
                        : null;
                    SettingsDocument replacement = snapshot.Document.WithPermanentPassword(
                        password,
                        freshSalt);
                    // SessionSalt follows the salt chosen above, so later checks in this run hash
                    // with the same salt.
                    if (freshSalt != null)
                    {
                        SessionSalt = freshSalt;
                    }
                    byte[] digest;
                    if (!PermanentPasswordStorage.TryDecode(
                            replacement.ReadIdentity().PasswordStorage,
                            out digest))
                    {
                        throw new InvalidDataException("Managed permanent password storage was not readable after save.");
                    }
                    // The digest is decoded from the replacement before saving, so a store that
                    // would not be readable afterwards is never written.
                    try
                    {
                        var replacementKeys = new AccountKeyContext(
                            AccountSid,
                            replacement,
                            machineUuid);
                        try
                        {
                            await Owner.SaveAsync(snapshot, replacement).ConfigureAwait(false);
                            saved = true;
                            PublishIdentity(replacement, replacementKeys);
                            replacementKeys = null;
                        }
                        finally
                        {
                            if (replacementKeys != null)
                            {
                                replacementKeys.Dispose();
                            }
                        }
                        return digest;
                    }
                    finally
                    {
                        // On failure the digest is zeroed before the exception leaves; on success
                        // it goes to the caller as is.
                        if (!saved && digest != null)
                        {
                            Array.Clear(digest, 0, digest.Length);
                        }
                    }
                }
                finally
                {
                    if (!saved)
                    {
                        await Owner.ReleaseAsync(snapshot).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                settingsMutation.Release();
            }
        }

        /// <summary>
        /// Only the three preference-like documents are cached here; Identity is reached through
        /// Identity and CaptureIdentitySnapshot instead.
        /// </summary>
        private SettingsDocument Document(SettingsSchema schema)
        {
            if (schema == SettingsSchema.Connection) { return Connection; }
            if (schema == SettingsSchema.Local) { return Local; }
            if (schema == SettingsSchema.UserDefault) { return UserDefault; }
            throw new ArgumentOutOfRangeException("schema");
        }

        /// <summary>
        /// ByteString.CopyFrom copies the bytes, so the message keeps no reference to the profile's
        /// arrays that StopAsync zeroes.
        /// </summary>
        internal RegisterPk CreateRegistration()
        {
            DemandOpen();
            return new RegisterPk
            {
                Id = LocalId,
                Pk = ByteString.CopyFrom(publicKey),
                Uuid = ByteString.CopyFrom(machineUuid),
                Hostname = LocalHostName(),
                SoftwareVersion = ClientProductInfo.Version
            };
        }

        // Registered next to the ID: a host list is by name, the ID alone tells nothing.
        private static string LocalHostName()
        {
            // Environment.MachineName throws InvalidOperationException when the name cannot be
            // read; registration then goes ahead with an empty host name.
            try
            {
                return (Environment.MachineName ?? string.Empty).Trim();
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A profile counts as closed once StopAsync ran or any of the three key arrays is missing,
        /// and every public operation that reads them checks this first.
        /// </summary>
        private void DemandOpen()
        {
            if (disposed || secretKey == null || publicKey == null || machineUuid == null)
            {
                throw new ObjectDisposedException("ManagedRuntimeProfile");
            }
        }

        /// <summary>
        /// Requires the document to exist; it parses a byte copy and always releases the snapshot,
        /// including when parsing throws.
        /// </summary>
        private static async Task<SettingsDocument> Read(
            WindowsSettingsOwner owner,
            SettingsSchema schema)
        {
            WindowsSettingsOwner.OwnerSnapshot snapshot = await owner.ReadAsync(schema).ConfigureAwait(false);
            try
            {
                return SettingsDocument.Parse(snapshot.Document.CopyBytes(), schema);
            }
            finally
            {
                await owner.ReleaseAsync(snapshot).ConfigureAwait(false);
            }
        }

        // Identity and Connection are required. Missing = first run, but a damaged or
        // unreadable store is never treated as "not created yet": that alone rotated the
        // pinned ID when IPC briefly lagged behind the vault.
        private static async Task<SettingsDocument> ReadIfPresent(
            WindowsSettingsOwner owner,
            SettingsSchema schema)
        {
            // Cryptographic and data errors from the owner are both rethrown as
            // InvalidDataException with the reinstall message, so callers handle one failure type
            // for an unreadable store.
            WindowsSettingsOwner.OwnerSnapshot snapshot;
            try
            {
                snapshot = await owner.ReadIfPresentAsync(schema).ConfigureAwait(false);
            }
            catch (Exception ex)
                when (ex is System.Security.Cryptography.CryptographicException ||
                      ex is InvalidDataException)
            {
                throw new InvalidDataException(UnreadableSettingsMessage, ex);
            }
            // Only a null snapshot means not created yet; that is the single case in which
            // OpenCoreAsync creates a new identity.
            if (snapshot == null)
            {
                return null;
            }
            try
            {
                return SettingsDocument.Parse(
                    snapshot.Document.CopyBytes(),
                    schema);
            }
            finally
            {
                await owner.ReleaseAsync(snapshot).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Connection defaults for a first run: the default hub host and a hub key option.
        /// </summary>
        private static SettingsDocument InitialConnection()
        {
            SettingsDocument empty = SettingsDocument.Parse(new byte[0], SettingsSchema.Connection);
            return empty.WithOption("custom-rendezvous-server", ClientHubDefaults.DefaultHost)
                .WithOption("key", "HUB_PUBLIC_KEY_PLACEHOLDER");
        }

        /// <summary>
        /// Built fresh on each call, so callers can chain WithOption on the result without
        /// affecting other callers.
        /// </summary>
        private static SettingsDocument SeededUserDefault()
        {
            SettingsDocument empty = SettingsDocument.Parse(new byte[0], SettingsSchema.UserDefault);
            return empty
                .WithOption("view_style", "shrink")
                .WithOption("image_quality", "balanced")
                .WithOption("codec-preference", "h265");
        }

        /// <summary>
        /// The owner may quarantine and recreate the stored document from recreateWith, or return
        /// defaults without rewriting it; both cases are only logged, and the returned document is
        /// parsed from a byte copy.
        /// </summary>
        private static async Task<SettingsDocument> ReadOptional(
            WindowsSettingsOwner owner,
            SettingsSchema schema,
            SettingsDocument recreateWith)
        {
            WindowsSettingsOwner.OwnerSnapshot snapshot = await owner.ReadOptionalAsync(schema, recreateWith)
                .ConfigureAwait(false);
            try
            {
                // A reason starting with "quarantined " is logged as a recreation; other recovery
                // defaults are logged as in-memory defaults.
                if (!string.IsNullOrEmpty(snapshot.RecoveryReason) &&
                    snapshot.RecoveryReason.StartsWith("quarantined ", StringComparison.Ordinal))
                {
                    WpfClientLog.Info("Optional managed preferences quarantined and recreated. schema=" +
                        schema + " reason=" + snapshot.RecoveryReason);
                }
                else if (snapshot.IsRecoveryDefault)
                {
                    WpfClientLog.Info("Optional managed preferences unreadable; using in-memory defaults without rewriting the stored document. schema=" +
                        schema + " reason=" + snapshot.RecoveryReason);
                }
                return SettingsDocument.Parse(snapshot.Document.CopyBytes(), schema);
            }
            finally
            {
                await owner.ReleaseAsync(snapshot).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Idempotent: only the first call releases anything, and later calls return at once.
        /// </summary>
        internal async Task StopAsync()
        {
            if (disposed)
            {
                return;
            }
            // Set first, so RememberPeerInformation and IsFirstRunIdentity see the profile as
            // closed while the rest of the teardown runs.
            disposed = true;
            peerInformationSink = null;
            // The current and all retired key contexts are disposed here, which ends any
            // IdentitySnapshot still held by callers.
            if (Keys != null)
            {
                Keys.Dispose();
                Keys = null;
            }
            foreach (AccountKeyContext retired in retiredKeys)
            {
                retired.Dispose();
            }
            retiredKeys.Clear();
            if (secretKey != null)
            {
                Array.Clear(secretKey, 0, secretKey.Length);
                secretKey = null;
            }
            if (publicKey != null)
            {
                Array.Clear(publicKey, 0, publicKey.Length);
                publicKey = null;
            }
            if (machineUuid != null)
            {
                Array.Clear(machineUuid, 0, machineUuid.Length);
                machineUuid = null;
            }
            // The owner is detached before it is awaited, so nothing reads a stopping owner
            // through the property.
            WindowsSettingsOwner stopped = Owner;
            Owner = null;
            if (stopped != null)
            {
                await stopped.StopAsync().ConfigureAwait(false);
            }
            // Disposed last; any settings write still waiting on the semaphore after this point
            // fails.
            settingsMutation.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until StopAsync completes.
        /// </summary>
        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }
    }
}
