/*
 * Holds the delegates and permissions a managed host runtime is built from. DemandComplete checks
 * that every delegate property has been set.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Hbb;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedHostRuntimeConfiguration
    {
        internal HostPermission Permissions { get; set; }
        /// <summary>
        /// The null! defaults only satisfy nullable analysis, so a property stays null until the
        /// owner assigns it.
        /// </summary>
        internal Func<IPAddress, bool> AdmitAddress { get; set; } = null!;
        internal Func<LoginRequest, CancellationToken, Task<string>> ValidateLogin { get; set; } = null!;
        internal Func<LoginRequest, CancellationToken, Task<PeerInfo>> Activate { get; set; } = null!;
        internal Func<HostTrustedDevice, CancellationToken, Task> SaveTrustedDevice { get; set; } = null!;
        internal Func<ManagedIncomingConnection, HostApplicationPacket, Task> Receive { get; set; } = null!;
        internal Func<ManagedIncomingConnection, HostAuthenticationResult, LoginRequest, Task> AuthenticationChanged { get; set; } = null!;
        internal Action<Exception> Failure { get; set; } = null!;

        /// <summary>
        /// Throws if any delegate is null. Permissions is a value property and is not checked.
        /// </summary>
        internal void DemandComplete()
        {
            if (AdmitAddress == null || ValidateLogin == null || Activate == null ||
                SaveTrustedDevice == null || Receive == null || AuthenticationChanged == null || Failure == null)
                throw new ArgumentException("Complete managed host runtime owners required.");
        }
    }
}
