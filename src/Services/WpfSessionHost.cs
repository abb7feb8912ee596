using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalraVio.Client.Wpf.Views;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Opens outgoing sessions (desktop, camera, terminal, files, RDP) in their windows, each over
    /// the managed DalraVio.Session path with the profile the running host runtime holds
    /// (ManagedRuntimeLease). Remembers for a while which peers needed the relay, so the next
    /// connect to them opens on the relay.
    /// </summary>
    internal sealed class WpfSessionHost
    {
        private static readonly TimeSpan RelayFallbackMemory = TimeSpan.FromMinutes(30);
        private static readonly ConcurrentDictionary<string, DateTime> RelayFallbacks = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static int openSessions;

        /// <summary>True while any outgoing session window is open.</summary>
        internal static bool HasBusyOutgoingSession() => Volatile.Read(ref openSessions) > 0;

        internal static void RememberRecentRelayFallback(string peerId, string sessionMode)
        {
            if (!string.IsNullOrWhiteSpace(peerId)) RelayFallbacks[Key(peerId, sessionMode)] = DateTime.UtcNow;
        }

        internal static void ClearRecentRelayFallback(string peerId, string sessionMode)
        {
            if (!string.IsNullOrWhiteSpace(peerId)) RelayFallbacks.TryRemove(Key(peerId, sessionMode), out _);
        }

        private static string Key(string peerId, string sessionMode) => peerId.Trim() + "\n" + (sessionMode ?? "connect").Trim();

        /// <summary>
        /// The relay flag and the reason the viewer logs and checks (see IsManualForceRelayRoute).
        /// </summary>
        private static bool Relay(string peerId, string sessionMode, bool forceRelay, out string reason)
        {
            reason = forceRelay ? "requested" : "";
            if (forceRelay || !RelayFallbacks.TryGetValue(Key(peerId, sessionMode), out DateTime when)) return forceRelay;
            if (DateTime.UtcNow - when > RelayFallbackMemory) { RelayFallbacks.TryRemove(Key(peerId, sessionMode), out _); return false; }
            reason = "recent-relay-fallback";
            return true;
        }

        internal void StartConnection(string id, string password, bool forceRelay) => StartDesktop(id, "connect", password, forceRelay);

        internal void StartViewCamera(string id, string password, bool forceRelay) => StartDesktop(id, "view-camera", password, forceRelay);

        /// <summary>
        /// The login carries no elevation request, so an admin terminal opens as the host user's
        /// terminal.
        /// </summary>
        internal void StartTerminal(string id, bool admin, string password, bool forceRelay) => StartDesktop(id, "terminal", password, forceRelay);

        private static void StartDesktop(string id, string mode, string password, bool forceRelay)
        {
            var factory = new ManagedOutgoingDesktopFactory(id, password, mode);
            bool relay = Relay(id, mode, forceRelay, out string reason);
            var session = new RemoteSessionWindow(id.Trim(), mode, factory.CreateAsync, GlobalOption, VideoDirectory, relay, reason);
            Interlocked.Increment(ref openSessions);
            int ended = 0;
            session.HostCloseRequested += (_, _) => { if (Interlocked.Exchange(ref ended, 1) == 0) Interlocked.Decrement(ref openSessions); };
            ViewerShellWindow.Open(session);
        }

        /// <summary>
        /// <paramref name="holdRemoteInputForFileTransfer"/> comes from a viewer without a live
        /// session; the separate file session needs nothing more.
        /// </summary>
        internal void StartFileTransfer(string id, string password, bool forceRelay, bool holdRemoteInputForFileTransfer = false)
            => _ = OpenFileTransferAsync(id, password, Relay(id, "file-transfer", forceRelay, out _));

        private static async Task OpenFileTransferAsync(string id, string password, bool forceRelay)
        {
            try
            {
                ManagedFileSessionConfiguration configuration = await ManagedOutgoingFileFactory.CreateAsync(id, password, forceRelay);
                Show(new FileTransferWindow(id.Trim(), password ?? "", forceRelay, configuration));
            }
            catch (Exception error)
            {
                WpfClientLog.Error("File transfer could not start.", error);
                MessageBox.Show(error.Message, "DalraVio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Files over the live desktop session <paramref name="sessionId"/>, which the peer already
        /// admitted.
        /// </summary>
        internal void StartFileTransferOnDesktop(ulong sessionId, string peerId)
        {
            var window = new FileTransferWindow(peerId, "", false, null, true);
            window.BindDesktopSession(sessionId);
            Show(window);
        }

        internal void StartRdp(string id, string password, bool forceRelay)
            => Show(new ManagedRdpWindow(id, password, Relay(id, "rdp", forceRelay, out _)));

        private static void Show(Window window)
        {
            Interlocked.Increment(ref openSessions);
            window.Closed += (_, _) => Interlocked.Decrement(ref openSessions);
            window.Show();
        }

        private static string GlobalOption(string key) => (Application.Current as App)?.ClientSettings?.GetOption(key) ?? "";

        private static string VideoDirectory()
        {
            string folder = (Application.Current as App)?.ClientSettings?.GetVideoSaveDirectory();
            return string.IsNullOrWhiteSpace(folder) ? ManagedOutgoingDesktopFactory.DefaultVideoDirectory() : folder;
        }
    }
}
