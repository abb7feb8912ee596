using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Hbb;

namespace DalraVio.Session
{
    internal enum HostAuthenticationState { AwaitingLogin, AwaitingApproval, AwaitingSecondFactor, Refused, Authorized }

    /// <summary>The outcome of one login step; <see cref="Error"/> is the LoginResponse error text sent to the controller.</summary>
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

    /// <summary>A controller that passed the second factor and asked to skip it next time.</summary>
    internal sealed class HostTrustedDevice
    {
        internal HostTrustedDevice(string peerId, byte[] hwid)
        {
            PeerId = peerId;
            Hwid = hwid;
        }

        internal string PeerId { get; }
        internal byte[] Hwid { get; }
    }

    /// <summary>Counts failed logins per address, across sessions; five failures block the address for a minute.</summary>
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

    /// <summary>Decides one incoming session's login: password, click approval, second factor.</summary>
    internal sealed class HostAuthentication : IDisposable
    {
        private readonly IPAddress remote;
        private readonly HostCredentials credentials;
        private readonly HostAttemptLimiter attempts;
        private readonly HostApprovalMode approval;
        private readonly byte[] twoFactorSecret;
        private readonly bool enableTrustedDevices;
        private readonly IReadOnlyCollection<byte[]> trustedDevices;
        private readonly bool preapproved;

        /// <param name="twoFactorSecret">TOTP key; null = no second factor.</param>
        /// <param name="trustedDevices">Controller hardware ids that skip the second factor.</param>
        /// <param name="preapproved">The peer is admitted without a password (e.g. a granted reconnect).</param>
        internal HostAuthentication(string localId, IPAddress remote, HostCredentials credentials, HostAttemptLimiter attempts,
            HostApprovalMode approval, byte[] twoFactorSecret, bool enableTrustedDevices, IReadOnlyCollection<byte[]> trustedDevices,
            bool preapproved)
        {
            this.remote = remote;
            this.credentials = credentials;
            this.attempts = attempts;
            this.approval = approval;
            this.twoFactorSecret = (byte[])twoFactorSecret?.Clone();
            this.enableTrustedDevices = enableTrustedDevices;
            this.trustedDevices = trustedDevices ?? Array.Empty<byte[]>();
            this.preapproved = preapproved;
        }

        internal string Salt => credentials.Salt;
        internal bool EnableTrustedDevices => enableTrustedDevices && twoFactorSecret != null;

        internal HostAuthenticationResult Check(LoginRequest login, string challenge)
        {
            if (preapproved) return Result(HostAuthenticationState.Authorized, "", false);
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
            if (twoFactorSecret != null && !trustedDevices.Any(device => device.SequenceEqual(login.Hwid.ToByteArray())))
                return Result(HostAuthenticationState.AwaitingSecondFactor, "2FA Required", true);
            return Result(HostAuthenticationState.Authorized, "", true);
        }

        /// <summary>Checks a TOTP code (SHA-1, 6 digits, 30 s, one step of drift); a trusted device is returned when asked for.</summary>
        internal HostAuthenticationResult CheckSecondFactor(Auth2FA answer, string peerId, out HostTrustedDevice trusted)
        {
            trusted = null;
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            if (twoFactorSecret == null || !attempts.Allows(remote)
                || !new[] { step - 1, step, step + 1 }.Any(value => Totp(value) == (answer.Code ?? "").Trim()))
            {
                attempts.Fail(remote);
                return Result(HostAuthenticationState.AwaitingSecondFactor, "Wrong 2FA Code", true);
            }
            attempts.Succeed(remote);
            if (EnableTrustedDevices && answer.Hwid.Length != 0) trusted = new HostTrustedDevice(peerId, answer.Hwid.ToByteArray());
            return Result(HostAuthenticationState.Authorized, "", true);
        }

        private string Totp(long step)
        {
            byte[] counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            using (var hmac = new HMACSHA1(twoFactorSecret))
            {
                byte[] hash = hmac.ComputeHash(counter);
                int offset = hash[hash.Length - 1] & 15;
                int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
                return (value % 1000000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static HostAuthenticationResult Result(HostAuthenticationState state, string error, bool byPassword)
            => new HostAuthenticationResult(state, error, byPassword);

        public void Dispose()
        {
            if (twoFactorSecret != null) Array.Clear(twoFactorSecret, 0, twoFactorSecret.Length);
        }
    }
}
