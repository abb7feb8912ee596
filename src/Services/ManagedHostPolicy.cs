/*
 * Builds the host's password and approval policy from a runtime profile. It reads the stored
 * identity, checks the permanent-password migration state, and reads options for the verification
 * method, temporary-password length and format, and approval mode. The result wraps a
 * HostCredentials object, which the policy disposes when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalraVio.Session;
using DalraVio.Settings;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedHostPolicy : IDisposable
    {
        internal HostCredentials Credentials { get; }
        internal HostApprovalMode Approval { get; }

        internal ManagedHostPolicy(HostCredentials credentials, HostApprovalMode approval)
        {
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            Approval = approval;
        }

        public void Dispose() => Credentials.Dispose();

        internal static ManagedHostPolicy Create(ManagedRuntimeProfile runtime)
        {
            if (runtime == null) throw new ArgumentNullException(nameof(runtime));
            var identity = runtime.CaptureIdentitySnapshot();
            PasswordMigrationAssessment assessment = identity.Keys.AssessPermanentPassword(runtime.AccountSid, identity.Identity);
            // When the assessment needs recovery or a salt, the current identity document is used
            // and the permanent password is dropped. Otherwise the proposed document is read.
            bool requiresRecovery = assessment.Status == PasswordMigrationStatus.RecoveryRequired ||
                                    assessment.Status == PasswordMigrationStatus.SaltRequired;
            SettingsDocument persistent = requiresRecovery ? identity.Identity : assessment.ReadProposedDocument();
            SettingsDocument.StoredIdentity storedDocument = persistent.ReadIdentity();
            byte[] permanentPassword;
            if (requiresRecovery || storedDocument.Salt.Length == 0 ||
                !PermanentPasswordStorage.TryDecode(storedDocument.PasswordStorage, out permanentPassword))
                permanentPassword = Array.Empty<byte>();
            try
            {
                var options = runtime.ConnectionProfile.CopyOptions();
                string method = Option(options, "verification-method");
                // "use-permanent-password" turns off temporary passwords and
                // "use-temporary-password" turns off permanent ones. Any other value, including a
                // missing option, enables both.
                bool useTemporary = method != "use-permanent-password";
                bool usePermanent = method != "use-temporary-password";
                // The stored salt takes priority, and the session salt is the fallback.
                string salt = storedDocument.Salt.Length != 0 ? storedDocument.Salt : runtime.SessionSalt;
                if (string.IsNullOrEmpty(salt))
                    throw new InvalidDataException("Permanent password salt is missing.");
                if (permanentPassword.Length == 0) { usePermanent = false; useTemporary = true; }
                // Only "8" and "10" are recognized; anything else gives 6.
                int length = Option(options, "temporary-password-length") == "8" ? 8 :
                    Option(options, "temporary-password-length") == "10" ? 10 : 6;
                bool numeric = Option(options, "allow-numeric-one-time-password") == "Y";
                var credentials = new HostCredentials(salt, permanentPassword, "",
                    useTemporary, usePermanent, length, numeric);
                if (useTemporary) credentials.RotateTemporaryPassword();
                string approve = Option(options, "approve-mode");
                HostApprovalMode mode = HostApprovalMode.Password;
                // "click" and "both" select those modes; any other value keeps password approval.
                if (approve == "click") mode = HostApprovalMode.Click;
                else if (approve == "both") mode = HostApprovalMode.Both;
                return new ManagedHostPolicy(credentials, mode);
            }
            finally { Array.Clear(permanentPassword, 0, permanentPassword.Length); }
        }

        private static string Option(Dictionary<string, string> options, string key) =>
            options.TryGetValue(key, out var value) ? value : "";
    }
}
