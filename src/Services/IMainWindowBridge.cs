/*
 * Extends the settings facade with main-window operations: reading the local id and temporary
 * password, and initializing with or without a host. It also manages recent, favorite, discovered
 * and address book peer lists, which it returns as JSON strings. Favorites, aliases and removals
 * address each peer by its string id.
 */
namespace DalraVio.Client.Wpf.Services
{
    internal interface IMainWindowBridge : IClientSettingsFacade
    {
        bool IsAvailable { get; }
        string GetId();
        string GetTemporaryPassword();
        /// <summary>
        /// Overloads the inherited parameterless Initialize with a flag that says whether to start
        /// the host.
        /// </summary>
        void Initialize(bool startHost);
        void CheckMouseTime();
        bool SetPermanentPassword(string password);
        string GetConnectStatusJson();
        string GetRecentSessionsJson();
        string GetFavoriteSessionsJson();
        string GetDiscoveredSessionsJson();
        string GetAddressBookSessionsJson();
        bool SetPeerFavorite(string id, bool favorite);
        bool DiscoverLanPeers();
        void RefreshPeerOnline();
        string GetAddressBookAlias(string id);
        bool AddAddressBookPeer(DalraVio.Client.Wpf.Models.PeerSessionModel peer);
        bool RemoveAddressBookPeer(string id);
        bool RemoveRecentPeer(string id);
        bool RemoveDiscoveredPeer(string id);
        bool SetPeerAlias(string id, string alias);
        void RecordRecentPeer(string id);
    }
}
