using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Hbb;

namespace DalraVio.Session
{
    internal enum HostAuthenticationState { AwaitingLogin, AwaitingApproval, Refused, Authorized }

    /// <summary>
    /// The outcome of one login step; <see cref="Error"/> is the LoginResponse error text sent to
    /// the controller.
    /// </summary>
    internal sealed class HostAuthenticationResult
    {
        internal HostAuthenticationResult(HostAuthenticationState state, string error, bool byPassword)
        {
            State = state;
            Error = error;
            ByPassword = byPassword;
        }

        internal HostAuthenticationState State { get; }
        internal string Error { get; }
        internal bool ByPassword { get; }
    }

    /// <summary>
    /// A controller that passed the second factor and asked to skip it next time.
    /// </summary>
    internal sealed class HostTrustedDevice
    {
    }

    /// <summary>
    /// Counts failed logins per address, across sessions; five failures block the address for a
    /// minute.
    /// </summary>
    internal sealed class HostAttemptLimiter
    {
        private const int Limit = 5;
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        private readonly int capacity;
        private readonly Dictionary<string, KeyValuePair<int, DateTime>> failures = new Dictionary<string, KeyValuePair<int, DateTime>>();

        internal HostAttemptLimiter(int capacity) { this.capacity = capacity; }

        internal bool Allows(IPAddress address)
        {
            lock (failures)
                return !failures.TryGetValue(address.ToString(), out var entry) || entry.Key < Limit || DateTime.UtcNow - entry.Value >= Window;
        }

        internal void Fail(IPAddress address)
        {
            DateTime now = DateTime.UtcNow;
            string key = address.ToString();
            lock (failures)
            {
                failures[key] = failures.TryGetValue(key, out var entry) && now - entry.Value < Window
                    ? new KeyValuePair<int, DateTime>(entry.Key + 1, entry.Value) : new KeyValuePair<int, DateTime>(1, now);
                if (failures.Count <= capacity) return;
                foreach (string stale in failures.Where(pair => now - pair.Value.Value >= Window).Select(pair => pair.Key).ToArray()) failures.Remove(stale);
                if (failures.Count > capacity) failures.Remove(failures.OrderBy(pair => pair.Value.Value).First().Key);
            }
        }

        internal void Succeed(IPAddress address) { lock (failures) failures.Remove(address.ToString()); }
    }

    /// <summary>Decides one incoming session's login: password or click approval.</summary>
    internal sealed class HostAuthentication : IDisposable
    {
        private readonly IPAddress remote;
        private readonly HostCredentials credentials;
        private readonly HostAttemptLimiter attempts;
        private readonly HostApprovalMode approval;

        internal HostAuthentication(string localId, IPAddress remote, HostCredentials credentials, HostAttemptLimiter attempts,
            HostApprovalMode approval, byte[] twoFactorSecret, bool enableTrustedDevices, IReadOnlyCollection<byte[]> trustedDevices,
            bool preapproved)
        {
            this.remote = remote;
            this.credentials = credentials;
            this.attempts = attempts;
            this.approval = approval;
        }

        internal string Salt => credentials.Salt;

        internal HostAuthenticationResult Check(LoginRequest login, string challenge)
        {
            if (!attempts.Allows(remote)) return Result(HostAuthenticationState.Refused, "Too many wrong password attempts", false);
            if (login.Password.Length == 0)
                return approval == HostApprovalMode.Password
                    ? Result(HostAuthenticationState.Refused, "Password Required", false)
                    : Result(HostAuthenticationState.AwaitingApproval, "", false);
            if (approval == HostApprovalMode.Click) return Result(HostAuthenticationState.Refused, "No Password Access", false);
            if (!credentials.Matches(login.Password.ToByteArray(), challenge))
            {
                attempts.Fail(remote);
                return Result(HostAuthenticationState.Refused, "Wrong Password", false);
            }
            attempts.Succeed(remote);
            return Result(HostAuthenticationState.Authorized, "", true);
        }

        private static HostAuthenticationResult Result(HostAuthenticationState state, string error, bool byPassword)
            => new HostAuthenticationResult(state, error, byPassword);

        public void Dispose()
        {
        }
    }
}
