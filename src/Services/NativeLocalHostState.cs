/*
 * Provides two sources of local host state: one answers from a native main-window bridge, the
 * other forwards each call to a managed runtime owner. The bridge version works out the network
 * state by scanning its connection-status JSON text for the status_num value rather than parsing
 * the JSON.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class NativeLocalHostState : ILocalHostState
    {
        private readonly IMainWindowBridge bridge;

        internal NativeLocalHostState(IMainWindowBridge bridge)
        {
            this.bridge = bridge;
        }

        public string LocalId
        {
            get { return bridge.GetId(); }
        }

        public string TemporaryPassword
        {
            get { return bridge.GetTemporaryPassword(); }
        }

        public LocalHostNetworkState NetworkState
        {
            get
            {
                // An unavailable bridge is reported as Failed without reading its status.
                if (!bridge.IsAvailable)
                {
                    return LocalHostNetworkState.Failed;
                }
                string statusJson = bridge.GetConnectStatusJson();
                // The key search ignores case, and a missing key or colon is reported as Starting.
                int key = statusJson.IndexOf("\"status_num\"", StringComparison.OrdinalIgnoreCase);
                if (key < 0)
                {
                    return LocalHostNetworkState.Starting;
                }
                int colon = statusJson.IndexOf(':', key);
                if (colon < 0)
                {
                    return LocalHostNetworkState.Starting;
                }
                int position = colon + 1;
                while (position < statusJson.Length && char.IsWhiteSpace(statusJson[position]))
                {
                    position++;
                }
                // Only the first character after the colon is checked: -1 gives Failed, 0 or
                // nothing gives Starting, and any other value, such as 1 or 10, gives Connected.
                if (position < statusJson.Length && statusJson[position] == '-')
                {
                    return LocalHostNetworkState.Failed;
                }
                if (position >= statusJson.Length || statusJson[position] == '0')
                {
                    return LocalHostNetworkState.Starting;
                }
                return LocalHostNetworkState.Connected;
            }
        }

        public void RotateTemporaryPassword()
        {
            bridge.UpdateTemporaryPassword();
        }
    }

    /// <summary>
    /// Reads each value from the runtime owner on every access; nothing is cached here.
    /// </summary>
    internal sealed class ManagedLocalHostState : ILocalHostState
    {
        private readonly ManagedHostRuntimeOwner runtime;

        internal ManagedLocalHostState(ManagedHostRuntimeOwner runtime)
        {
            this.runtime = runtime;
        }

        public string LocalId
        {
            get { return runtime.LocalId; }
        }

        public string TemporaryPassword
        {
            get { return runtime.TemporaryPassword; }
        }

        public LocalHostNetworkState NetworkState
        {
            get { return runtime.NetworkState; }
        }

        public void RotateTemporaryPassword()
        {
            runtime.RotateTemporaryPassword();
        }
    }
}
