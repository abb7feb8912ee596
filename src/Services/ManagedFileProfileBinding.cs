/*
 * Binds a managed file-transfer session configuration to a stored peer profile. It loads the
 * peer's settings, applies the login data, swaps in the saved password and restores resumable
 * transfer jobs. It then installs callbacks that write password, trust and job changes back to
 * that same peer. ManagedTransferJobArchive parses the stored JSON job records once and exposes
 * the resumable ones. When encoding, it merges the current jobs with the records it could not
 * resume, so those records survive each rewrite. BindAsync must finish before the configuration's
 * callbacks or RestoredJobs are used.
 */
using Hbb;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Threading.Tasks;
using System.Threading;
using DalraVio.Session;
using DalraVio.Settings;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    internal static class ManagedFileProfileBinding {
        /// <summary>
        /// The null check does not cover peerId or accountSid. The peer document is loaded once,
        /// and the password, jobs and callbacks all derive from that single snapshot.
        /// </summary>
        internal static async Task BindAsync(
            ManagedFileSessionConfiguration configuration,
            WindowsSettingsOwner owner,
            string peerId,
            AccountKeyContext keys,
            SettingsDocument identity,
            string accountSid) {
            if (configuration == null || configuration.Profile == null || owner == null ||
                keys == null || identity == null) {
                throw new ArgumentNullException();
            }
            SettingsDocument peer = await ManagedPeerProfileBinding
                .LoadAsync(owner, peerId, null).ConfigureAwait(false);
            ManagedPeerProfileBinding.ApplyLogin(
                configuration.Profile, configuration.DeviceIdentity, peer,
                keys, identity, accountSid);
            byte[] saved = ManagedPeerProfileBinding.ReadPassword(
                peer, keys, identity, accountSid);
            // Zeroes the previous buffer in place before it is replaced, so the old secret bytes
            // do not linger. Any other holder of that array will see zeros.
            if (configuration.SavedPassword != null) {
                Array.Clear(configuration.SavedPassword, 0, configuration.SavedPassword.Length);
            }
            configuration.SavedPassword = saved;
            ManagedTransferJobArchive jobs = new ManagedTransferJobArchive(
                peer.ReadTransferJobs(true), peer.ReadTransferJobs(false));
            configuration.RestoredJobs = jobs.Restore();
            // Each callback captures owner, peerId, keys, identity and accountSid, so later saves
            // always target the peer that was bound here.
            configuration.SavePassword = digest => ManagedPeerProfileBinding.SavePasswordAsync(
                owner, peerId, keys, identity, accountSid, digest);
            configuration.SaveTrustedDevice = trust => ManagedPeerProfileBinding.TryUpdatePeerAsync(
                owner, peerId, new PeerProfileUpdate { TrustThisDevice = trust });
            // The archive built above is captured here. Every save therefore merges against the
            // rows parsed at bind time, not against whatever was saved most recently.
            configuration.SaveJobs = current => {
                Tuple<string[], string[]> encoded = jobs.Encode(current);
                return ManagedPeerProfileBinding.TryUpdatePeerAsync(owner, peerId,
                    new PeerProfileUpdate {
                        UploadJobs = encoded.Item1,
                        DownloadJobs = encoded.Item2,
                    });
            };
        }
    }
    internal sealed class ManagedTransferJobArchive {
        /// <summary>
        /// A new serializer is built per call. The limits cap each record at 4 MiB of JSON and 16
        /// levels of nesting.
        /// </summary>
        private static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 16 };
        }
        /// <summary>
        /// Original keeps the stored string verbatim, and Fields keeps every key, including unknown
        /// ones. A null Job marks a record that parsed but is not resumable.
        /// </summary>
        private sealed class Row {
            internal bool Upload;
            internal string Original;
            internal Dictionary<string, object> Fields;
            internal TransferResumeInfo Job;
        }
        private readonly List<Row> rows = new List<Row>();
        internal ManagedTransferJobArchive(string[] uploads, string[] downloads) {
            // The cap of 128 applies to both lists combined. For example, 100 uploads plus 29
            // downloads is 129, which throws.
            if (uploads == null || downloads == null || uploads.Length + downloads.Length > 128) {
                throw new InvalidDataException("Too many saved transfer jobs.");
            }
            foreach (bool upload in new[] { true, false }) {
                foreach (string entry in upload ? uploads : downloads) {
                    Dictionary<string, object> fields = Json().DeserializeObject(entry)
                        as Dictionary<string, object>;
                    if (fields == null) {
                        throw new InvalidDataException("Invalid saved transfer record.");
                    }
                    string local = Text(fields, "to"), remote = Text(fields, "remote");
                    int file = Number(fields, "file_num");
                    bool isRemote = Flag(fields, "is_remote"), hidden = Flag(fields, "show_hidden");
                    // An upload record must have is_remote false, and a download record must have
                    // it true. A missing is_remote reads as false, so a download record without it
                    // throws.
                    if (file < 0 || isRemote == upload) {
                        throw new InvalidDataException("Invalid saved transfer direction or cursor.");
                    }
                    Row row = new Row { Upload = upload, Original = entry, Fields = fields };
                    // A record with an empty remote path or a non-absolute local path is still
                    // kept as a row. It is re-emitted unchanged by Encode.
                    if (remote.Length != 0 && LocalPath(local)) {
                        row.Job = new TransferResumeInfo {
                            LocalPath = local,
                            RemotePath = remote,
                            FileNumber = file,
                            Upload = upload,
                            IncludeHidden = hidden,
                        };
                    }
                    rows.Add(row);
                }
            }
        }
        internal TransferResumeInfo[] Restore() {
            // Returns clones so that callers cannot change the jobs held in the archive.
            return rows.Where(row => row.Job != null).Select(row => row.Job.Clone()).ToArray();
        }
        internal Tuple<string[], string[]> Encode(TransferResumeInfo[] current) {
            // Preserved rows count against the same limit. For example, 3 preserved rows plus 126
            // current jobs is 129, which throws.
            if (current == null || current.Length + rows.Count(row => row.Job == null) > 128) {
                throw new InvalidDataException("Too many transfer jobs to persist.");
            }
            List<string> uploads = new List<string>(), downloads = new List<string>();
            // Preserved records are written first and verbatim, ahead of the current jobs.
            foreach (Row preserved in rows.Where(row => row.Job == null)) {
                (preserved.Upload ? uploads : downloads).Add(preserved.Original);
            }
            List<Row> live = rows.Where(row => row.Job != null).ToList();
            foreach (TransferResumeInfo job in current) {
                if (job == null || !LocalPath(job.LocalPath) || string.IsNullOrEmpty(job.RemotePath) ||
                    job.FileNumber < 0) {
                    throw new InvalidDataException("Invalid transfer job to persist.");
                }
                // Matching uses direction plus ordinal, case-sensitive path equality. The matched
                // row is then removed, so when two identical jobs appear, only the first reuses
                // the stored fields and the second starts from an empty dictionary.
                Row match = live.FirstOrDefault(row => row.Job.Upload == job.Upload &&
                    row.Job.LocalPath == job.LocalPath && row.Job.RemotePath == job.RemotePath);
                Dictionary<string, object> fields = match == null
                    ? new Dictionary<string, object>()
                    : new Dictionary<string, object>(match.Fields);
                if (match != null) {
                    live.Remove(match);
                }
                // Copying the matched fields keeps unknown keys. The known keys are always
                // overwritten, and id is reset to 0 on every encoded record.
                fields["id"] = 0;
                fields["remote"] = job.RemotePath;
                fields["to"] = job.LocalPath;
                fields["file_num"] = job.FileNumber;
                fields["is_remote"] = !job.Upload;
                fields["show_hidden"] = job.IncludeHidden;
                (job.Upload ? uploads : downloads).Add(Json().Serialize(fields));
            }
            return Tuple.Create(uploads.ToArray(), downloads.ToArray());
        }
        /// <summary>
        /// A missing key yields the default; a present value that is not a string throws.
        /// </summary>
        private static string Text(Dictionary<string, object> fields, string name) {
            object value; if (!fields.TryGetValue(name, out value)) { return ""; }
            return value as string ?? throw new InvalidDataException("Invalid transfer path.");
        }
        private static bool Flag(Dictionary<string, object> fields, string name) {
            object value; if (!fields.TryGetValue(name, out value)) { return false; }
            return value is bool ? (bool)value : throw new InvalidDataException("Invalid transfer flag.");
        }
        /// <summary>
        /// A missing key yields 0; any value not deserialized as an int throws.
        /// </summary>
        private static int Number(Dictionary<string, object> fields, string name) {
            object value; if (!fields.TryGetValue(name, out value)) { return 0; }
            return value is int ? (int)value : throw new InvalidDataException("Invalid transfer cursor.");
        }
        /// <summary>
        /// Accepts UNC paths beginning with two backslashes, or a letter, colon and slash, as in
        /// "C:\x" or "C:/x". It rejects "C:", relative paths and any string containing a NUL
        /// character.
        /// </summary>
        private static bool LocalPath(string path) {
            return !string.IsNullOrEmpty(path) && path.IndexOf('\0') < 0 &&
                (path.StartsWith("\\\\", StringComparison.Ordinal) ||
                 (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' &&
                  (path[2] == '\\' || path[2] == '/')));
        }
    }
    internal sealed class ManagedFileSessionConfiguration {
        internal Func<CancellationToken, Task<PeerConnection>> Connect;
        internal LoginRequest Profile;
        internal string Password;
        internal byte[] SavedPassword;
        internal byte[] DeviceIdentity;
        internal Func<byte[], Task> SavePassword;
        internal Func<bool, Task> SaveTrustedDevice;
        internal Action<PeerInfo> SavePeerInformation;
        internal Func<TransferResumeInfo[], Task> SaveJobs;
        internal IDisposable RuntimeLifetime;
        /// <summary>
        /// Defaults to an empty array, so readers need no null check when no jobs were restored.
        /// </summary>
        internal TransferResumeInfo[] RestoredJobs = Array.Empty<TransferResumeInfo>();
    }
}
