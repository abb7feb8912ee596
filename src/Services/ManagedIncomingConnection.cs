using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// One incoming session as the connection manager and the desktop host see it.
    /// </summary>
    internal sealed class ManagedIncomingConnection : IDisposable
    {
        private readonly CancellationTokenSource linked;
        private volatile bool videoDeferred;

        internal ManagedIncomingConnection(HostSession host, CancellationTokenSource linked, HostPermission permissions,
            ManagedRuntimeProfile runtime, string route, string relayAddress)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            this.linked = linked ?? throw new ArgumentNullException(nameof(linked));
            Lifetime = linked.Token;
            Runtime = runtime;
            Route = route;
            RelayAddress = relayAddress;
        }

        internal int Id { get; set; }
        internal HostSession Host { get; }
        internal ManagedRuntimeProfile Runtime { get; }
        /// <summary>Ends when the session closes.</summary>
        internal CancellationToken Lifetime { get; }
        internal string Route { get; }
        internal string RelayAddress { get; }
        internal LoginRequest Login { get; private set; }
        internal HostPermission Permissions => Host.Permissions;
        internal HostAuthenticationState AuthenticationState { get; private set; }
        internal bool AuthorizedByPassword { get; private set; }
        /// <summary>Desktop video is held back while an elevated process takes over.</summary>
        internal bool DesktopVideoDeferred => videoDeferred;

        internal void UpdateAuthentication(HostAuthenticationResult result, LoginRequest login)
        {
            Login = login;
            AuthenticationState = result.State;
            AuthorizedByPassword = result.ByPassword;
        }

        internal Task ApproveAsync() => Host.ApproveAsync(Lifetime);

        internal void Close()
        {
            try { linked.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        internal void DeferDesktopVideoForElevation() => videoDeferred = true;

        internal void ResumeDeferredDesktopVideo() => videoDeferred = false;

        /// <summary>
        /// Starts this program elevated with --take-host so it takes the host role over; false when
        /// already elevated or the user declined the UAC prompt. <paramref name="silent"/> is not
        /// read: the UAC prompt always shows. Once the elevated copy has started, this instance
        /// hands the host over to it (<see cref="HandOverToElevatedHostAsync"/>).
        /// </summary>
        internal async Task<bool> RequestLocalElevationAsync(bool silent, CancellationToken token)
        {
            bool started = await Task.Run(() =>
            {
                if (WindowsElevation.IsElevated()) return false;
                try
                {
                    using (Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--take-host")
                    { UseShellExecute = true, Verb = "runas" }))
                        return true;
                }
                catch (Win32Exception error)
                {
                    WpfClientLog.Info("Elevated take-host start declined: " + error.Message);
                    return false;
                }
            }, token).ConfigureAwait(false);
            if (started) await HandOverToElevatedHostAsync().ConfigureAwait(false);
            return started;
        }

        /// <summary>
        /// The one hand-over for both starts (the viewer's request and the connection manager's
        /// accept with elevation). The grant, saved as the window saves it on accept, lets the
        /// elevated copy accept this peer's reconnect; the empty ElevationResponse sets the viewer
        /// waiting for that reconnect; then this instance releases the hub, the settings and the
        /// main instance (which the --take-host start waits for) and ends. The release is queued:
        /// the bridge's Execute holds the dispatcher while the request runs.
        /// </summary>
        private async Task HandOverToElevatedHostAsync()
        {
            Views.ConnectionManagerWindow.SaveReconnectGrant(Login?.MyId, true);
            try
            {
                await Host.SendAsync(new Message { Misc = new Misc { ElevationResponse = "" } }, HostPermission.None, Lifetime)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException || error is ObjectDisposedException || error is InvalidOperationException)
            {
                WpfClientLog.Info("Elevation response not sent: " + error.Message);
            }
            finally
            {
                var app = (App)System.Windows.Application.Current;
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    app.ReleaseHostForElevatedTakeover();
                    app.RequestExit();
                }));
            }
        }

        /// <summary>
        /// Asks the local user, on the UI thread, whether the viewer may elevate the host.
        /// </summary>
        internal static Task<bool> AskLocalUserForElevationAsync()
            => System.Windows.Application.Current.Dispatcher.InvokeAsync(Views.ElevationConsentWindow.Confirm).Task;

        internal Task SendChatAsync(string text)
            => Host.SendAsync(new Message { Misc = new Misc { ChatMessage = new ChatMessage { Text = text } } }, HostPermission.None, Lifetime);

        /// <summary>Switches a permission and tells the controller about those it shows.</summary>
        internal Task SetPermissionAsync(HostPermission permission, bool enabled)
        {
            Host.SetPermission(permission, enabled);
            PermissionInfo.Types.Permission shown;
            switch (permission)
            {
                case HostPermission.Keyboard: shown = PermissionInfo.Types.Permission.Keyboard; break;
                case HostPermission.Clipboard: shown = PermissionInfo.Types.Permission.Clipboard; break;
                case HostPermission.Audio: shown = PermissionInfo.Types.Permission.Audio; break;
                case HostPermission.File: shown = PermissionInfo.Types.Permission.File; break;
                case HostPermission.Recording: shown = PermissionInfo.Types.Permission.Recording; break;
                case HostPermission.BlockInput: shown = PermissionInfo.Types.Permission.BlockInput; break;
                default: return Task.CompletedTask;
            }
            if (AuthenticationState != HostAuthenticationState.Authorized) return Task.CompletedTask;
            return Host.SendAsync(new Message { Misc = new Misc { PermissionInfo = new PermissionInfo { Permission = shown, Enabled = enabled } } },
                HostPermission.None, Lifetime);
        }

        public void Dispose() => Close();
    }
}
