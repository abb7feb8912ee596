using System;
using System.IO;
using System.Linq;
using DalraVio.Client.Wpf.Infrastructure;

namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One peer in the recent, favourite, LAN and address-book lists.
    /// </summary>
    public sealed class PeerSessionModel : ObservableObject
    {
        private string _id;
        private string _username;
        private string _hostname;
        private string _platform;
        private string _alias;
        private string _password;
        private string[] _tags;
        private string _note;
        private bool _isFavorite;
        private bool _isAddressBookEntry;
        private bool _isLanDiscovered;
        private bool _online;
        private bool _onlineKnown;

        /// <summary>
        /// Raised with the compact peer id when a new preview image for that peer has been saved.
        /// </summary>
        public static event Action<string> PreviewSaved;

        public string Id { get { return _id; } set { if (SetProperty(ref _id, value)) { OnPropertyChanged("DisplayName"); OnPropertyChanged("PreviewImagePath"); } } }
        public string Username { get { return _username; } set { if (SetProperty(ref _username, value)) OnPropertyChanged("Subtitle"); } }
        public string Hostname { get { return _hostname; } set { if (SetProperty(ref _hostname, value)) OnPropertyChanged("Subtitle"); } }
        public string Platform { get { return _platform; } set { SetProperty(ref _platform, value); } }
        public string Alias { get { return _alias; } set { if (SetProperty(ref _alias, value)) OnPropertyChanged("DisplayName"); } }
        public string Password { get { return _password; } set { SetProperty(ref _password, value); } }
        public string[] Tags { get { return _tags; } set { if (SetProperty(ref _tags, value)) OnPropertyChanged("TagsText"); } }
        public string Note { get { return _note; } set { SetProperty(ref _note, value); } }
        public bool IsFavorite { get { return _isFavorite; } set { SetProperty(ref _isFavorite, value); } }
        public bool IsAddressBookEntry { get { return _isAddressBookEntry; } set { SetProperty(ref _isAddressBookEntry, value); } }
        public bool IsLanDiscovered { get { return _isLanDiscovered; } set { SetProperty(ref _isLanDiscovered, value); } }
        public bool Online { get { return _online; } set { SetProperty(ref _online, value); } }
        public bool OnlineKnown { get { return _onlineKnown; } set { SetProperty(ref _onlineKnown, value); } }

        /// <summary>
        /// The alias when one is set, otherwise the formatted id.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrWhiteSpace(Alias) ? FormatPeerId(Id) : Alias.Trim(); } }

        /// <summary>
        /// "user@host", or whichever of the two is known.
        /// </summary>
        public string Subtitle
        {
            get
            {
                string user = (Username ?? string.Empty).Trim();
                string host = (Hostname ?? string.Empty).Trim();
                return user.Length > 0 && host.Length > 0 ? user + "@" + host : user + host;
            }
        }

        public string TagsText { get { return Tags == null ? string.Empty : string.Join(", ", Tags); } }

        public string PreviewImagePath { get { return GetPreviewImagePath(Id); } }

        public void RaisePreviewChanged()
        {
            OnPropertyChanged("PreviewImagePath");
        }

        /// <summary>
        /// The id without any whitespace, e.g. " 123 456 789" gives "123456789"; null gives "".
        /// </summary>
        public static string CompactPeerId(string id)
        {
            return id == null ? string.Empty : new string(id.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// A numeric id in groups of three digits, e.g. "123456789" gives "123 456 789"; other ids
        /// are only compacted.
        /// </summary>
        public static string FormatPeerId(string id)
        {
            string compact = CompactPeerId(id);
            if (compact.Length == 0 || !compact.All(c => c >= '0' && c <= '9')) return compact;
            var groups = Enumerable.Range(0, (compact.Length + 2) / 3)
                .Select(i => compact.Substring(i * 3, Math.Min(3, compact.Length - i * 3)));
            return string.Join(" ", groups);
        }

        /// <summary>
        /// The wallpaper preview of a peer, %LOCALAPPDATA%\DalraVio\previews\{compact id}.jpg.
        /// </summary>
        public static string GetPreviewImagePath(string id)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraVio",
                "previews",
                CompactPeerId(id) + ".jpg");
        }

        public static void NotifyPreviewSaved(string id)
        {
            PreviewSaved?.Invoke(id);
        }
    }
}
