/*
 * Tracks incoming host connections under small integer ids and reports their state to one UI
 * handler as named JSON events. CreateHostConfiguration wires the bridge into the host
 * configuration. Opening a connection registers it, authentication changes and chat messages emit
 * events, and closing unregisters it. The UI acts on a connection by id through the public
 * methods. Each looks the connection up in the shared dictionary, runs the async operation to
 * completion and answers true or false. Events are dropped until Start installs a handler, and
 * Start replays the connections already registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedConnectionManagerBridge : IConnectionManagerBridge, IDisposable
    {
        /// <summary>
        /// Holds live connections keyed by the id OpenedAsync assigns. Entries leave through
        /// Remove, ClosedAsync or Dispose, and each acts only on an entry its own TryRemove took,
        /// so at most one of them handles a given connection.
        /// </summary>
        private readonly ConcurrentDictionary<int, ManagedIncomingConnection> connections = new ConcurrentDictionary<int, ManagedIncomingConnection>();
        /// <summary>
        /// Guards onEvent only. Emit copies the handler under the lock and calls it outside, so the
        /// handler never runs with the lock held.
        /// </summary>
        private readonly object eventGate = new object();
        private Action<string, string> onEvent;
        /// <summary>
        /// Holds the last id handed out. It starts at 0, so the first connection gets 1 and 0 never
        /// names a registered connection.
        /// </summary>
        private int nextId;

        internal int ConnectionCount => connections.Count;

        internal ManagedIncomingHostConfiguration CreateHostConfiguration(
            HostPermission permissions,
            Func<IPAddress, bool> admitAddress,
            Func<LoginRequest, CancellationToken, Task<string>> validateLogin,
            Func<LoginRequest, CancellationToken, Task<PeerInfo>> activate,
            Func<HostTrustedDevice, CancellationToken, Task> saveTrustedDevice,
            Func<ManagedIncomingConnection, HostApplicationPacket, Task> receive,
            Func<ManagedIncomingConnection, HostAuthenticationResult, LoginRequest, Task> authenticationChanged)
        {
            // The bridge's callbacks run before the caller's. AuthenticationChanged emits the
            // updated connection and then calls the supplied delegate. Receive emits new-message
            // for a chat message before forwarding the packet. The UI therefore sees the change
            // even if the caller's delegate throws.
            return new ManagedIncomingHostConfiguration { Permissions = permissions, AdmitAddress = admitAddress, ValidateLogin = validateLogin, Activate = activate, SaveTrustedDevice = saveTrustedDevice, Opened = OpenedAsync, AuthenticationChanged = async (c, r, l) => { await AuthenticationChangedAsync(c, r, l).ConfigureAwait(false); await authenticationChanged(c, r, l).ConfigureAwait(false); }, Receive = async (c, p) => { p.DemandCurrent(HostPermission.None); if (p.Message.Misc?.ChatMessage != null) Emit("new-message", new { id = c.Id, text = p.Message.Misc.ChatMessage.Text }); await receive(c, p).ConfigureAwait(false); }, Closed = ClosedAsync };
        }

        /// <summary>
        /// Accepts one handler until Dispose clears it. A null handler, or a different one while
        /// another is set, returns false. Passing the same handler again succeeds and replays the
        /// connections.
        /// </summary>
        public bool Start(Action<string, string> handler)
        {
            if (handler == null) return false;
            lock (eventGate) { if (onEvent != null && !ReferenceEquals(onEvent, handler)) return false; onEvent = handler; }
            // Replays every registered connection as add-connection, so a handler attached after
            // connections opened still lists them.
            foreach (ManagedIncomingConnection c in connections.Values) EmitConnection(c);
            return true;
        }
        public bool RunNoUi() => true;
        public bool CanElevate() => !WindowsElevation.IsElevated();
        /// <summary>
        /// Execute returns true when the elevation request completes without throwing; the bool the
        /// request yields is not reported.
        /// </summary>
        public bool ElevatePortable(int id) { if (!connections.TryGetValue(id, out ManagedIncomingConnection c)) return false; return Execute(() => c.RequestLocalElevationAsync(false, CancellationToken.None)); }
        /// <summary>
        /// When this process is not elevated, desktop video is deferred before approval and
        /// elevation. The finally resumes it unless the request reported a handover, so an
        /// exception or a false result leaves video running. Approval is skipped for an already
        /// authorized connection.
        /// </summary>
        public bool AuthorizeAndElevatePortable(int id) { if (!connections.TryGetValue(id, out ManagedIncomingConnection c)) return false; return Execute(async () => { bool handedOver = false; bool defer = !WindowsElevation.IsElevated(); if (defer) c.DeferDesktopVideoForElevation(); try { if (c.AuthenticationState != HostAuthenticationState.Authorized) await c.ApproveAsync().ConfigureAwait(false); EmitConnection(c); handedOver = await c.RequestLocalElevationAsync(false, CancellationToken.None).ConfigureAwait(false); } finally { if (defer && !handedOver) c.ResumeDeferredDesktopVideo(); } }); }
        public bool SwitchBack(int id) => false;
        public bool HandleIncomingVoiceCall(int id, bool accept) => false;
        public bool CloseVoiceCall(int id) => false;
        /// <summary>
        /// Only checks that the id is still registered.
        /// </summary>
        public bool CheckClickTime(int id) => connections.ContainsKey(id);
        public bool Authorize(int id) { if (!connections.TryGetValue(id, out ManagedIncomingConnection c)) return false; return Execute(async () => { await c.ApproveAsync().ConfigureAwait(false); EmitConnection(c); }); }
        public bool Close(int id) => Remove(id);
        /// <summary>
        /// TryRemove comes first, so ClosedAsync or a second Remove for the same id finds nothing
        /// and does not emit remove-connection again.
        /// </summary>
        public bool Remove(int id) { if (!connections.TryRemove(id, out ManagedIncomingConnection c)) return false; c.Close(); Emit("remove-connection", new { id }); return true; }
        /// <summary>
        /// An unknown permission name fails before any work runs, the same as an unknown id. On
        /// success the refreshed connection is emitted.
        /// </summary>
        public bool SwitchPermission(int id, string name, bool enabled) { if (!connections.TryGetValue(id, out ManagedIncomingConnection c) || !TryPermission(name, out HostPermission p)) return false; return Execute(async () => { await c.SetPermissionAsync(p, enabled).ConfigureAwait(false); EmitConnection(c); }); }
        /// <summary>
        /// Blank or whitespace-only text is rejected without sending.
        /// </summary>
        public bool SendChat(int id, string text) { if (!connections.TryGetValue(id, out ManagedIncomingConnection c) || string.IsNullOrWhiteSpace(text)) return false; return Execute(() => c.SendChatAsync(text)); }

        private Task OpenedAsync(ManagedIncomingConnection connection)
        {
            // Interlocked.Increment gives each concurrent open its own id without a lock.
            int value = Interlocked.Increment(ref nextId);
            // After int.MaxValue the counter wraps to int.MinValue, so a non-positive value means
            // ids ran out. Throwing keeps 0 and negatives out of the dictionary, which the Id > 0
            // test in ClosedAsync relies on.
            if (value <= 0) throw new InvalidOperationException("Managed connection identifier exhausted.");
            connection.Id = value;
            if (!connections.TryAdd(value, connection)) throw new InvalidOperationException("Duplicate managed connection identifier.");
            return Task.CompletedTask;
        }
        private Task AuthenticationChangedAsync(ManagedIncomingConnection connection, HostAuthenticationResult result, LoginRequest login) { EmitConnection(connection); return Task.CompletedTask; }
        /// <summary>
        /// The Id &gt; 0 test skips any id this bridge never issued.
        /// </summary>
        private Task ClosedAsync(ManagedIncomingConnection connection) { if (connection.Id > 0 && connections.TryRemove(connection.Id, out _)) Emit("remove-connection", new { id = connection.Id }); return Task.CompletedTask; }
        private void EmitConnection(ManagedIncomingConnection connection)
        {
            LoginRequest login = connection.Login;
            // A connection without a login request is not reported; a later EmitConnection call
            // reports it once Login is set.
            if (login == null) return;
            HostPermission permissions = connection.Permissions;
            // The authorized flag also gates authorized_by_password, so that flag stays false
            // until the connection is authorized. The rdp key is always false.
            bool authorized = connection.AuthenticationState == HostAuthenticationState.Authorized;
            // The keys are the ones ConnectionManagerWindow.UpsertConnection reads.
            Emit("add-connection", new { id = connection.Id, peer_id = login.MyId ?? "", name = login.MyName ?? "", authorized, is_file_transfer = login.FileTransfer != null, is_view_camera = login.ViewCamera != null, is_terminal = login.Terminal != null, port_forward = login.PortForward == null ? "" : login.PortForward.Host, rdp = false, restart = Has(permissions, HostPermission.Restart), recording = Has(permissions, HostPermission.Recording), keyboard = Has(permissions, HostPermission.Keyboard), clipboard = Has(permissions, HostPermission.Clipboard), audio = Has(permissions, HostPermission.Audio), file = Has(permissions, HostPermission.File), block_input = Has(permissions, HostPermission.BlockInput), authorized_by_password = authorized && connection.AuthorizedByPassword, route = connection.Route ?? "", relay_server = connection.RelayAddress ?? "" });
        }
        private void Emit(string name, object value)
        {
            Action<string, string> handler;
            // With no handler, the null-conditional call skips serialization entirely, so events
            // before Start or after Dispose are lost.
            lock (eventGate) handler = onEvent;
            // A new serializer is built per call. Output over 2 * 1024 * 1024 = 2,097,152
            // characters, or nesting deeper than 8, makes Serialize throw to the caller.
            handler?.Invoke(name, new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 8 }.Serialize(value));
        }
        /// <summary>
        /// Blocks the calling thread until the action finishes and turns its outcome into a bool:
        /// true on completion, false with a log entry on any exception.
        /// </summary>
        private static bool Execute(Func<Task> action)
        {
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so the typed catches can match. ObjectDisposedException derives
            // from InvalidOperationException, so its catch must stay ahead of that one.
            try { action().GetAwaiter().GetResult(); return true; }
            catch (OperationCanceledException ex) { WpfClientLog.Info("WPF connection-manager action canceled: " + ex.Message); return false; }
            catch (ObjectDisposedException ex) { WpfClientLog.Info("WPF connection-manager action disposed: " + ex.Message); return false; }
            catch (InvalidOperationException ex) { WpfClientLog.Info("WPF connection-manager action invalid: " + ex.Message); return false; }
            catch (Exception ex) { WpfClientLog.Error("WPF connection-manager action failed.", ex); return false; }
        }
        /// <summary>
        /// True only when every bit of flag is set in value, so a multi-bit flag needs all its
        /// bits.
        /// </summary>
        private static bool Has(HostPermission value, HostPermission flag) => (value & flag) == flag;
        /// <summary>
        /// Maps the permission names the UI sends, which match the keys EmitConnection writes, to
        /// flags. Matching is exact and case-sensitive, and null falls to the default case.
        /// </summary>
        private static bool TryPermission(string name, out HostPermission value)
        {
            switch (name)
            {
                case "keyboard": value = HostPermission.Keyboard; return true;
                case "clipboard": value = HostPermission.Clipboard; return true;
                case "audio": value = HostPermission.Audio; return true;
                case "file": value = HostPermission.File; return true;
                case "restart": value = HostPermission.Restart; return true;
                case "recording": value = HostPermission.Recording; return true;
                case "block_input": value = HostPermission.BlockInput; return true;
                default: value = HostPermission.None; return false;
            }
        }

        /// <summary>
        /// Closes connections without emitting remove-connection, then clears the handler.
        /// TryRemove on each snapshot entry stops a connection that Remove already took from being
        /// closed twice.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<int, ManagedIncomingConnection> pair in connections.ToArray())
                if (connections.TryRemove(pair.Key, out ManagedIncomingConnection c)) c.Close();
            lock (eventGate) onEvent = null;
        }
    }
}
