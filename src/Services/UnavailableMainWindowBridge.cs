/*
 * Implements both the main window bridge and the client settings facade as an object that reports
 * itself unavailable. Every getter returns an empty string, false, or empty JSON. Every setter and
 * action does nothing. Callers can therefore run their normal code paths against it without
 * needing a null check.
 */
using DalraVio.Client.Wpf.Models;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class UnavailableMainWindowBridge : IMainWindowBridge, IClientSettingsFacade
    {
        public bool IsAvailable => false;
        public string GetId() => "";
        public string GetTemporaryPassword() => "";
        public void Initialize() {}
        public void Initialize(bool startHost) {}
        public void CheckMouseTime() {}
        public string GetOption(string key) => "";
        public void SetOption(string key, string value) {}
        public string GetLocalOption(string key) => "";
        public void SetLocalOption(string key, string value) {}
        public string GetUserDefaultOption(string key) => "";
        public void SetUserDefaultOption(string key, string value) {}
        public string GetVideoSaveDirectory() => "";
        public void UpdateTemporaryPassword() {}
        /// <summary>
        /// Password and peer changes all report failure by returning false, so callers see that
        /// nothing was stored.
        /// </summary>
        public bool SetPermanentPassword(string password) => false;
        public bool SetPermanentPasswordEnabled(bool enabled) => false;
        public bool HasPermanentPassword() => false;
        public bool IsPermanentPasswordEnabled() => false;
        /// <summary>
        /// Callers that parse the status still get a valid JSON object, whose only field is
        /// status_num set to -1.
        /// </summary>
        public string GetConnectStatusJson() => "{\"status_num\":-1}";
        /// <summary>
        /// The session list getters return an empty JSON array rather than an empty string, so list
        /// parsers get zero entries instead of a parse failure.
        /// </summary>
        public string GetRecentSessionsJson() => "[]";
        public string GetFavoriteSessionsJson() => "[]";
        public string GetDiscoveredSessionsJson() => "[]";
        public string GetAddressBookSessionsJson() => "[]";
        public bool SetPeerFavorite(string id, bool favorite) => false;
        public bool DiscoverLanPeers() => false;
        public void RefreshPeerOnline() {}
        public string GetAddressBookAlias(string id) => "";
        public bool AddAddressBookPeer(PeerSessionModel peer) => false;
        public bool RemoveAddressBookPeer(string id) => false;
        public bool RemoveRecentPeer(string id) => false;
        public bool RemoveDiscoveredPeer(string id) => false;
        public bool SetPeerAlias(string id, string alias) => false;
        public void RecordRecentPeer(string id) {}
    }
}
