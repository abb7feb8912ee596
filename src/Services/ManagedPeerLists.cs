using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using DalraVio.Client.Wpf.Models;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The main window's peer lists under the managed host. Recent, favourite and address-book
    /// peers are kept as JSON in local options; an address-book password is stored protected for
    /// the Windows account (DPAPI). LAN-discovered peers and online states live in memory only.
    /// The lists are handed to the view model as JSON arrays of peer objects.
    /// </summary>
    internal sealed class ManagedPeerLists
    {
        internal const string RecentOptionKey = "wpf-recent-peers";
        internal const string FavoriteOptionKey = "wpf-favorite-peers";
        internal const string AddressBookOptionKey = "wpf-address-book";
        private const int MaxRecent = 30;
        private static readonly TimeSpan DiscoveredLifetime = TimeSpan.FromSeconds(30);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly IClientSettingsFacade _settings;
        private readonly object _gate = new object();
        private readonly ConcurrentDictionary<string, Entry> _discovered = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _discoveredSeen = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, bool> _online = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal ManagedPeerLists(IClientSettingsFacade settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        internal string RecentJson() => ToJson(Load(RecentOptionKey), includePassword: false);
        internal string FavoriteJson() => ToJson(Load(FavoriteOptionKey), includePassword: false);
        internal string AddressBookJson() => ToJson(Load(AddressBookOptionKey), includePassword: true);

        /// <summary>The LAN peers that answered a discovery ping in the last 30 seconds.</summary>
        internal string DiscoveredJson()
        {
            var since = DateTime.UtcNow - DiscoveredLifetime;
            return ToJson(_discovered.Values.Where(peer => _discoveredSeen.TryGetValue(peer.Id, out var seen) && seen >= since)
                .OrderBy(peer => peer.Id, StringComparer.OrdinalIgnoreCase).ToList(), includePassword: false);
        }

        /// <summary>
        /// Moves the peer to the front of the recent list, which keeps the 30 latest.
        /// </summary>
        internal void RecordRecent(string id)
        {
            id = PeerSessionModel.CompactPeerId(id);
            if (id.Length == 0) return;
            Change(RecentOptionKey, list =>
            {
                var entry = Find(list, id) ?? new Entry { Id = id };
                list.Remove(entry);
                list.Insert(0, entry);
                if (list.Count > MaxRecent) list.RemoveRange(MaxRecent, list.Count - MaxRecent);
                return true;
            });
        }

        internal bool SetFavorite(string id, bool favorite)
        {
            id = PeerSessionModel.CompactPeerId(id);
            if (id.Length == 0) return false;
            var known = Find(Load(RecentOptionKey), id) ?? Find(Load(AddressBookOptionKey), id) ?? _discovered.Values.FirstOrDefault(peer => Same(peer.Id, id));
            return Change(FavoriteOptionKey, list =>
            {
                var entry = Find(list, id);
                if (!favorite) return entry is not null && list.Remove(entry);
                if (entry is null) list.Add(known is null ? new Entry { Id = id } : known.CopyWithoutPassword());
                return true;
            });
        }

        /// <summary>
        /// Adds the peer, or updates the entry of the same id; an empty value keeps the stored one.
        /// </summary>
        internal bool AddAddressBook(PeerSessionModel peer)
        {
            var id = PeerSessionModel.CompactPeerId(peer?.Id);
            if (id.Length == 0) return false;
            return Change(AddressBookOptionKey, list =>
            {
                var entry = Find(list, id);
                if (entry is null) list.Add(entry = new Entry { Id = id });
                entry.Alias = string.IsNullOrEmpty(peer!.Alias) ? entry.Alias : peer.Alias;
                entry.Note = string.IsNullOrEmpty(peer.Note) ? entry.Note : peer.Note;
                entry.Tags = peer.Tags == null || peer.Tags.Length == 0 ? entry.Tags : peer.Tags;
                entry.Username = string.IsNullOrEmpty(peer.Username) ? entry.Username : peer.Username;
                entry.Hostname = string.IsNullOrEmpty(peer.Hostname) ? entry.Hostname : peer.Hostname;
                entry.Platform = string.IsNullOrEmpty(peer.Platform) ? entry.Platform : peer.Platform;
                if (!string.IsNullOrEmpty(peer.Password)) entry.Password = Protect(peer.Password);
                return true;
            });
        }

        internal bool RemoveAddressBook(string id) => Remove(AddressBookOptionKey, id);
        internal bool RemoveRecent(string id) => Remove(RecentOptionKey, id);
        internal bool RemoveDiscovered(string id) => _discovered.TryRemove(PeerSessionModel.CompactPeerId(id), out _);

        /// <summary>
        /// Sets the alias on every stored list that holds the peer; false when none does.
        /// </summary>
        internal bool SetAlias(string id, string alias)
        {
            id = PeerSessionModel.CompactPeerId(id);
            var found = false;
            foreach (var key in new[] { RecentOptionKey, FavoriteOptionKey, AddressBookOptionKey })
                found |= Change(key, list => Update(Find(list, id), entry => entry.Alias = (alias ?? string.Empty).Trim()));
            return found;
        }

        internal string AddressBookAlias(string id) => Find(Load(AddressBookOptionKey), PeerSessionModel.CompactPeerId(id))?.Alias ?? string.Empty;

        /// <summary>
        /// Keeps the user, computer and platform a connected peer reported, on every list that
        /// holds it.
        /// </summary>
        internal void RememberPeerInformation(string id, string username, string hostname, string platform)
        {
            id = PeerSessionModel.CompactPeerId(id);
            foreach (var key in new[] { RecentOptionKey, FavoriteOptionKey, AddressBookOptionKey })
                Change(key, list => Update(Find(list, id), entry =>
                {
                    entry.Username = username ?? string.Empty;
                    entry.Hostname = hostname ?? string.Empty;
                    entry.Platform = platform ?? string.Empty;
                }));
        }

        internal void AddDiscovered(string id, string username, string hostname, string platform)
        {
            id = PeerSessionModel.CompactPeerId(id);
            if (id.Length == 0) return;
            _discovered[id] = new Entry { Id = id, Username = username ?? string.Empty, Hostname = hostname ?? string.Empty, Platform = platform ?? string.Empty };
            _discoveredSeen[id] = DateTime.UtcNow;
        }

        internal void SetOnline(IReadOnlyDictionary<string, bool> states)
        {
            foreach (var state in states)
                _online[state.Key] = state.Value;
        }

        /// <summary>The stored peers whose online state is worth asking the hub for.</summary>
        internal List<string> StoredPeerIds()
            => Load(RecentOptionKey).Concat(Load(FavoriteOptionKey)).Concat(Load(AddressBookOptionKey))
                .Select(entry => entry.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        private string ToJson(List<Entry> entries, bool includePassword)
        {
            var favorites = Load(FavoriteOptionKey);
            var book = Load(AddressBookOptionKey);
            return Json.Serialize(entries.Select(entry => new Dictionary<string, object>
            {
                ["id"] = entry.Id,
                ["alias"] = entry.Alias,
                ["username"] = entry.Username,
                ["hostname"] = entry.Hostname,
                ["platform"] = entry.Platform,
                ["password"] = includePassword ? Unprotect(entry.Password) : string.Empty,
                ["tags"] = entry.Tags ?? new string[0],
                ["note"] = entry.Note,
                ["is_favorite"] = Find(favorites, entry.Id) is not null,
                ["is_address_book"] = Find(book, entry.Id) is not null,
                ["online"] = _online.TryGetValue(entry.Id, out var online) && online,
                ["online_known"] = _online.ContainsKey(entry.Id)
            }).ToList());
        }

        private bool Remove(string key, string id)
            => Change(key, list => Update(Find(list, PeerSessionModel.CompactPeerId(id)), entry => list.Remove(entry)));

        private List<Entry> Load(string key)
        {
            var text = _settings.GetLocalOption(key);
            if (string.IsNullOrWhiteSpace(text)) return new List<Entry>();
            try
            {
                return Json.Deserialize<List<Entry>>(text) ?? new List<Entry>();
            }
            catch (ArgumentException error)
            {
                WpfClientLog.Info("Stored peer list " + key + " is unreadable and is read as empty: " + error.Message);
                return new List<Entry>();
            }
        }

        /// <summary>
        /// Reads, changes and writes one list under the gate; nothing is written when change
        /// returns false.
        /// </summary>
        private bool Change(string key, Func<List<Entry>, bool> change)
        {
            lock (_gate)
            {
                var list = Load(key);
                if (!change(list)) return false;
                _settings.SetLocalOption(key, Json.Serialize(list));
                return true;
            }
        }

        private static bool Update(Entry? entry, Action<Entry> update)
        {
            if (entry is null) return false;
            update(entry);
            return true;
        }

        private static Entry? Find(List<Entry> list, string id) => list.FirstOrDefault(entry => Same(entry.Id, id));

        private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        private static string Protect(string password)
            => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

        private static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return string.Empty;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception error) when (error is CryptographicException || error is FormatException)
            {
                WpfClientLog.Info("A saved address-book password could not be read: " + error.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// One stored peer; public fields so the serializer reads and writes them.
        /// </summary>
        public sealed class Entry
        {
            public string Id = string.Empty;
            public string Alias = string.Empty;
            public string Username = string.Empty;
            public string Hostname = string.Empty;
            public string Platform = string.Empty;
            public string Password = string.Empty;
            public string Note = string.Empty;
            public string[] Tags = new string[0];

            internal Entry CopyWithoutPassword() => new Entry { Id = Id, Alias = Alias, Username = Username, Hostname = Hostname, Platform = Platform, Note = Note, Tags = Tags };
        }
    }
}
