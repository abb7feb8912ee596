using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Client.Wpf.Models;
using Google.Protobuf;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The main window's bridge under the managed host: settings through the host's facade, id and
    /// passwords from the host runtime, peer lists in ManagedPeerLists, online states from the hub
    /// (ManagedPeerOnlineQuery) and LAN peers from a broadcast ping that ManagedLanDiscoveryOwner
    /// answers on other machines.
    /// </summary>
    internal sealed class ManagedMainWindowBridge : IMainWindowBridge
    {
        private static readonly TimeSpan OnlineQueryInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan LanReplyWindow = TimeSpan.FromSeconds(3);
        private readonly ManagedHostRuntimeOwner _runtime;
        private readonly IClientSettingsFacade _settings;
        private readonly ManagedPeerLists _peers;
        private DateTime _lastOnlineQueryUtc = DateTime.MinValue;
        private int _onlineQueryRunning;

        internal ManagedMainWindowBridge(ManagedHostRuntimeOwner runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _settings = runtime.ClientSettings;
            _peers = new ManagedPeerLists(_settings);
            runtime.SetPeerInformationSink((peerId, information) =>
                _peers.RememberPeerInformation(peerId, information?.Username, information?.Hostname, information?.Platform));
        }

        public bool IsAvailable => true;
        public string GetId() => _runtime.LocalId;
        public string GetTemporaryPassword() => _runtime.TemporaryPassword;
        public void Initialize() => _settings.Initialize();
        public void Initialize(bool startHost) => _settings.Initialize();

        /// <summary>Nothing to do: the managed host keeps no native input clock.</summary>
        public void CheckMouseTime()
        {
        }

        public string GetOption(string key) => _settings.GetOption(key);
        public void SetOption(string key, string value) => _settings.SetOption(key, value);
        public string GetLocalOption(string key) => _settings.GetLocalOption(key);
        public void SetLocalOption(string key, string value) => _settings.SetLocalOption(key, value);
        public string GetUserDefaultOption(string key) => _settings.GetUserDefaultOption(key);
        public void SetUserDefaultOption(string key, string value) => _settings.SetUserDefaultOption(key, value);
        public string GetVideoSaveDirectory() => _settings.GetVideoSaveDirectory();
        public void UpdateTemporaryPassword() => _settings.UpdateTemporaryPassword();
        public bool HasPermanentPassword() => _settings.HasPermanentPassword();
        public bool IsPermanentPasswordEnabled() => _settings.IsPermanentPasswordEnabled();
        public bool SetPermanentPasswordEnabled(bool enabled) => _settings.SetPermanentPasswordEnabled(enabled);

        public bool SetPermanentPassword(string password)
        {
            try
            {
                _runtime.SetPermanentPassword(password);
                return true;
            }
            catch (Exception error)
            {
                WpfClientLog.Error("Managed permanent password update failed.", error);
                return false;
            }
        }

        /// <summary>
        /// status_num: 1 registered with the hub, 0 connecting, -1 failed or stopped.
        /// </summary>
        public string GetConnectStatusJson()
        {
            var state = _runtime.NetworkState;
            return "{\"status_num\":" + (state == LocalHostNetworkState.Connected ? 1 : state == LocalHostNetworkState.Starting ? 0 : -1) + "}";
        }

        public string GetRecentSessionsJson() => _peers.RecentJson();
        public string GetFavoriteSessionsJson() => _peers.FavoriteJson();
        public string GetDiscoveredSessionsJson() => _peers.DiscoveredJson();
        public string GetAddressBookSessionsJson() => _peers.AddressBookJson();
        public bool SetPeerFavorite(string id, bool favorite) => _peers.SetFavorite(id, favorite);
        public string GetAddressBookAlias(string id) => _peers.AddressBookAlias(id);
        public bool AddAddressBookPeer(PeerSessionModel peer) => _peers.AddAddressBook(peer);
        public bool RemoveAddressBookPeer(string id) => _peers.RemoveAddressBook(id);
        public bool RemoveRecentPeer(string id) => _peers.RemoveRecent(id);
        public bool RemoveDiscoveredPeer(string id) => _peers.RemoveDiscovered(id);
        public bool SetPeerAlias(string id, string alias) => _peers.SetAlias(id, alias);
        public void RecordRecentPeer(string id) => _peers.RecordRecent(id);

        /// <summary>
        /// The connection manager shows an incoming peer by its address-book alias when it has one.
        /// </summary>
        internal string ResolveIncomingOperatorName(string peerId, string name) => _peers.AddressBookAlias(peerId);

        /// <summary>
        /// Called every second; asks the hub at most every 30 s, in the background.
        /// </summary>
        public void RefreshPeerOnline()
        {
            if (DateTime.UtcNow - _lastOnlineQueryUtc < OnlineQueryInterval || Interlocked.Exchange(ref _onlineQueryRunning, 1) == 1)
                return;
            _lastOnlineQueryUtc = DateTime.UtcNow;
            var hub = _runtime.ResolveHubEndpoint();
            var localId = _runtime.LocalId;
            var ids = _peers.StoredPeerIds();
            Task.Run(async () =>
            {
                try
                {
                    _peers.SetOnline(await ManagedPeerOnlineQuery.QueryAsync(hub, localId, ids, CancellationToken.None).ConfigureAwait(false));
                }
                catch (Exception error)
                {
                    WpfClientLog.Info("Peer online query failed: " + error.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _onlineQueryRunning, 0);
                }
            });
        }

        /// <summary>
        /// Broadcasts one discovery ping and collects the replies for three seconds in the
        /// background.
        /// </summary>
        public bool DiscoverLanPeers()
        {
            var localId = _runtime.LocalId;
            UdpClient client;
            try
            {
                client = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                var ping = new Hbb.RendezvousMessage { PeerDiscovery = new Hbb.PeerDiscovery { Cmd = "ping", Id = localId } }.ToByteArray();
                client.Send(ping, ping.Length, new IPEndPoint(IPAddress.Broadcast, ManagedLanDiscoveryOwner.Port));
            }
            catch (SocketException error)
            {
                WpfClientLog.Info("LAN discovery ping failed: " + error.Message);
                return false;
            }
            Task.Run(() => CollectLanRepliesAsync(client, localId));
            return true;
        }

        private async Task CollectLanRepliesAsync(UdpClient client, string localId)
        {
            using (client)
            {
                var deadline = DateTime.UtcNow + LanReplyWindow;
                while (true)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return;
                    var receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, Task.Delay(left)).ConfigureAwait(false) != receive)
                        return;
                    try
                    {
                        var reply = Hbb.RendezvousMessage.Parser.ParseFrom((await receive.ConfigureAwait(false)).Buffer).PeerDiscovery;
                        if (reply is not null && string.Equals(reply.Cmd, "pong", StringComparison.OrdinalIgnoreCase) && !string.Equals(reply.Id, localId, StringComparison.OrdinalIgnoreCase))
                            _peers.AddDiscovered(reply.Id, reply.Username, reply.Hostname, reply.Platform);
                    }
                    catch (Exception error) when (error is InvalidProtocolBufferException || error is SocketException)
                    {
                        // A malformed reply, or a reset reported for an unreachable address: keep
                        // listening.
                    }
                }
            }
        }
    }
}
