/*
 * Acts as the main window's view model: a one-second dispatcher timer calls Refresh, which reads
 * the host state and the bridge, turns the results into status texts and brushes, and rebuilds
 * peer lists from JSON strings the bridge returns. Each list is rebuilt only when its JSON text
 * changes. ApplyPeerFilter then merges or picks a list, matches the search text and fills
 * DisplayedRecentSessions, while commands start sessions through WpfSessionHost. Network details
 * come from two caches: a static one filled by a thread-pool scan of the network adapters, and an
 * icanhazip lookup run on a task. Readiness is read back from the status texts, so
 * UpdateConnectStatus must assign them before RefreshHomeNetworkCard runs.
 */
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalraVio.Client.Wpf.ViewModels
{
    /// <summary>
    /// Exposes bindable state and commands for the main window and keeps them current by polling.
    /// Most state lives in four private peer lists, the collections bound by the view, and static
    /// network caches shared by all instances.
    /// </summary>
    public sealed class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Chooses the visible page. Home, Settings and Contacts all count as the "home surface" in
        /// IsHomeSurfaceVisible, which caps the number of displayed peers, so only Sessions shows
        /// the full list.
        /// </summary>
        private enum MainPageMode
        {
            Home,
            Sessions,
            Contacts,
            Settings
        }

        /// <summary>
        /// Chooses which source ApplyPeerFilter reads. Recent does not mean the recent list alone:
        /// it shows the merged union of recent, favorite, discovered and address-book peers.
        /// </summary>
        private enum PeerListMode
        {
            Recent,
            Favorites,
            Discovered,
            AddressBook
        }

        /// <summary>
        /// Upper bound on the entries RefreshRecentSessions keeps from the bridge JSON. The
        /// favorite, discovered and address-book lists are not capped.
        /// </summary>
        private const int MaxRecentSessions = 30;
        private const string DefaultRegistrationServer = "rendezvous.example";
        /// <summary>
        /// Sentinel for an unknown external address. It is compared by ordinal equality in
        /// HasExternalAddress, RefreshExternalAddressText and ApplyLookedUpExternalAddress, and it
        /// also seeds the static adapter cache, so every check stays consistent only while each one
        /// uses this constant.
        /// </summary>
        private const string UndeterminedExternalAddress = "не определяется";
        /// <summary>
        /// Age in seconds after which EnsureNicCache schedules a new adapter scan. Refresh runs
        /// every second, so the scan repeats about once per this period rather than on every tick.
        /// </summary>
        private const int NicCacheSeconds = 30;
        /// <summary>
        /// QueryIcanhazipPublicIPv4 tries the HTTPS address first and falls back to this plain-HTTP
        /// one only when the first request fails or returns no usable IPv4 text.
        /// </summary>
        private const string IcanhazipIpv4HttpsUrl = "https://ipv4.icanhazip.com/";
        private const string IcanhazipIpv4HttpUrl = "http://ipv4.icanhazip.com/";
        private readonly IMainWindowBridge _bridge;
        private readonly ILocalHostState _hostState;
        /// <summary>
        /// True only when the caller supplied a host state. In that case the bridge is not
        /// initialised here, and UpdateConnectStatus takes readiness from the host state's
        /// NetworkState instead of the bridge status JSON.
        /// </summary>
        private readonly bool _usesManagedHost;
        private readonly WpfSessionHost _wpfSessionHost;
        private readonly DispatcherTimer _refreshTimer;
        private string _myId;
        private string _oneTimePassword;
        private string _remoteId;
        private string _connectStatus;
        private Brush _connectStatusBrush;
        private string _serverStatusText;
        private Brush _serverStatusBrush;
        private string _hubStatusText;
        private Brush _hubStatusBrush;
        private string _hubDisplayText;
        private string _p2pStatusText;
        private Brush _p2pStatusBrush;
        private string _localAddressText;
        private string _externalAddressText;
        private string _registrationServerText;
        private string _permanentPasswordDisplay;
        private Brush _permanentPasswordBrush;
        private string _unattendedAccessText;
        private Brush _unattendedAccessBrush;
        private Brush _unattendedChipBackground;
        private Brush _unattendedChipBorder;
        private string _networkRouteText;
        private Brush _networkRouteBrush;
        private Brush _networkRouteChipBackground;
        private Brush _networkRouteChipBorder;
        private bool _directP2pAvailable;
        private string _version;
        private bool _isNativeBridgeAvailable;
        private bool _hasRecentSessions;
        private bool _hasDisplayedRecentSessions;
        private PeerSessionModel _selectedRecentSession;
        /// <summary>
        /// Each of these four fields holds the last JSON text read for one list. The matching
        /// Refresh method compares the new text ordinally and skips the rebuild when it is
        /// unchanged; setting a field to null forces the next refresh to rebuild that list.
        /// </summary>
        private string _lastRecentSessionsJson;
        private string _lastFavoriteSessionsJson;
        private string _lastDiscoveredSessionsJson;
        private string _lastAddressBookSessionsJson;
        private string _recentSearchText;
        private PeerListMode _peerListMode;
        private MainPageMode _mainPageMode;
        /// <summary>
        /// Guards against re-entry: ApplyPeerFilter can refresh every source, and each
        /// Refresh*Sessions method may call ApplyPeerFilter in turn; the guard turns those nested
        /// calls into no-ops.
        /// </summary>
        private bool _isApplyingPeerFilter;
        /// <summary>
        /// Set while UseConnectionSearchResult writes RemoteId, so the RemoteId setter does not
        /// rebuild the suggestion list from the id just chosen.
        /// </summary>
        private bool _isSelectingConnectionSearchResult;
        private bool _hasConnectionSearchResults;
        /// <summary>
        /// Time of the last LAN discovery request; non-forced requests within 8 seconds of it are
        /// skipped. Setting it to DateTime.MinValue makes the next non-forced request pass the
        /// throttle.
        /// </summary>
        private DateTime _lastLanDiscoveryUtc;
        /// <summary>
        /// Incremented on each discovery run and whenever discovery is found disabled. The delayed
        /// refresh timers compare it with the value they captured, so ticks left over from an older
        /// run do nothing.
        /// </summary>
        private int _lanDiscoveryRefreshGeneration;
        /// <summary>
        /// Backing lists rebuilt from the bridge JSON. The view never binds them directly:
        /// ApplyPeerFilter and the overlay code read them, and the merged views work on clones of
        /// their items.
        /// </summary>
        private readonly List<PeerSessionModel> _allRecentSessions;
        private readonly List<PeerSessionModel> _favoriteSessions;
        private readonly List<PeerSessionModel> _discoveredSessions;
        private readonly List<PeerSessionModel> _addressBookSessions;
        /// <summary>
        /// Static lock used only for the lazy creation of the shared HttpClient in
        /// ExternalLookupClient.
        /// </summary>
        private static readonly object ExternalLookupSync = new object();
        /// <summary>
        /// Static lock guarding the adapter cache fields (_cachedLocalIPv4,
        /// _cachedAdapterPublicIPv4, _nicCacheReady, _nicCacheTicks), which the thread-pool scan
        /// writes and the UI thread reads.
        /// </summary>
        private static readonly object NicCacheGate = new object();
        private static string _cachedLocalIPv4 = "—";
        private static string _cachedAdapterPublicIPv4 = UndeterminedExternalAddress;
        /// <summary>
        /// Fingerprint of the inputs shown on the home network card. RefreshHomeNetworkCard returns
        /// early while it is unchanged; InvalidateHomeNetworkCard sets it to null to force the next
        /// reassignment.
        /// </summary>
        private string _homeCardKey;
        /// <summary>
        /// Last public IPv4 returned by icanhazip. It is written by the background lookup and shown
        /// only when no adapter has a public address of its own.
        /// </summary>
        private string _cachedIcanhazipAddress;
        private DateTime _externalLookupUtc;
        /// <summary>
        /// Zero or one, switched with Interlocked so at most one icanhazip lookup runs per
        /// instance; _nicCacheBusy plays the same role for the static adapter scan.
        /// </summary>
        private int _externalLookupBusy;
        private static HttpClient _externalLookupClient;
        private static long _nicCacheTicks;
        private static bool _nicCacheReady;
        private static int _nicCacheBusy;

        /// <summary>
        /// Parameterless path used by XAML or default construction: it starts the legacy host.
        /// Because bridge and host state are null, the bridge becomes an
        /// UnavailableMainWindowBridge and the host state a NativeLocalHostState over it.
        /// </summary>
        public MainWindowViewModel(): this(true, null, null)
        {
        }

        /// <summary>
        /// Maximum number of peers listed on the home surface. SetHomePeerVisibleCount never lets
        /// it fall below 6.
        /// </summary>
        private int _homePeerVisibleCount = 6;

        /// <summary>
        /// The order matters. Options are normalised through the bridge before anything reads them.
        /// The lists and the four observable collections must exist before the property setters
        /// below run, because the RemoteId setter calls ApplyConnectionSearchFilter, which touches
        /// ConnectionSearchResults. The final Refresh needs the lists as well.
        /// </summary>
        internal MainWindowViewModel(bool startLegacyHost, ILocalHostState hostState = null, IMainWindowBridge bridge = null)
        {
            _bridge = bridge ?? new UnavailableMainWindowBridge();
            _hostState = hostState ?? new NativeLocalHostState(_bridge);
            _usesManagedHost = hostState != null;
            // A supplied host state means the host is managed elsewhere, so only the self-hosted
            // path initialises the bridge and possibly starts the legacy host.
            if (!_usesManagedHost) _bridge.Initialize(startLegacyHost);
            EnsureClientDefaults();
            DisableRemovedClientOptions();
            _wpfSessionHost = new WpfSessionHost();

            RefreshCommand = new RelayCommand(Refresh);
            RefreshPasswordCommand = new RelayCommand(RefreshPassword);
            SaveRemoteIdCommand = new RelayCommand(SaveRemoteId, CanConnect);
            ConnectCommand = new RelayCommand(StartConnection, CanConnect);
            TransferFileCommand = new RelayCommand(StartFileTransfer, CanConnect);
            OpenRecentSessionCommand = new RelayCommand(OpenRecentSession, CanUseRecentSession);
            TransferRecentFileCommand = new RelayCommand(TransferRecentFile, CanUseRecentSession);
            ToggleFavoriteCommand = new RelayCommand(ToggleFavorite, CanUseRecentSession);
            ToggleAddressBookCommand = new RelayCommand(ToggleAddressBook, CanUseRecentSession);
            RemovePeerFromCurrentListCommand = new RelayCommand(RemovePeerFromCurrentList, CanUseRecentSession);
            UseConnectionSearchResultCommand = new RelayCommand(UseConnectionSearchResult, CanUseRecentSession);
            ShowRecentSessionsCommand = new RelayCommand(ShowRecentSessions);
            ShowFavoriteSessionsCommand = new RelayCommand(ShowFavoriteSessions);
            ShowDiscoveredSessionsCommand = new RelayCommand(ShowDiscoveredSessions);
            ShowAddressBookSessionsCommand = new RelayCommand(ShowAddressBookSessions);
            ShowHomeContactsFilterCommand = new RelayCommand(ShowHomeContactsFilter);
            ShowHomePageCommand = new RelayCommand(ShowHomePage);
            ShowSessionsPageCommand = new RelayCommand(ShowSessionsPage);
            ShowContactsPageCommand = new RelayCommand(ShowContactsPage);
            ShowSettingsPageCommand = new RelayCommand(ShowSettingsPage);
            _allRecentSessions = new List<PeerSessionModel>();
            _favoriteSessions = new List<PeerSessionModel>();
            _discoveredSessions = new List<PeerSessionModel>();
            _addressBookSessions = new List<PeerSessionModel>();
            RecentSessions = new ObservableCollection<PeerSessionModel>();
            DisplayedRecentSessions = new ObservableCollection<PeerSessionModel>();
            ConnectionSearchResults = new ObservableCollection<PeerSessionModel>();
            ContactOverlaySessions = new ObservableCollection<PeerSessionModel>();
            // All status, lists and network info are polled: each tick calls Refresh on the
            // dispatcher thread.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _refreshTimer.Tick += delegate { Refresh(); };
            _refreshTimer.Start();
            // PreviewSaved is a static event, so a preview saved for any peer reaches this
            // instance, which then notifies matching peers in every collection it holds.
            PeerSessionModel.PreviewSaved += OnPeerPreviewSaved;

            Version = ClientProductInfo.Version;
            IsNativeBridgeAvailable = _bridge.IsAvailable;
            _peerListMode = PeerListMode.Recent;
            _mainPageMode = MainPageMode.Home;
            RemoteId = string.Empty;
            LocalAddressText = "—";
            ExternalAddressText = UndeterminedExternalAddress;
            RegistrationServerText = DefaultRegistrationServer;
            PermanentPasswordDisplay = "Не задан";
            PermanentPasswordBrush = StatusBrush(154, 161, 173);
            UnattendedAccessText = "Выключен";
            // The out arguments write the backing fields directly, so no change notification is
            // raised for these initial chip brushes.
            AssignChip(false, out _unattendedAccessBrush, out _unattendedChipBackground, out _unattendedChipBorder);
            NetworkRouteText = "Нет связи";
            AssignChip(false, out _networkRouteBrush, out _networkRouteChipBackground, out _networkRouteChipBorder);
            // Queues a background adapter scan right away. The Refresh that follows usually still
            // sees the placeholder values, and a later tick picks up the scan result.
            EnsureNicCache(true);
            Refresh();
        }

        public string MyId
        {
            get { return _myId; }
            // MyIdDisplay derives from MyId, so its change is raised here along with MyId.
            set { if (SetProperty(ref _myId, value)) OnPropertyChanged("MyIdDisplay"); }
        }
        public string MyIdDisplay { get { return PeerSessionModel.FormatPeerId(MyId); } }
        public string OneTimePassword
        {
            get { return _oneTimePassword; }
            set { if (SetProperty(ref _oneTimePassword, value)) OnPropertyChanged("OneTimePasswordDisplay"); }
        }
        public string OneTimePasswordDisplay
        {
            get
            {
                return string.IsNullOrWhiteSpace(OneTimePassword) ? "..." : OneTimePassword;
            }
        }
        public string RemoteId
        {
            get { return _remoteId; }
            set
            {
                // A real change rebuilds the suggestion list and asks WPF to requery CanExecute,
                // since SaveRemoteId, Connect and TransferFile all depend on RemoteId being
                // non-blank.
                if (SetProperty(ref _remoteId, value))
                {
                    ApplyConnectionSearchFilter();
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public string ConnectStatus { get { return _connectStatus; } set { if (SetProperty(ref _connectStatus, value)) OnPropertyChanged("HomeOnlineStatusText"); } }
        public string HomeOnlineStatusText
        {
            get
            {
                // Maps the ready status text to a separate online label; any other status, such as
                // an error message from StartSession, passes through unchanged.
                return string.Equals(_connectStatus, "Готово", StringComparison.Ordinal) ? "В сети" : _connectStatus;
            }
        }
        public Brush ConnectStatusBrush { get { return _connectStatusBrush; } set { SetProperty(ref _connectStatusBrush, value); } }
        /// <summary>
        /// Besides raising FooterConnectivityText, these two texts are the only readiness signal:
        /// IsServerReady and IsHubReady compare them to the exact connected texts.
        /// </summary>
        public string ServerStatusText { get { return _serverStatusText; } set { if (SetProperty(ref _serverStatusText, value)) OnPropertyChanged("FooterConnectivityText"); } }
        public Brush ServerStatusBrush { get { return _serverStatusBrush; } set { SetProperty(ref _serverStatusBrush, value); } }
        public string HubStatusText { get { return _hubStatusText; } set { if (SetProperty(ref _hubStatusText, value)) OnPropertyChanged("FooterConnectivityText"); } }
        public Brush HubStatusBrush { get { return _hubStatusBrush; } set { SetProperty(ref _hubStatusBrush, value); } }
        public string HubDisplayText { get { return _hubDisplayText; } set { if (SetProperty(ref _hubDisplayText, value)) OnPropertyChanged("FooterRelayText"); } }
        /// <summary>
        /// Recomputed from the bridge option on every read and does not use _hubDisplayText. The
        /// HubDisplayText setter and RefreshHomeNetworkCard raise its change so the view reads it
        /// again.
        /// </summary>
        public string FooterRelayText { get { return GetConfiguredHub(); } }
        public string P2PStatusText { get { return _p2pStatusText; } set { SetProperty(ref _p2pStatusText, value); } }
        public Brush P2PStatusBrush { get { return _p2pStatusBrush; } set { SetProperty(ref _p2pStatusBrush, value); } }
        public string LocalAddressText { get { return _localAddressText; } set { SetProperty(ref _localAddressText, value); } }
        public string ExternalAddressText { get { return _externalAddressText; } set { if (SetProperty(ref _externalAddressText, value)) OnPropertyChanged("HasExternalAddress"); } }
        /// <summary>
        /// True when the text is non-blank and is not the unknown-address sentinel, whether the
        /// value came from an adapter or from icanhazip.
        /// </summary>
        public bool HasExternalAddress
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_externalAddressText) &&
                    !string.Equals(_externalAddressText, UndeterminedExternalAddress, StringComparison.Ordinal);
            }
        }
        public string PermanentPasswordDisplay { get { return _permanentPasswordDisplay; } set { SetProperty(ref _permanentPasswordDisplay, value); } }
        public Brush PermanentPasswordBrush { get { return _permanentPasswordBrush; } set { SetProperty(ref _permanentPasswordBrush, value); } }
        public string RegistrationServerText { get { return _registrationServerText; } set { SetProperty(ref _registrationServerText, value); } }
        public string UnattendedAccessText { get { return _unattendedAccessText; } set { SetProperty(ref _unattendedAccessText, value); } }
        public Brush UnattendedAccessBrush { get { return _unattendedAccessBrush; } set { SetProperty(ref _unattendedAccessBrush, value); } }
        public Brush UnattendedChipBackground { get { return _unattendedChipBackground; } set { SetProperty(ref _unattendedChipBackground, value); } }
        public Brush UnattendedChipBorder { get { return _unattendedChipBorder; } set { SetProperty(ref _unattendedChipBorder, value); } }
        public string NetworkRouteText { get { return _networkRouteText; } set { SetProperty(ref _networkRouteText, value); } }
        public Brush NetworkRouteBrush { get { return _networkRouteBrush; } set { SetProperty(ref _networkRouteBrush, value); } }
        public Brush NetworkRouteChipBackground { get { return _networkRouteChipBackground; } set { SetProperty(ref _networkRouteChipBackground, value); } }
        public Brush NetworkRouteChipBorder { get { return _networkRouteChipBorder; } set { SetProperty(ref _networkRouteChipBorder, value); } }
        /// <summary>
        /// Counts unique peers after merging all four lists by compacted id, building the merged
        /// set anew on each read. For example, 3 recent and 2 favorites, one of them also recent,
        /// give a count of 4.
        /// </summary>
        public string HomeRecentFilterText
        {
            get
            {
                int count = 0;
                foreach (PeerSessionModel ignored in GetAllContactBlockPeers())
                {
                    count++;
                }
                return "Все (" + count.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }
        /// <summary>
        /// These labels count raw list sizes with no de-duplication, unlike HomeRecentFilterText.
        /// </summary>
        public string HomeContactsFilterText { get { return "Контакты (" + _addressBookSessions.Count.ToString(CultureInfo.InvariantCulture) + ")"; } }
        public string HomeFavoriteFilterText { get { return "Избранные (" + _favoriteSessions.Count.ToString(CultureInfo.InvariantCulture) + ")"; } }
        public string HomeLanFilterText { get { return "В сети LAN (" + _discoveredSessions.Count.ToString(CultureInfo.InvariantCulture) + ")"; } }
        /// <summary>
        /// Both the server and relay texts must show their connected values; any other combination
        /// shows the no-connection text.
        /// </summary>
        public string FooterConnectivityText
        {
            get
            {
                return IsServerReady && IsHubReady
                    ? "Готов к подключению"
                    : "Нет связи";
            }
        }
        public event EventHandler SessionStarted;
        public string Version { get { return _version; } set { if (SetProperty(ref _version, value)) OnPropertyChanged("WindowTitle"); } }
        public string WindowTitle { get { return string.IsNullOrWhiteSpace(Version) ? "DalraVio" : "DalraVio " + Version; } }
        public bool IsNativeBridgeAvailable { get { return _isNativeBridgeAvailable; } set { SetProperty(ref _isNativeBridgeAvailable, value); } }
        public bool HasRecentSessions { get { return _hasRecentSessions; } set { SetProperty(ref _hasRecentSessions, value); } }
        public bool HasDisplayedRecentSessions { get { return _hasDisplayedRecentSessions; } set { SetProperty(ref _hasDisplayedRecentSessions, value); } }
        public bool HasConnectionSearchResults { get { return _hasConnectionSearchResults; } set { SetProperty(ref _hasConnectionSearchResults, value); } }
        /// <summary>
        /// A real change triggers a CanExecute requery for the commands gated by
        /// CanUseRecentSession.
        /// </summary>
        public PeerSessionModel SelectedRecentSession { get { return _selectedRecentSession; } set { if (SetProperty(ref _selectedRecentSession, value)) CommandManager.InvalidateRequerySuggested(); } }

        public string RecentSearchText
        {
            get { return _recentSearchText; }
            // Every edit re-runs ApplyPeerFilter, which also refreshes all sources while the text
            // is non-blank.
            set { if (SetProperty(ref _recentSearchText, value)) ApplyPeerFilter(); }
        }

        public bool IsRecentSessionsSelected { get { return _peerListMode == PeerListMode.Recent; } }
        public bool IsFavoriteSessionsSelected { get { return _peerListMode == PeerListMode.Favorites; } }
        public bool IsDiscoveredSessionsSelected { get { return _peerListMode == PeerListMode.Discovered; } }
        public bool IsAddressBookSessionsSelected { get { return _peerListMode == PeerListMode.AddressBook; } }
        public bool IsHomePageSelected { get { return _mainPageMode == MainPageMode.Home; } }
        public bool IsSessionsPageSelected { get { return _mainPageMode == MainPageMode.Sessions; } }
        public bool IsContactsPageSelected { get { return _mainPageMode == MainPageMode.Contacts; } }
        /// <summary>
        /// Only the Sessions page hides the home surface. This flag drives the top panel sizes, tab
        /// visibility and the row cap in ApplyPeerFilter.
        /// </summary>
        public bool IsHomeSurfaceVisible { get { return _mainPageMode == MainPageMode.Home || _mainPageMode == MainPageMode.Settings || _mainPageMode == MainPageMode.Contacts; } }
        public bool IsSettingsPageSelected { get { return _mainPageMode == MainPageMode.Settings; } }
        public bool IsPeerPanelVisible { get { return true; } }
        public bool IsPeerTabsVisible { get { return IsHomeSurfaceVisible; } }
        public bool IsContactsPeerPage { get { return _mainPageMode == MainPageMode.Contacts; } }
        /// <summary>
        /// Collapses the top panel and the gap below it to zero height on the Sessions page.
        /// </summary>
        public GridLength TopPanelHeight { get { return IsHomeSurfaceVisible ? GridLength.Auto : new GridLength(0); } }
        public GridLength TopPanelGapHeight { get { return IsHomeSurfaceVisible ? new GridLength(10) : new GridLength(0); } }
        public string EmptyListText
        {
            get
            {
                switch (_peerListMode)
                {
                    case PeerListMode.Favorites:
                        return "Пусто";
                    case PeerListMode.Discovered:
                        return "Пусто";
                    case PeerListMode.AddressBook:
                        return "Пусто";
                    default:
                        return "Пусто";
                }
            }
        }
        /// <summary>
        /// The title follows the page, not the list mode, so the home contacts filter keeps the
        /// sessions title.
        /// </summary>
        public string PeerListTitle { get { return _mainPageMode == MainPageMode.Contacts ? "Адресная книга" : "Сеансы"; } }

        public ObservableCollection<PeerSessionModel> RecentSessions { get; private set; }
        public ObservableCollection<PeerSessionModel> DisplayedRecentSessions { get; private set; }
        public ObservableCollection<PeerSessionModel> ConnectionSearchResults { get; private set; }
        public ObservableCollection<PeerSessionModel> ContactOverlaySessions { get; private set; }

        public ICommand RefreshCommand { get; private set; }
        public ICommand RefreshPasswordCommand { get; private set; }
        public ICommand SaveRemoteIdCommand { get; private set; }
        public ICommand ConnectCommand { get; private set; }
        public ICommand TransferFileCommand { get; private set; }
        public ICommand OpenRecentSessionCommand { get; private set; }
        public ICommand TransferRecentFileCommand { get; private set; }
        public ICommand ToggleFavoriteCommand { get; private set; }
        public ICommand ToggleAddressBookCommand { get; private set; }
        public ICommand RemovePeerFromCurrentListCommand { get; private set; }
        public ICommand UseConnectionSearchResultCommand { get; private set; }
        public ICommand ShowRecentSessionsCommand { get; private set; }
        public ICommand ShowFavoriteSessionsCommand { get; private set; }
        public ICommand ShowDiscoveredSessionsCommand { get; private set; }
        public ICommand ShowAddressBookSessionsCommand { get; private set; }
        public ICommand ShowHomeContactsFilterCommand { get; private set; }
        public ICommand ShowHomePageCommand { get; private set; }
        public ICommand ShowSessionsPageCommand { get; private set; }
        public ICommand ShowContactsPageCommand { get; private set; }
        public ICommand ShowSettingsPageCommand { get; private set; }

        /// <summary>
        /// Called once a second and by commands. Status is updated before the lists, and
        /// UpdateConnectStatus also refreshes the home card. Each list refresh is cheap when its
        /// JSON text is unchanged. In Discovered mode, RefreshSelectedPeerList also starts a
        /// throttled LAN discovery.
        /// </summary>
        private void Refresh()
        {
            IsNativeBridgeAvailable = _bridge.IsAvailable;
            _bridge.CheckMouseTime();
            string localId = _hostState.LocalId;
            MyId = string.IsNullOrWhiteSpace(localId) ? "Генерация..." : localId;
            string oneTimePassword = _hostState.TemporaryPassword;
            OneTimePassword = string.IsNullOrWhiteSpace(oneTimePassword) ? "..." : oneTimePassword;
            UpdateConnectStatus();
            _bridge.RefreshPeerOnline();
            RefreshRecentSessions();
            RefreshFavoriteSessions();
            RefreshDiscoveredSessions();
            RefreshAddressBookSessions();
            RefreshSelectedPeerList();
            RefreshContactOverlaySessions();
        }

        /// <summary>
        /// Rotating alone would leave the old password on screen until the next tick, so Refresh
        /// runs right away.
        /// </summary>
        private void RefreshPassword()
        {
            _hostState.RotateTemporaryPassword();
            Refresh();
        }

        internal void RefreshPasswordFromTray()
        {
            RefreshPassword();
        }

        internal string GetLocalOption(string key)
        {
            return _bridge.GetLocalOption(key);
        }

        internal void SetLocalOption(string key, string value)
        {
            _bridge.SetLocalOption(key, value);
        }

        internal string GetOption(string key)
        {
            return _bridge.GetOption(key);
        }

        internal void SetOption(string key, string value)
        {
            _bridge.SetOption(key, value);
        }

        /// <summary>
        /// An invalid password returns false before the bridge is touched. Once validated, Refresh
        /// runs whether or not the bridge saved it, and the bridge result is returned.
        /// </summary>
        internal bool SetPermanentPassword(string password)
        {
            if (!PermanentPasswordText.IsValid(password)) return false;
            bool saved = _bridge.SetPermanentPassword(password);
            Refresh();
            return saved;
        }

        internal string GetAddressBookAlias(string id)
        {
            return _bridge.GetAddressBookAlias(id);
        }

        /// <summary>
        /// Requests below 6 are raised to 6, so 3 becomes 6. An unchanged count is a no-op, and the
        /// filter is re-run only while the home surface is shown, since the cap applies nowhere
        /// else.
        /// </summary>
        internal void SetHomePeerVisibleCount(int count)
        {
            if (count < 6) count = 6;
            if (_homePeerVisibleCount == count) return;
            _homePeerVisibleCount = count;
            if (IsHomeSurfaceVisible) ApplyPeerFilter();
        }

        /// <summary>
        /// After the bridge accepts the alias, all four cached JSON texts are cleared so every list
        /// rebuilds and shows the new alias. The final ApplyPeerFilter covers modes whose own
        /// refresh does not refilter.
        /// </summary>
        internal bool SetPeerAlias(PeerSessionModel peer, string alias)
        {
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return false;
            if (!_bridge.SetPeerAlias(peer.Id, alias ?? string.Empty)) return false;
            _lastRecentSessionsJson = null;
            _lastFavoriteSessionsJson = null;
            _lastDiscoveredSessionsJson = null;
            _lastAddressBookSessionsJson = null;
            RefreshRecentSessions();
            RefreshFavoriteSessions();
            RefreshDiscoveredSessions();
            RefreshAddressBookSessions();
            ApplyPeerFilter();
            return true;
        }

        /// <summary>
        /// Shorter overloads pass empty strings for the missing fields, including the password.
        /// </summary>
        internal bool AddAddressBookPeer(string id, string alias)
        {
            return AddAddressBookPeer(id, alias, string.Empty, string.Empty);
        }

        internal bool AddAddressBookPeer(string id, string alias, string tagsText, string note)
        {
            return AddAddressBookPeer(id, alias, string.Empty, tagsText, note);
        }

        /// <summary>
        /// The id is compacted first and an empty result is rejected. Alias and note are trimmed,
        /// and tags are split and de-duplicated by ParseTagsText. On success all lists are rebuilt
        /// and the list switches to AddressBook; the main page mode stays as it is.
        /// </summary>
        internal bool AddAddressBookPeer(string id, string alias, string password, string tagsText, string note)
        {
            id = PeerSessionModel.CompactPeerId(id);
            if (id.Length == 0) return false;
            var peer = new PeerSessionModel
            {
                Id = id,
                Alias = (alias ?? string.Empty).Trim(),
                Password = password ?? string.Empty,
                Tags = ParseTagsText(tagsText),
                Note = (note ?? string.Empty).Trim(),
                IsAddressBookEntry = true
            };
            if (!_bridge.AddAddressBookPeer(peer)) return false;
            InvalidatePeerListCaches();
            RefreshPeerLists();
            SetPeerListMode(PeerListMode.AddressBook);
            ApplyPeerFilter();
            return true;
        }

        /// <summary>
        /// Adds the typed id to the address book with no alias. Through AddAddressBookPeer this
        /// also switches the list to AddressBook.
        /// </summary>
        private void SaveRemoteId()
        {
            StoreRemoteIdOption();
            string id = PeerSessionModel.CompactPeerId(RemoteId);
            if (id.Length > 0) AddAddressBookPeer(id, string.Empty);
        }

        private void StoreRemoteIdOption()
        {
        }

        /// <summary>
        /// CanExecute for the RemoteId-based commands: true whenever RemoteId has any
        /// non-whitespace character.
        /// </summary>
        private bool CanConnect()
        {
            return !string.IsNullOrWhiteSpace(RemoteId);
        }

        /// <summary>
        /// Writes the compacted id back to RemoteId, which re-runs the suggestion filter. It then
        /// records the peer as recent and takes any password saved in the address book. The lambda
        /// captures both values, and StartSession turns an exception into a red status text.
        /// </summary>
        private void StartConnection()
        {
            string remoteId = PeerSessionModel.CompactPeerId(RemoteId);
            RemoteId = remoteId;
            StoreRemoteIdOption();
            _bridge.RecordRecentPeer(remoteId);
            string password = GetSavedPassword(remoteId);
            StartSession(() => _wpfSessionHost.StartConnection(remoteId, password, false));
        }

        private void StartFileTransfer()
        {
            string remoteId = PeerSessionModel.CompactPeerId(RemoteId);
            RemoteId = remoteId;
            StoreRemoteIdOption();
            _bridge.RecordRecentPeer(remoteId);
            string password = GetSavedPassword(remoteId);
            StartSession(() => _wpfSessionHost.StartFileTransfer(remoteId, password, false));
        }

        /// <summary>
        /// The flag is reset in finally so a throwing setter cannot leave suggestions suppressed.
        /// The list is then cleared explicitly, because the guarded setter did not rebuild it.
        /// </summary>
        private void UseConnectionSearchResult(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel;
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            _isSelectingConnectionSearchResult = true;
            try
            {
                RemoteId = PeerSessionModel.CompactPeerId(peer.Id);
                SelectedRecentSession = peer;
            }
            finally
            {
                _isSelectingConnectionSearchResult = false;
            }
            ClearConnectionSearchResults();
        }

        /// <summary>
        /// A command parameter wins; without one the selected peer is used. OpenPeerConnection
        /// ignores null or blank-id peers.
        /// </summary>
        private void OpenRecentSession(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            OpenPeerConnection(peer);
        }

        /// <summary>
        /// Unlike StartConnection, this prefers the password carried by the peer object itself and
        /// looks up the address book only when it has none.
        /// </summary>
        internal void OpenPeerConnection(PeerSessionModel peer)
        {
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            string remoteId = PeerSessionModel.CompactPeerId(peer.Id);
            RemoteId = remoteId;
            ClearConnectionSearchResults();
            string password = GetSavedPassword(peer);
            _bridge.RecordRecentPeer(remoteId);
            StartSession(() => _wpfSessionHost.StartConnection(remoteId, password, false));
        }

        /// <summary>
        /// An explicit password from the viewer wins; a blank one falls back to the address book.
        /// An id that compacts to empty is ignored before any state changes.
        /// </summary>
        internal void ConnectOutgoingFromViewer(string remoteId, string password)
        {
            remoteId = PeerSessionModel.CompactPeerId(remoteId);
            if (remoteId.Length == 0) return;
            RemoteId = remoteId;
            ClearConnectionSearchResults();
            if (string.IsNullOrWhiteSpace(password))
            {
                password = GetSavedPassword(remoteId);
            }
            _bridge.RecordRecentPeer(remoteId);
            StartSession(() => _wpfSessionHost.StartConnection(remoteId, password ?? string.Empty, false));
        }

        /// <summary>
        /// Uses the same matching as the list search over the merged peers and stops once max
        /// matches have been collected. A null query is treated as empty, and ContainsText then
        /// matches any peer with a non-blank field.
        /// </summary>
        internal List<PeerSessionModel> SearchViewerPeers(string query, int max)
        {
            var result = new List<PeerSessionModel>();
            foreach (PeerSessionModel peer in GetAllContactBlockPeers())
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                if (MatchesRecentSession(peer, query ?? string.Empty))
                {
                    result.Add(peer);
                    if (result.Count >= max) break;
                }
            }
            return result;
        }

        /// <summary>
        /// Same merged source and limit as SearchViewerPeers, with no text filter.
        /// </summary>
        internal List<PeerSessionModel> ListViewerOverlayPeers(int max)
        {
            var result = new List<PeerSessionModel>();
            foreach (PeerSessionModel peer in GetAllContactBlockPeers())
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                result.Add(peer);
                if (result.Count >= max) break;
            }
            return result;
        }

        /// <summary>
        /// Returns false when there are no suggestions; otherwise applies the first one as if it
        /// had been clicked.
        /// </summary>
        internal bool TryUseFirstConnectionSearchResult()
        {
            if (ConnectionSearchResults.Count == 0) return false;
            UseConnectionSearchResult(ConnectionSearchResults[0]);
            return true;
        }

        /// <summary>
        /// Mirrors OpenPeerConnection but starts a file transfer instead of a remote-control
        /// session.
        /// </summary>
        private void TransferRecentFile(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            string remoteId = PeerSessionModel.CompactPeerId(peer.Id);
            RemoteId = remoteId;
            ClearConnectionSearchResults();
            string password = GetSavedPassword(peer);
            _bridge.RecordRecentPeer(remoteId);
            StartSession(() => _wpfSessionHost.StartFileTransfer(remoteId, password, false));
        }

        /// <summary>
        /// Shared CanExecute for the peer commands: the parameter, or else the selection, must be a
        /// peer with a non-blank id.
        /// </summary>
        private bool CanUseRecentSession(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            return peer != null && !string.IsNullOrWhiteSpace(peer.Id);
        }

        /// <summary>
        /// Writes fixed values for these options on every construction, overwriting whatever is
        /// stored. If the bridge throws, the message is logged and the remaining writes are
        /// skipped.
        /// </summary>
        private void DisableRemovedClientOptions()
        {
            try
            {
                _bridge.SetOption("enable-tunnel", "N");
                _bridge.SetOption("disable-udp", "N");
                _bridge.SetOption("allow-websocket", "N");
                _bridge.SetOption("direct-access-port", string.Empty);
                _bridge.SetOption("allow-only-conn-window-open", "N");
                _bridge.SetOption("allow-always-software-render", "N");
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to normalize removed client options: " + ex.Message);
            }
        }

        /// <summary>
        /// Each rule below runs in order inside one try, so a bridge exception logs a message and
        /// skips the rules after it.
        /// </summary>
        private void EnsureClientDefaults()
        {
            try
            {
                // LAN discovery defaults to on only when the option is blank; an explicit value is
                // kept.
                if (string.IsNullOrWhiteSpace(_bridge.GetOption("enable-lan-discovery")))
                    _bridge.SetOption("enable-lan-discovery", "Y");
                // One-time migration: the idle seconds are set to 5 only while the marker option
                // is not "Y". Writing the marker afterwards stops later starts from overwriting a
                // user's own value.
                if (!string.Equals(_bridge.GetOption("wpf-auto-block-idle-migrated-5"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    _bridge.SetOption("wpf-auto-block-input-idle-seconds", "5");
                    _bridge.SetOption("wpf-auto-block-idle-migrated-5", "Y");
                }
                // Input blocking is forced on whenever it is not already "Y".
                if (!string.Equals(_bridge.GetOption("enable-block-input"), "Y", StringComparison.OrdinalIgnoreCase))
                    _bridge.SetOption("enable-block-input", "Y");
                string wallpaper = _bridge.GetOption("wpf-remove-remote-wallpaper");
                // Remote wallpaper removal is reset to "N" unless the user confirmed the setting
                // or it is already "N".
                if (!string.Equals(_bridge.GetOption("wpf-remove-remote-wallpaper-confirmed"), "Y", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(wallpaper, "N", StringComparison.OrdinalIgnoreCase))
                    _bridge.SetOption("wpf-remove-remote-wallpaper", "N");
                if (!string.Equals(_bridge.GetOption("allow-remove-wallpaper"), "N", StringComparison.OrdinalIgnoreCase))
                    _bridge.SetOption("allow-remove-wallpaper", "N");
                if (string.IsNullOrWhiteSpace(_bridge.GetOption("enable-check-update")))
                    _bridge.SetOption("enable-check-update", "Y");
                // Automatic updates are forced on each start, while the update check itself
                // defaults to on only when blank.
                _bridge.SetOption("allow-auto-update", "Y");
                // Applies the configured startup registration through the bridge on every
                // construction.
                StartupRegistrationService.ApplyConfigured(_bridge);
            }
            catch (Exception ex)
            {
                WpfClientLog.Info("Failed to apply WPF client defaults: " + ex.Message);
            }
        }

        /// <summary>
        /// A password stored on the peer wins. Otherwise the id is looked up in the address book,
        /// and a null peer yields an empty string.
        /// </summary>
        private string GetSavedPassword(PeerSessionModel peer)
        {
            if (peer != null && !string.IsNullOrWhiteSpace(peer.Password)) return peer.Password;
            return peer == null ? string.Empty : GetSavedPassword(peer.Id);
        }

        /// <summary>
        /// Refreshes the address book first; this is cheap when the JSON is unchanged. Ids are
        /// compared after compaction and case-insensitively, and the first matching entry with a
        /// non-blank password wins; otherwise an empty string is returned.
        /// </summary>
        private string GetSavedPassword(string id)
        {
            id = PeerSessionModel.CompactPeerId(id);
            if (id.Length == 0) return string.Empty;
            RefreshAddressBookSessions();
            foreach (PeerSessionModel peer in _addressBookSessions)
            {
                if (string.Equals(PeerSessionModel.CompactPeerId(peer.Id), id, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(peer.Password))
                {
                    return peer.Password;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The new state is the inverse of the peer's IsFavorite, which on merged clones is true if
        /// any source list had it. A bridge failure leaves the lists untouched; on success every
        /// cache is cleared so all lists rebuild.
        /// </summary>
        private void ToggleFavorite(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            if (!_bridge.SetPeerFavorite(peer.Id, !peer.IsFavorite)) return;
            _lastRecentSessionsJson = null;
            _lastFavoriteSessionsJson = null;
            _lastDiscoveredSessionsJson = null;
            _lastAddressBookSessionsJson = null;
            RefreshRecentSessions();
            RefreshFavoriteSessions();
            RefreshDiscoveredSessions();
            RefreshAddressBookSessions();
            ApplyPeerFilter();
        }

        /// <summary>
        /// Removes address-book entries and adds any other peer, with its current fields, to the
        /// address book. Lists are rebuilt only when the bridge reports success.
        /// </summary>
        private void ToggleAddressBook(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            if (!(peer.IsAddressBookEntry
                    ? _bridge.RemoveAddressBookPeer(peer.Id)
                    : _bridge.AddAddressBookPeer(peer))) return;
            InvalidatePeerListCaches();
            RefreshPeerLists();
            ApplyPeerFilter();
        }

        /// <summary>
        /// First tries the removal that matches the current list. Recent mode shows merged peers,
        /// so a peer may live in another list; the fallbacks then try the address book, the
        /// favorite flag, then recent or discovered. For example, a peer that exists only in the
        /// address book, removed from Recent mode, fails RemoveRecentPeer and is then removed from
        /// the address book.
        /// </summary>
        private void RemovePeerFromCurrentList(object parameter)
        {
            PeerSessionModel peer = parameter as PeerSessionModel ?? SelectedRecentSession;
            if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) return;
            bool removed;
            if (_peerListMode == PeerListMode.Favorites)
                removed = _bridge.SetPeerFavorite(peer.Id, false);
            else if (_peerListMode == PeerListMode.AddressBook)
                removed = _bridge.RemoveAddressBookPeer(peer.Id);
            else if (_peerListMode == PeerListMode.Discovered)
                removed = _bridge.RemoveDiscoveredPeer(peer.Id);
            else
                removed = _bridge.RemoveRecentPeer(peer.Id);
            if (!removed && peer.IsAddressBookEntry)
                removed = _bridge.RemoveAddressBookPeer(peer.Id);
            if (!removed && peer.IsFavorite)
                removed = _bridge.SetPeerFavorite(peer.Id, false);
            // With ||, the discovered list is tried only when the recent removal fails.
            if (!removed)
                removed = _bridge.RemoveRecentPeer(peer.Id) || _bridge.RemoveDiscoveredPeer(peer.Id);
            // Nothing matched, so the lists are left as they are.
            if (!removed) return;
            InvalidatePeerListCaches();
            RefreshPeerLists();
            ApplyPeerFilter();
        }

        /// <summary>
        /// Paired with RefreshPeerLists: clearing the cached texts makes the following refresh
        /// rebuild every list even when the bridge returns the same JSON.
        /// </summary>
        private void InvalidatePeerListCaches()
        {
            _lastRecentSessionsJson = null;
            _lastFavoriteSessionsJson = null;
            _lastDiscoveredSessionsJson = null;
            _lastAddressBookSessionsJson = null;
        }

        private void RefreshPeerLists()
        {
            RefreshRecentSessions();
            RefreshFavoriteSessions();
            RefreshDiscoveredSessions();
            RefreshAddressBookSessions();
        }

        /// <summary>
        /// The Contacts page is tied to the address-book list, so picking another list from it
        /// moves to the Sessions page first.
        /// </summary>
        private void ShowRecentSessions()
        {
            if (_mainPageMode == MainPageMode.Contacts) SetMainPageMode(MainPageMode.Sessions);
            SetPeerListMode(PeerListMode.Recent);
        }

        private void ShowFavoriteSessions()
        {
            if (_mainPageMode == MainPageMode.Contacts) SetMainPageMode(MainPageMode.Sessions);
            SetPeerListMode(PeerListMode.Favorites);
        }

        /// <summary>
        /// A second click on the Discovered list forces a new discovery. The first switch resets
        /// the throttle time so the non-forced discovery run by SetPeerListMode, through
        /// RefreshSelectedPeerList, is not skipped.
        /// </summary>
        private void ShowDiscoveredSessions()
        {
            if (_mainPageMode == MainPageMode.Contacts) SetMainPageMode(MainPageMode.Sessions);
            if (_peerListMode == PeerListMode.Discovered)
            {
                RunLanDiscovery(force: true);
                ApplyPeerFilter();
                return;
            }
            _lastLanDiscoveryUtc = DateTime.MinValue;
            SetPeerListMode(PeerListMode.Discovered);
        }

        /// <summary>
        /// Always lands on the Contacts page with the address-book list.
        /// </summary>
        private void ShowAddressBookSessions()
        {
            SetMainPageMode(MainPageMode.Contacts);
            SetPeerListMode(PeerListMode.AddressBook);
        }
        /// <summary>
        /// Shows the address-book list while staying on the home surface, so the home row cap still
        /// applies.
        /// </summary>
        private void ShowHomeContactsFilter()
        {
            if (_mainPageMode != MainPageMode.Home) SetMainPageMode(MainPageMode.Home);
            SetPeerListMode(PeerListMode.AddressBook);
        }

        private void ShowHomePage()
        {
            SetMainPageMode(MainPageMode.Home);
            RefreshSelectedPeerList();
            ApplyPeerFilter();
        }

        /// <summary>
        /// The address-book list is not kept on the Sessions page, so it falls back to Recent.
        /// SetPeerListMode already refreshes and refilters, which is why only the else branch does
        /// it here.
        /// </summary>
        private void ShowSessionsPage()
        {
            SetMainPageMode(MainPageMode.Sessions);
            if (_peerListMode == PeerListMode.AddressBook)
            {
                SetPeerListMode(PeerListMode.Recent);
            }
            else
            {
                RefreshSelectedPeerList();
                ApplyPeerFilter();
            }
        }

        /// <summary>
        /// Leaves the list mode unchanged and refreshes only the address book and the contact
        /// overlay.
        /// </summary>
        private void ShowContactsPage()
        {
            SetMainPageMode(MainPageMode.Contacts);
            RefreshAddressBookSessions();
            RefreshContactOverlaySessions();
        }

        private void ShowSettingsPage()
        {
            SetMainPageMode(MainPageMode.Settings);
        }

        /// <summary>
        /// Reselecting the current mode still refreshes and refilters, so clicking the active tab
        /// acts as a refresh. A real change also raises every mode-dependent property first.
        /// </summary>
        private void SetPeerListMode(PeerListMode mode)
        {
            if (_peerListMode == mode)
            {
                RefreshSelectedPeerList();
                ApplyPeerFilter();
                return;
            }

            _peerListMode = mode;
            OnPropertyChanged("IsRecentSessionsSelected");
            OnPropertyChanged("IsFavoriteSessionsSelected");
            OnPropertyChanged("IsDiscoveredSessionsSelected");
            OnPropertyChanged("IsAddressBookSessionsSelected");
            OnPropertyChanged("EmptyListText");
            OnPropertyChanged("PeerListTitle");
            RefreshSelectedPeerList();
            ApplyPeerFilter();
        }

        /// <summary>
        /// Only updates the mode and raises the page-dependent properties. The row cap in
        /// ApplyPeerFilter depends on this mode, so callers that need the list re-capped call
        /// ApplyPeerFilter themselves.
        /// </summary>
        private void SetMainPageMode(MainPageMode mode)
        {
            if (_mainPageMode == mode) return;
            _mainPageMode = mode;
            OnPropertyChanged("IsHomePageSelected");
            OnPropertyChanged("IsHomeSurfaceVisible");
            OnPropertyChanged("IsSessionsPageSelected");
            OnPropertyChanged("IsContactsPageSelected");
            OnPropertyChanged("IsSettingsPageSelected");
            OnPropertyChanged("IsPeerPanelVisible");
            OnPropertyChanged("IsPeerTabsVisible");
            OnPropertyChanged("IsContactsPeerPage");
            OnPropertyChanged("TopPanelHeight");
            OnPropertyChanged("TopPanelGapHeight");
            OnPropertyChanged("PeerListTitle");
        }

        /// <summary>
        /// With discovery disabled, the discovered list and its cache are cleared and the
        /// generation is bumped so pending timers stop, and a message is logged on each call. With
        /// it enabled, non-forced runs within 8 seconds of the last one return early. A run asks
        /// the bridge to discover, rebuilds the list at once, then schedules three re-reads, since
        /// replies can keep arriving over the following seconds.
        /// </summary>
        private void RunLanDiscovery(bool force)
        {
            if (!IsLanDiscoveryEnabled())
            {
                _lastLanDiscoveryUtc = DateTime.UtcNow;
                _lanDiscoveryRefreshGeneration++;
                _lastDiscoveredSessionsJson = null;
                _discoveredSessions.Clear();
                if (_peerListMode == PeerListMode.Discovered)
                {
                    ApplyPeerFilter();
                }
                WpfClientLog.Info("WPF LAN discovery skipped: disabled by settings.");
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (!force && (now - _lastLanDiscoveryUtc).TotalSeconds < 8)
            {
                return;
            }

            _lastLanDiscoveryUtc = now;
            int generation = ++_lanDiscoveryRefreshGeneration;
            bool discoveryRequested = _bridge.DiscoverLanPeers();
            WpfClientLog.Info("WPF LAN discovery requested: " + discoveryRequested);
            _lastDiscoveredSessionsJson = null;
            RefreshDiscoveredSessions();
            ScheduleLanDiscoveryRefresh(generation, 700);
            ScheduleLanDiscoveryRefresh(generation, 1800);
            ScheduleLanDiscoveryRefresh(generation, 3400);
        }

        /// <summary>
        /// One-shot timer: it stops itself on the first tick. It skips the work if a newer
        /// discovery run began, or if the user is neither on the Discovered list nor searching,
        /// since only then are discovered peers visible.
        /// </summary>
        private void ScheduleLanDiscoveryRefresh(int generation, int delayMs)
        {
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            timer.Tick += delegate
            {
                timer.Stop();
                if (generation != _lanDiscoveryRefreshGeneration) return;
                if (_peerListMode != PeerListMode.Discovered && string.IsNullOrWhiteSpace(RecentSearchText)) return;
                _lastDiscoveredSessionsJson = null;
                RefreshDiscoveredSessions();
                ApplyPeerFilter();
                ApplyConnectionSearchFilter();
            };
            timer.Start();
        }

        /// <summary>
        /// Discovery counts as off only for "N", "false" or "0", case-insensitive. A blank or
        /// missing option and any other value count as on.
        /// </summary>
        private bool IsLanDiscoveryEnabled()
        {
            string value = _bridge.GetOption("enable-lan-discovery");
            return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// SessionStarted is raised only when start returns normally. Any exception's message
        /// becomes the connect status in red until the next UpdateConnectStatus overwrites it.
        /// </summary>
        private void StartSession(Action start)
        {
            try
            {
                start();
                OnSessionStarted();
            }
            catch (Exception ex)
            {
                ConnectStatus = ex.Message;
                ConnectStatusBrush = Brushes.Red;
            }
        }

        private void OnSessionStarted()
        {
            // Copying the delegate to a local first keeps the null check and the call on the same
            // handler list.
            EventHandler handler = SessionStarted;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Picks the first matching case: bridge unavailable, service stopped ("stop-service" =
        /// "Y"), then the bridge's numeric status. Every branch ends with RefreshHomeNetworkCard,
        /// which reads readiness back from the server and relay texts assigned here.
        /// </summary>
        private void UpdateConnectStatus()
        {
            if (_usesManagedHost)
            {
                UpdateManagedConnectStatus();
                return;
            }

            if (!_bridge.IsAvailable)
            {
                ConnectStatus = "Ядро DalraVio недоступно";
                ConnectStatusBrush = Brushes.Red;
                ServerStatusText = "Сервер: нет связи";
                ServerStatusBrush = Brushes.Red;
                HubStatusText = "Нет связи";
                HubStatusBrush = Brushes.Red;
                HubDisplayText = "Не определён";
                UpdateP2PStatus(false);
                RefreshHomeNetworkCard();
                return;
            }

            UpdateP2PStatus(true);

            if (_bridge.GetOption("stop-service") == "Y")
            {
                ConnectStatus = "Служба DalraVio не запущена";
                ConnectStatusBrush = Brushes.Red;
                ServerStatusText = "Сервер: остановлен";
                ServerStatusBrush = Brushes.Red;
                HubStatusText = "Нет связи";
                HubStatusBrush = Brushes.Red;
                HubDisplayText = "Не определён";
                RefreshHomeNetworkCard();
                return;
            }

            // A missing, blank, quoted or unparsable status_num yields the default 0, which shows
            // as still connecting. Negative values mean the network is unavailable and positive
            // ones mean ready.
            int status = ExtractJsonInt(_bridge.GetConnectStatusJson(), "status_num", 0);
            if (status < 0)
            {
                ConnectStatus = "Сеть DalraVio недоступна";
                ConnectStatusBrush = Brushes.Red;
                ServerStatusText = "Сервер: нет связи";
                ServerStatusBrush = Brushes.Red;
                HubStatusText = "Нет связи";
                HubStatusBrush = Brushes.Red;
                HubDisplayText = "Не определён";
                RefreshHomeNetworkCard();
                return;
            }
            if (status == 0)
            {
                ConnectStatus = "Подключение к сети DalraVio...";
                ConnectStatusBrush = StatusBrush(180, 91, 25);
                ServerStatusText = "Сервер: нет связи";
                ServerStatusBrush = Brushes.Red;
                HubStatusText = "Релей: нет связи";
                HubStatusBrush = Brushes.Red;
                HubDisplayText = "Не определён";
                RefreshHomeNetworkCard();
                return;
            }
            // These connected texts must stay identical to the literals in IsServerReady and
            // IsHubReady, because readiness is derived by comparing them.
            ConnectStatus = "Готово";
            ConnectStatusBrush = StatusBrush(48, 168, 97);
            ServerStatusText = "Сервер: подключен";
            ServerStatusBrush = StatusBrush(48, 168, 97);
            HubStatusText = "Релей: подключен";
            HubStatusBrush = StatusBrush(48, 168, 97);
            HubDisplayText = GetConfiguredHub();
            RefreshHomeNetworkCard();
        }

        /// <summary>
        /// Maps the host's network state onto the same texts and colours as the bridge path:
        /// Connected is ready, Failed is unavailable in red, and any other state shows as
        /// connecting in amber.
        /// </summary>
        private void UpdateManagedConnectStatus()
        {
            UpdateP2PStatus(true);
            LocalHostNetworkState network = _hostState.NetworkState;
            bool ready = network == LocalHostNetworkState.Connected;
            ConnectStatus = ready ? "Готово" : network == LocalHostNetworkState.Failed ? "Сеть DalraVio недоступна" : "Подключение к сети DalraVio...";
            ConnectStatusBrush = ready ? StatusBrush(48, 168, 97) : network == LocalHostNetworkState.Failed ? Brushes.Red : StatusBrush(180, 91, 25);
            ServerStatusText = ready ? "Сервер: подключен" : "Сервер: нет связи";
            ServerStatusBrush = ready ? StatusBrush(48, 168, 97) : Brushes.Red;
            HubStatusText = ready ? "Релей: подключен" : "Релей: нет связи";
            HubStatusBrush = ready ? StatusBrush(48, 168, 97) : Brushes.Red;
            HubDisplayText = ready ? GetConfiguredHub() : "Не определён";
            RefreshHomeNetworkCard();
        }

        /// <summary>
        /// Direct P2P counts as available only when the bridge is up and
        /// WindowsFirewallStatusService reports this process's ports open. The stored flag picks
        /// the route shown by RefreshHomeNetworkCard.
        /// </summary>
        private void UpdateP2PStatus(bool bridgeAvailable)
        {
            _directP2pAvailable = bridgeAvailable && WindowsFirewallStatusService.AreCurrentProcessPortsOpen();
            P2PStatusText = _directP2pAvailable ? "P2P: порты открыты" : "P2P: порты закрыты";
            P2PStatusBrush = _directP2pAvailable ? StatusBrush(48, 168, 97) : Brushes.Red;
        }

        /// <summary>
        /// The next RefreshHomeNetworkCard then reassigns every card property even if its inputs
        /// are unchanged.
        /// </summary>
        internal void InvalidateHomeNetworkCard()
        {
            _homeCardKey = null;
        }

        /// <summary>
        /// Collects the card's inputs. With server and relay both connected, the route is "Direct
        /// P2P" when the ports are open and the configured hub name otherwise; without both it is
        /// the no-connection text. For example, a password set but not enabled for unattended
        /// access, with direct P2P, yields the key "10|&lt;local&gt;|&lt;server&gt;|Direct P2P|1".
        /// </summary>
        internal void RefreshHomeNetworkCard()
        {
            bool hasPassword = _bridge.HasPermanentPassword();
            bool unattended = hasPassword && _bridge.IsPermanentPasswordEnabled();
            string localIPv4 = GetLocalIPv4Address();
            string server = GetRegistrationServer();
            string route = IsServerReady && IsHubReady
                ? (_directP2pAvailable ? "Direct P2P" : GetConfiguredHub())
                : "Нет связи";

            string key = (hasPassword ? "1" : "0") + (unattended ? "1" : "0") + "|" +
                localIPv4 + "|" + server + "|" + route + "|" + (_directP2pAvailable ? "1" : "0");

            // Runs before the key check so the external address keeps updating, and its background
            // lookup keeps being scheduled, even while the other card values are unchanged.
            RefreshExternalAddressText();

            // Skipping unchanged inputs avoids creating and assigning new brushes every second.
            if (string.Equals(key, _homeCardKey, StringComparison.Ordinal)) return;
            _homeCardKey = key;

            LocalAddressText = localIPv4;
            RegistrationServerText = server;
            PermanentPasswordDisplay = hasPassword ? "••••••••" : "Не задан";
            PermanentPasswordBrush = hasPassword ? StatusBrush(20, 20, 20) : StatusBrush(154, 161, 173);
            UnattendedAccessText = unattended ? "Включен" : "Выключен";
            Brush unattendedText, unattendedBackground, unattendedBorder;
            AssignChip(unattended, out unattendedText, out unattendedBackground, out unattendedBorder);
            UnattendedAccessBrush = unattendedText;
            UnattendedChipBackground = unattendedBackground;
            UnattendedChipBorder = unattendedBorder;
            Brush routeText, routeBackground, routeBorder;
            AssignChip(IsServerReady && IsHubReady, out routeText, out routeBackground, out routeBorder);
            NetworkRouteText = route;
            NetworkRouteBrush = routeText;
            NetworkRouteChipBackground = routeBackground;
            NetworkRouteChipBorder = routeBorder;
            // FooterRelayText reads the hub option directly, so it is re-raised whenever the card
            // changes.
            OnPropertyChanged("FooterRelayText");
        }

        /// <summary>
        /// Uses the custom rendezvous option after NormalizeServerName and falls back to the
        /// default constant when the result is blank.
        /// </summary>
        private string GetRegistrationServer()
        {
            string custom = NormalizeServerName(_bridge.GetOption("custom-rendezvous-server"));
            if (!string.IsNullOrWhiteSpace(custom)) return custom;
            return DefaultRegistrationServer;
        }

        /// <summary>
        /// Never blocks on a scan: it may queue a background refresh and returns whatever is
        /// cached, which is the placeholder until the first scan finishes.
        /// </summary>
        private static string GetLocalIPv4Address()
        {
            EnsureNicCache(force: false);
            lock (NicCacheGate) { return _cachedLocalIPv4; }
        }

        /// <summary>
        /// Freshness is checked under the lock. Force skips the age check but not the busy flag, so
        /// at most one scan is queued at a time. The worker writes the results and timestamp under
        /// the same lock and clears the busy flag in finally, even if the scan throws.
        /// </summary>
        private static void EnsureNicCache(bool force)
        {
            lock (NicCacheGate)
            {
                if (!force && _nicCacheReady
                    && TimeSpan.FromTicks(DateTime.UtcNow.Ticks - _nicCacheTicks).TotalSeconds
                        < NicCacheSeconds)
                    return;
            }

            // Never call NetworkInterface / GetIPProperties on the UI thread.
            if (Interlocked.CompareExchange(ref _nicCacheBusy, 1, 0) != 0) return;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string local, adapterPublic;
                    ComputeNicAddresses(out local, out adapterPublic);
                    lock (NicCacheGate)
                    {
                        _cachedLocalIPv4 = local;
                        _cachedAdapterPublicIPv4 = adapterPublic;
                        _nicCacheReady = true;
                        _nicCacheTicks = DateTime.UtcNow.Ticks;
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _nicCacheBusy, 0);
                }
            });
        }

        /// <summary>
        /// Skips interfaces that are down, loopback or tunnel, and looks only at IPv4 addresses.
        /// The first non-loopback address becomes the local value and the first public one the
        /// adapter-public value, so one public address can fill both. The scan stops once both are
        /// found. A NetworkInformationException returns whatever was found before it.
        /// </summary>
        private static void ComputeNicAddresses(out string local, out string adapterPublic)
        {
            local = "—";
            adapterPublic = UndeterminedExternalAddress;
            try
            {
                bool seenAnyLocal = false;
                bool seenAnyPublic = false;
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                        if (!seenAnyLocal && !IPAddress.IsLoopback(address.Address))
                        {
                            local = address.Address.ToString();
                            seenAnyLocal = true;
                        }

                        if (!seenAnyPublic && IsPublicUnicastIPv4(address.Address))
                        {
                            adapterPublic = address.Address.ToString();
                            seenAnyPublic = true;
                        }

                        if (seenAnyLocal && seenAnyPublic) return;
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
        }

        /// <summary>
        /// An address held by an adapter wins. Otherwise the last icanhazip result, or the
        /// sentinel, is shown and a lookup is scheduled if the retry window allows one.
        /// </summary>
        private void RefreshExternalAddressText()
        {
            string adapterPublic = GetAdapterPublicIPv4Address();
            if (!string.Equals(adapterPublic, UndeterminedExternalAddress, StringComparison.Ordinal))
            {
                ExternalAddressText = adapterPublic;
                return;
            }

            if (string.IsNullOrEmpty(_cachedIcanhazipAddress))
                ExternalAddressText = UndeterminedExternalAddress;
            else
                ExternalAddressText = _cachedIcanhazipAddress;

            EnsureIcanhazipLookup();
        }

        private void EnsureIcanhazipLookup()
        {
            // The retry window is 60 seconds while nothing has been found and 5 minutes after a
            // success. DateTime.MinValue means no lookup has run yet, so the first call always
            // proceeds unless one is already busy.
            TimeSpan freshWindow = string.IsNullOrEmpty(_cachedIcanhazipAddress)
                ? TimeSpan.FromSeconds(60)
                : TimeSpan.FromMinutes(5);

            if (_externalLookupUtc != DateTime.MinValue && DateTime.UtcNow - _externalLookupUtc < freshWindow)
                return;
            if (Interlocked.CompareExchange(ref _externalLookupBusy, 1, 0) != 0) return;

            // Task.Run keeps the blocking HTTP calls off the UI thread.
            Task.Run(() => LookupExternalAddressFromIcanhazip());
        }

        /// <summary>
        /// The timestamp is set after success, after an empty result and after an exception, so
        /// failures also wait out the retry window. A found address is cached and posted to the UI
        /// dispatcher, and the busy flag is cleared in finally.
        /// </summary>
        private void LookupExternalAddressFromIcanhazip()
        {
            try
            {
                string looked = QueryIcanhazipPublicIPv4();
                _externalLookupUtc = DateTime.UtcNow;
                if (string.IsNullOrEmpty(looked)) return;
                _cachedIcanhazipAddress = looked;
                Dispatcher dispatcher = Application.Current != null
                    ? Application.Current.Dispatcher
                    : null;
                if (dispatcher != null)
                {
                    dispatcher.BeginInvoke(new Action(delegate { ApplyLookedUpExternalAddress(looked); }));
                }
            }
            catch (Exception)
            {
                _externalLookupUtc = DateTime.UtcNow;
            }
            finally
            {
                Interlocked.Exchange(ref _externalLookupBusy, 0);
            }
        }

        /// <summary>
        /// Checks the adapter cache again when the result arrives, since an adapter may have gained
        /// a public address while the lookup ran.
        /// </summary>
        private void ApplyLookedUpExternalAddress(string address)
        {
            string adapterPublic = GetAdapterPublicIPv4Address();
            if (!string.Equals(adapterPublic, UndeterminedExternalAddress, StringComparison.Ordinal))
            {
                ExternalAddressText = adapterPublic;
                return;
            }

            ExternalAddressText = address;
        }

        /// <summary>
        /// Requests are made in order, and any exception or unusable body moves on to the next one.
        /// Each request blocks its thread until done, bounded by the client's 4-second timeout, so
        /// the worst case is about 8 seconds. Returns null when neither yields a public IPv4.
        /// </summary>
        private static string QueryIcanhazipPublicIPv4()
        {
            string[] paths = new string[] { IcanhazipIpv4HttpsUrl, IcanhazipIpv4HttpUrl };
            for (int i = 0; i < paths.Length; i++)
            {
                try
                {
                    string body = ExternalLookupClient().GetStringAsync(paths[i]).GetAwaiter().GetResult();
                    string parsed = TryParsePublicIPv4Text(body);
                    if (!string.IsNullOrEmpty(parsed)) return parsed;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Double-checked lazy creation of one client shared by all instances. Before creating it,
        /// TLS 1.2 is added to the process-wide ServicePointManager protocols, and the client gets
        /// a 4-second timeout and a User-Agent header.
        /// </summary>
        private static HttpClient ExternalLookupClient()
        {
            HttpClient client = _externalLookupClient;
            if (client != null) return client;
            lock (ExternalLookupSync)
            {
                if (_externalLookupClient == null)
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpClient fresh = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                    fresh.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DalraVio");
                    _externalLookupClient = fresh;
                }
                return _externalLookupClient;
            }
        }

        /// <summary>
        /// The body is trimmed before parsing, since a plain-text reply can end with a newline.
        /// Text that parses but is not a public IPv4, including any IPv6 address, gives null.
        /// </summary>
        private static string TryParsePublicIPv4Text(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            IPAddress parsed;
            if (!IPAddress.TryParse(text.Trim(), out parsed)) return null;
            if (!IsPublicUnicastIPv4(parsed)) return null;

            return parsed.ToString();
        }

        private static string GetAdapterPublicIPv4Address()
        {
            EnsureNicCache(force: false);
            lock (NicCacheGate) { return _cachedAdapterPublicIPv4; }
        }

        /// <summary>
        /// Rejects null, loopback, anything not four bytes long, and the private (10/8, 172.16/12,
        /// 192.168/16), loopback (127/8), link-local (169.254/16) and shared (100.64/10) ranges;
        /// every other IPv4 address passes. For example, 172.20.x.x fails because 20 lies in
        /// 16..31, while 172.32.x.x passes.
        /// </summary>
        private static bool IsPublicUnicastIPv4(IPAddress address)
        {
            if (address == null || IPAddress.IsLoopback(address)) return false;
            byte[] bytes = address.GetAddressBytes();
            if (bytes == null || bytes.Length != 4) return false;

            if (bytes[0] == 10) return false;
            if (bytes[0] == 127) return false;
            if (bytes[0] == 169 && bytes[1] == 254) return false;
            if (bytes[0] == 192 && bytes[1] == 168) return false;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return false;
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return false;
            return true;
        }
        /// <summary>
        /// Readiness is derived from the display text, so it depends on the exact connected literal
        /// assigned in UpdateConnectStatus and UpdateManagedConnectStatus; the comparison ignores
        /// case.
        /// </summary>
        private bool IsServerReady
        {
            get { return string.Equals(ServerStatusText, "Сервер: подключен", StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsHubReady
        {
            get { return string.Equals(HubStatusText, "Релей: подключен", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The hub display option is used only when RelayDisplayName accepts it as a relay name,
        /// and when it is neither the configured rendezvous server nor an IP, IP:port or localhost
        /// value. Anything else shows the "FREE" label.
        /// </summary>
        private string GetConfiguredHub()
        {
            string hub = RelayDisplayName.Normalize(_bridge.GetOption("hub-display-name"));
            if (RelayDisplayName.IsRelayName(hub)
                && !IsConfiguredServerAddress(hub)
                && !IsLikelyTechnicalAddress(hub))
                return hub;
            return "FREE";
        }

        /// <summary>
        /// Both sides are normalised, and a blank value on either side never counts as a match.
        /// </summary>
        private bool IsConfiguredServerAddress(string value)
        {
            string normalized = NormalizeServerName(value);
            string configured = NormalizeServerName(_bridge.GetOption("custom-rendezvous-server"));
            return !string.IsNullOrWhiteSpace(normalized) &&
                !string.IsNullOrWhiteSpace(configured) &&
                string.Equals(normalized, configured, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeServerName(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            int comma = normalized.IndexOf(',');
            if (comma > 0) normalized = normalized.Substring(0, comma).Trim();
            if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring("https://".Length);
            else if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring("http://".Length);
            return normalized.TrimEnd('/');
        }

        /// <summary>
        /// A blank value returns false and "localhost" returns true. A bare IP, either family, is
        /// technical. Otherwise the text after the last colon must be a port from 1 to 65535 with
        /// an IP before it, so a host name with a port is not treated as technical.
        /// </summary>
        private static bool IsLikelyTechnicalAddress(string value)
        {
            string normalized = NormalizeServerName(value);
            if (string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)) return !string.IsNullOrWhiteSpace(normalized);
            IPAddress ip;
            if (IPAddress.TryParse(normalized, out ip)) return true;
            int colon = normalized.LastIndexOf(':');
            if (colon <= 0) return false;
            string host = normalized.Substring(0, colon);
            int port;
            return int.TryParse(normalized.Substring(colon + 1), out port) && port > 0 && port <= 65535 && IPAddress.TryParse(host, out ip);
        }

        /// <summary>
        /// Each call creates a new frozen brush; freezing makes it read-only and usable from any
        /// thread.
        /// </summary>
        private static Brush StatusBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Alpha 40 of 255 gives the chip a faint tint of the status colour; ChipBorder uses alpha
        /// 90 for a stronger outline.
        /// </summary>
        private static Brush ChipFill(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(40, r, g, b));
            brush.Freeze();
            return brush;
        }

        private static Brush ChipBorder(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(90, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// One colour drives all three chip brushes: green when on, red when off, varying only in
        /// alpha.
        /// </summary>
        private static void AssignChip(bool on, out Brush text, out Brush fill, out Brush border)
        {
            if (on)
            {
                text = StatusBrush(47, 191, 107);
                fill = ChipFill(47, 191, 107);
                border = ChipBorder(47, 191, 107);
            }
            else
            {
                text = StatusBrush(217, 72, 72);
                fill = ChipFill(217, 72, 72);
                border = ChipBorder(217, 72, 72);
            }
        }

        /// <summary>
        /// The merged views hold clones, so the same id can exist as separate objects in several
        /// collections. Each one is notified so every bound row refreshes its preview.
        /// </summary>
        private void OnPeerPreviewSaved(string id)
        {
            NotifyPeerPreview(id, _allRecentSessions);
            NotifyPeerPreview(id, RecentSessions);
            NotifyPeerPreview(id, DisplayedRecentSessions);
            NotifyPeerPreview(id, _favoriteSessions);
            NotifyPeerPreview(id, _addressBookSessions);
            NotifyPeerPreview(id, _discoveredSessions);
            NotifyPeerPreview(id, ContactOverlaySessions);
        }

        /// <summary>
        /// An id matches when it is equal ignoring case, either as given or with spaces removed on
        /// both sides, so a formatted and a compact form of one id both match.
        /// </summary>
        private static void NotifyPeerPreview(string id, IEnumerable<PeerSessionModel> peers)
        {
            if (peers == null || string.IsNullOrWhiteSpace(id)) return;
            string compact = id.Replace(" ", string.Empty);
            foreach (PeerSessionModel peer in peers)
            {
                if (peer == null) continue;
                string peerId = peer.Id ?? string.Empty;
                if (string.Equals(peerId, id, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(peerId.Replace(" ", string.Empty), compact, StringComparison.OrdinalIgnoreCase))
                {
                    peer.RaisePreviewChanged();
                }
            }
        }

        /// <summary>
        /// Both the backing list and the bound RecentSessions collection receive the same first
        /// MaxRecentSessions parsed peers. Only Recent mode is refiltered here, since no other mode
        /// reads this list.
        /// </summary>
        private void RefreshRecentSessions()
        {
            string json = _bridge.GetRecentSessionsJson();
            if (string.Equals(json, _lastRecentSessionsJson, StringComparison.Ordinal)) return;
            _lastRecentSessionsJson = json;
            _allRecentSessions.Clear();
            RecentSessions.Clear();
            int count = 0;
            foreach (PeerSessionModel peer in ParseRecentSessions(json))
            {
                if (count >= MaxRecentSessions) break;
                _allRecentSessions.Add(peer);
                RecentSessions.Add(peer);
                count++;
            }
            HasRecentSessions = RecentSessions.Count > 0;
            NotifyPeerFilterLabels();
            if (_peerListMode == PeerListMode.Recent) ApplyPeerFilter();
        }

        private void RefreshFavoriteSessions()
        {
            string json = _bridge.GetFavoriteSessionsJson();
            if (string.Equals(json, _lastFavoriteSessionsJson, StringComparison.Ordinal)) return;
            _lastFavoriteSessionsJson = json;
            _favoriteSessions.Clear();
            foreach (PeerSessionModel peer in ParseRecentSessions(json))
            {
                _favoriteSessions.Add(peer);
            }
            NotifyPeerFilterLabels();
            // Recent mode shows the merged union, so a change to favorites refilters it as well as
            // the Favorites list.
            if (_peerListMode == PeerListMode.Favorites || _peerListMode == PeerListMode.Recent) ApplyPeerFilter();
        }

        private void RefreshDiscoveredSessions()
        {
            string json = _bridge.GetDiscoveredSessionsJson();
            if (string.Equals(json, _lastDiscoveredSessionsJson, StringComparison.Ordinal)) return;
            _lastDiscoveredSessionsJson = json;
            _discoveredSessions.Clear();
            foreach (PeerSessionModel peer in ParseRecentSessions(json))
            {
                // The parser reads no discovery flag, so every peer from this source is marked
                // here, and MergePeer carries the mark into the merged views.
                peer.IsLanDiscovered = true;
                _discoveredSessions.Add(peer);
            }
            NotifyPeerFilterLabels();
            if (_peerListMode == PeerListMode.Discovered || _peerListMode == PeerListMode.Recent) ApplyPeerFilter();
        }

        private void RefreshAddressBookSessions()
        {
            string json = _bridge.GetAddressBookSessionsJson();
            if (string.Equals(json, _lastAddressBookSessionsJson, StringComparison.Ordinal)) return;
            _lastAddressBookSessionsJson = json;
            _addressBookSessions.Clear();
            foreach (PeerSessionModel peer in ParseRecentSessions(json))
            {
                // Entries from this source are always marked as address-book entries, whatever
                // their JSON flag says.
                peer.IsAddressBookEntry = true;
                _addressBookSessions.Add(peer);
            }
            if (_peerListMode == PeerListMode.AddressBook || _peerListMode == PeerListMode.Recent) ApplyPeerFilter();
        }

        /// <summary>
        /// Updates the bound collection in place instead of replacing it: new positions are
        /// appended, changed positions replaced and extra tail items removed. For example, old [A,
        /// B, C] with fresh [A, D] leaves A, replaces B with D and removes C.
        /// </summary>
        private void RefreshContactOverlaySessions()
        {
            List<PeerSessionModel> fresh = BuildContactOverlayPeers();
            for (int i = 0; i < fresh.Count; i++)
            {
                if (i >= ContactOverlaySessions.Count)
                {
                    ContactOverlaySessions.Add(fresh[i]);
                }
                else if (!SameContactOverlayPeer(ContactOverlaySessions[i], fresh[i]))
                {
                    ContactOverlaySessions[i] = fresh[i];
                }
            }
            while (ContactOverlaySessions.Count > fresh.Count)
            {
                ContactOverlaySessions.RemoveAt(ContactOverlaySessions.Count - 1);
            }
        }

        /// <summary>
        /// Compares every field that ClonePeer copies; tags are equal when both are null, the same
        /// array, or equal element by element. A field added to ClonePeer needs adding here too, or
        /// its changes will not reach the overlay.
        /// </summary>
        private static bool SameContactOverlayPeer(PeerSessionModel left, PeerSessionModel right)
        {
            return left.Id == right.Id &&
                left.Password == right.Password &&
                left.Note == right.Note &&
                left.Username == right.Username &&
                left.Hostname == right.Hostname &&
                left.Platform == right.Platform &&
                left.Alias == right.Alias &&
                left.IsFavorite == right.IsFavorite &&
                left.IsAddressBookEntry == right.IsAddressBookEntry &&
                left.Online == right.Online &&
                left.OnlineKnown == right.OnlineKnown &&
                left.IsLanDiscovered == right.IsLanDiscovered &&
                (left.Tags == right.Tags || (left.Tags != null && right.Tags != null && left.Tags.SequenceEqual(right.Tags)));
        }

        /// <summary>
        /// Order follows first appearance across recent, favorites, address book, then discovered.
        /// Keys are trimmed ids compared ignoring case, without compaction, unlike
        /// GetAllContactBlockPeers.
        /// </summary>
        private List<PeerSessionModel> BuildContactOverlayPeers()
        {
            var peers = new Dictionary<string, PeerSessionModel>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            AppendContactOverlayPeers(peers, order, _allRecentSessions, markFavorite: false, markAddressBook: false);
            AppendContactOverlayPeers(peers, order, _favoriteSessions, markFavorite: true, markAddressBook: false);
            AppendContactOverlayPeers(peers, order, _addressBookSessions, markFavorite: false, markAddressBook: true);
            AppendContactOverlayPeers(peers, order, _discoveredSessions, markFavorite: false, markAddressBook: false);
            var result = new List<PeerSessionModel>(order.Count);
            for (int i = 0; i < order.Count; i++)
            {
                result.Add(peers[order[i]]);
            }
            return result;
        }

        /// <summary>
        /// The first sighting of an id is cloned and registered in order; later sightings merge
        /// into that clone. Favorite and address-book sources force their flag on either way.
        /// </summary>
        private static void AppendContactOverlayPeers(
            IDictionary<string, PeerSessionModel> peers,
            IList<string> order,
            IEnumerable<PeerSessionModel> source,
            bool markFavorite,
            bool markAddressBook)
        {
            foreach (PeerSessionModel peer in source)
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                string id = peer.Id.Trim();
                PeerSessionModel existing;
                if (!peers.TryGetValue(id, out existing))
                {
                    existing = ClonePeer(peer);
                    if (markFavorite) existing.IsFavorite = true;
                    if (markAddressBook) existing.IsAddressBookEntry = true;
                    peers[id] = existing;
                    order.Add(id);
                    continue;
                }

                MergePeer(existing, peer);
                if (markFavorite) existing.IsFavorite = true;
                if (markAddressBook) existing.IsAddressBookEntry = true;
            }
        }

        /// <summary>
        /// Refreshes only the list behind the current mode. The Discovered case also starts a
        /// throttled discovery before reading the list.
        /// </summary>
        private void RefreshSelectedPeerList()
        {
            switch (_peerListMode)
            {
                case PeerListMode.Recent:
                    RefreshRecentSessions();
                    break;
                case PeerListMode.Favorites:
                    RefreshFavoriteSessions();
                    break;

                case PeerListMode.Discovered:
                    RunLanDiscovery(force: false);
                    RefreshDiscoveredSessions();
                    break;
                case PeerListMode.AddressBook:
                    RefreshAddressBookSessions();
                    break;
            }
        }

        /// <summary>
        /// Favorites, Discovered and AddressBook return the backing lists themselves; Recent, the
        /// default, returns freshly merged clones.
        /// </summary>
        private IEnumerable<PeerSessionModel> GetSelectedPeerSource()
        {
            switch (_peerListMode)
            {
                case PeerListMode.Favorites:
                    return _favoriteSessions;
                case PeerListMode.Discovered:
                    return _discoveredSessions;
                case PeerListMode.AddressBook:
                    return _addressBookSessions;
                default:
                    return GetAllContactBlockPeers();
            }
        }

        /// <summary>
        /// Builds a new dictionary of clones on every call, keyed by compacted id and ignoring
        /// case. Sources merge in the order recent, favorites, discovered, address book, so
        /// non-blank fields from later sources win: an address-book alias or password replaces a
        /// recent one.
        /// </summary>
        private IEnumerable<PeerSessionModel> GetAllContactBlockPeers()
        {
            var peers = new Dictionary<string, PeerSessionModel>(StringComparer.OrdinalIgnoreCase);
            AddContactBlockPeers(peers, _allRecentSessions);
            AddContactBlockPeers(peers, _favoriteSessions);
            AddContactBlockPeers(peers, _discoveredSessions);
            AddContactBlockPeers(peers, _addressBookSessions);
            return peers.Values;
        }

        /// <summary>
        /// Ids that compact to empty are skipped. The clone stores the compacted id, so merged
        /// peers carry the compact form even when a source used another form.
        /// </summary>
        private static void AddContactBlockPeers(IDictionary<string, PeerSessionModel> peers, IEnumerable<PeerSessionModel> source)
        {
            foreach (PeerSessionModel peer in source)
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                string id = PeerSessionModel.CompactPeerId(peer.Id);
                if (id.Length == 0) continue;

                PeerSessionModel existing;
                if (!peers.TryGetValue(id, out existing))
                {
                    PeerSessionModel cloned = ClonePeer(peer);
                    cloned.Id = id;
                    peers[id] = cloned;
                    continue;
                }

                MergePeer(existing, peer);
            }
        }

        /// <summary>
        /// Copies the listed fields only; the tags array is copied so later merges do not change
        /// the source peer's array.
        /// </summary>
        private static PeerSessionModel ClonePeer(PeerSessionModel peer)
        {
            PeerSessionModel clone = new PeerSessionModel();
            clone.Id = peer.Id;
            clone.Password = peer.Password;
            clone.Note = peer.Note;
            clone.Username = peer.Username;
            clone.Hostname = peer.Hostname;
            clone.Platform = peer.Platform;
            clone.Alias = peer.Alias;
            clone.Tags = peer.Tags == null ? null : (string[])peer.Tags.Clone();
            clone.IsFavorite = peer.IsFavorite;
            clone.IsAddressBookEntry = peer.IsAddressBookEntry;
            clone.Online = peer.Online;
            clone.OnlineKnown = peer.OnlineKnown;
            clone.IsLanDiscovered = peer.IsLanDiscovered;
            return clone;
        }

        /// <summary>
        /// Flags combine with OR. Online state is taken only from sources that know it, the last
        /// such source winning. Text fields and tags are overwritten only by non-blank values. For
        /// example, a blank recent alias merged with an address-book alias "Office" gives "Office",
        /// while a later blank alias leaves it unchanged.
        /// </summary>
        private static void MergePeer(PeerSessionModel target, PeerSessionModel source)
        {
            target.IsFavorite = target.IsFavorite || source.IsFavorite;
            target.IsAddressBookEntry = target.IsAddressBookEntry || source.IsAddressBookEntry;
            target.IsLanDiscovered = target.IsLanDiscovered || source.IsLanDiscovered;
            if (source.OnlineKnown)
            {
                target.OnlineKnown = true;
                target.Online = source.Online;
            }
            if (!string.IsNullOrWhiteSpace(source.Password)) target.Password = source.Password;
            if (!string.IsNullOrWhiteSpace(source.Alias)) target.Alias = source.Alias;
            if (!string.IsNullOrWhiteSpace(source.Note)) target.Note = source.Note;
            if (!string.IsNullOrWhiteSpace(source.Username)) target.Username = source.Username;
            if (!string.IsNullOrWhiteSpace(source.Hostname)) target.Hostname = source.Hostname;
            if (!string.IsNullOrWhiteSpace(source.Platform)) target.Platform = source.Platform;
            if (source.Tags != null && source.Tags.Length > 0)
            {
                target.Tags = (string[])source.Tags.Clone();
            }
        }

        /// <summary>
        /// With a non-blank query, every source is refreshed first; their nested ApplyPeerFilter
        /// calls return early because of the guard. The trimmed query is then matched against the
        /// current source. The row cap applies only on the home surface, and a selection no longer
        /// displayed is cleared so peer commands requery against nothing.
        /// </summary>
        private void ApplyPeerFilter()
        {
            if (_isApplyingPeerFilter) return;
            _isApplyingPeerFilter = true;
            try
            {
                string query = RecentSearchText;
                bool hasQuery = !string.IsNullOrWhiteSpace(query);
                if (hasQuery)
                {
                    query = query.Trim();
                    RefreshAllContactBlockSourcesForSearch();
                }

                DisplayedRecentSessions.Clear();
                int count = 0;
                foreach (PeerSessionModel peer in GetSelectedPeerSource())
                {
                    if (!hasQuery || MatchesRecentSession(peer, query))
                    {
                        if (IsHomeSurfaceVisible && count >= _homePeerVisibleCount) break;
                        DisplayedRecentSessions.Add(peer);
                        count++;
                    }
                }
                if (SelectedRecentSession != null && !DisplayedRecentSessions.Contains(SelectedRecentSession))
                {
                    SelectedRecentSession = null;
                }
                HasDisplayedRecentSessions = DisplayedRecentSessions.Count > 0;
                NotifyPeerFilterLabels();
            }
            finally
            {
                _isApplyingPeerFilter = false;
            }
        }

        private void NotifyPeerFilterLabels()
        {
            OnPropertyChanged("HomeRecentFilterText");
            OnPropertyChanged("HomeContactsFilterText");
            OnPropertyChanged("HomeFavoriteFilterText");
            OnPropertyChanged("HomeLanFilterText");
        }

        /// <summary>
        /// Returns early while a result is being applied. A blank id clears the suggestions.
        /// Otherwise all sources are refreshed and up to 8 matching merged peers are listed,
        /// skipping a peer whose id equals the trimmed text, since that peer is already typed in.
        /// </summary>
        private void ApplyConnectionSearchFilter()
        {
            if (_isSelectingConnectionSearchResult) return;

            string query = (RemoteId ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                ClearConnectionSearchResults();
                return;
            }

            RefreshAllContactBlockSourcesForSearch();
            ConnectionSearchResults.Clear();
            int count = 0;
            foreach (PeerSessionModel peer in GetAllContactBlockPeers())
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                if (string.Equals(peer.Id.Trim(), query, StringComparison.OrdinalIgnoreCase)) continue;
                if (MatchesRecentSession(peer, query))
                {
                    ConnectionSearchResults.Add(peer);
                    count++;
                    if (count >= 8) break;
                }
            }
            HasConnectionSearchResults = ConnectionSearchResults.Count > 0;
        }

        /// <summary>
        /// Clear is called only when there are items, avoiding an extra reset notification on an
        /// already empty collection.
        /// </summary>
        private void ClearConnectionSearchResults()
        {
            if (ConnectionSearchResults.Count > 0) ConnectionSearchResults.Clear();
            HasConnectionSearchResults = false;
        }

        /// <summary>
        /// Works as a dropdown toggle: if suggestions are showing they are hidden; otherwise the
        /// first 8 merged peers are listed with no text filter.
        /// </summary>
        public void ToggleConnectionHistory()
        {
            if (HasConnectionSearchResults)
            {
                ClearConnectionSearchResults();
                return;
            }

            RefreshAllContactBlockSourcesForSearch();
            ConnectionSearchResults.Clear();
            int count = 0;
            foreach (PeerSessionModel peer in GetAllContactBlockPeers())
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.Id)) continue;
                ConnectionSearchResults.Add(peer);
                count++;
                if (count >= 8) break;
            }
            HasConnectionSearchResults = ConnectionSearchResults.Count > 0;
        }

        /// <summary>
        /// Includes a non-forced LAN discovery, so searching can start a discovery run at most once
        /// per 8-second throttle window.
        /// </summary>
        private void RefreshAllContactBlockSourcesForSearch()
        {
            RefreshRecentSessions();
            RefreshFavoriteSessions();
            RunLanDiscovery(false);
            RefreshDiscoveredSessions();
            RefreshAddressBookSessions();
        }

        /// <summary>
        /// First compares the compacted query as a substring of the compacted id, ignoring case.
        /// Then it tries a plain case-insensitive substring match on the id and each descriptive
        /// field.
        /// </summary>
        private static bool MatchesRecentSession(PeerSessionModel peer, string query)
        {
            if (peer == null) return false;
            string compactQuery = PeerSessionModel.CompactPeerId(query);
            if (compactQuery.Length > 0 &&
                PeerSessionModel.CompactPeerId(peer.Id).IndexOf(compactQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return ContainsText(peer.Id, query) ||
                ContainsText(peer.DisplayName, query) ||
                ContainsText(peer.Subtitle, query) ||
                ContainsText(peer.Username, query) ||
                ContainsText(peer.Hostname, query) ||
                ContainsText(peer.Alias, query) ||
                ContainsText(peer.Platform, query) ||
                ContainsText(peer.TagsText, query) ||
                ContainsText(peer.Note, query);
        }

        /// <summary>
        /// A blank value never matches. An empty query matches any non-blank value, because IndexOf
        /// of an empty string returns 0.
        /// </summary>
        private static bool ContainsText(string value, string query)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A lightweight scanner, not a full JSON parser. It repeatedly finds the next '{', takes
        /// the brace-balanced object from there, and reads fields from that substring only. Objects
        /// nested inside a peer are swallowed with it. Entries whose id compacts to empty are
        /// skipped, and scanning stops at the first unterminated object. The quoted key pattern
        /// keeps "online" from matching "online_known".
        /// </summary>
        private static IEnumerable<PeerSessionModel> ParseRecentSessions(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) yield break;
            int index = 0;
            while (index < json.Length)
            {
                int objectStart = json.IndexOf('{', index);
                if (objectStart < 0) yield break;
                int objectEnd = FindJsonObjectEnd(json, objectStart);
                if (objectEnd < 0) yield break;
                string item = json.Substring(objectStart, objectEnd - objectStart + 1);
                index = objectEnd + 1;
                string id = PeerSessionModel.CompactPeerId(ExtractJsonString(item, "id"));
                if (id.Length == 0) continue;
                yield return new PeerSessionModel
                {
                    Id = id,
                    Username = ExtractJsonString(item, "username"),
                    Hostname = ExtractJsonString(item, "hostname"),
                    Platform = ExtractJsonString(item, "platform"),
                    Alias = ExtractJsonString(item, "alias"),
                    Password = ExtractJsonString(item, "password"),
                    Tags = ExtractJsonStringArray(item, "tags"),
                    Note = ExtractJsonString(item, "note"),
                    IsFavorite = ExtractJsonBool(item, "is_favorite"),
                    IsAddressBookEntry = ExtractJsonBool(item, "is_address_book"),
                    Online = ExtractJsonBool(item, "online"),
                    OnlineKnown = ExtractJsonBool(item, "online_known")
                };
            }
        }

        /// <summary>
        /// Splits on commas, semicolons, tabs and line breaks, trims each part, and drops empty
        /// parts and case-insensitive duplicates while keeping the first spelling. For example,
        /// "work, Home;work\nhome" gives ["work", "Home"]. Blank input yields an empty array.
        /// </summary>
        private static string[] ParseTagsText(string tagsText)
        {
            if (string.IsNullOrWhiteSpace(tagsText)) return new string[0];
            string[] parts = tagsText.Split(new char[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var tags = new List<string>();
            foreach (string part in parts)
            {
                string tag = part.Trim();
                if (tag.Length == 0 || tags.Exists(delegate(string existing) { return string.Equals(existing, tag, StringComparison.OrdinalIgnoreCase); })) continue;
                tags.Add(tag);
            }
            return tags.ToArray();
        }

        /// <summary>
        /// Counts brace depth from start, which is expected to be a '{', ignoring braces inside
        /// string literals and honouring backslash escapes. For example, {"a":"}"} ends at its last
        /// character, not at the quoted brace. Returns -1 when the braces never balance.
        /// </summary>
        private static int FindJsonObjectEnd(string json, int start)
        {
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static string ExtractJsonString(string json, string key)
        {
            string pattern = "\"" + key + "\"";
            int keyIndex = json.IndexOf(pattern, StringComparison.Ordinal);
            if (keyIndex < 0) return string.Empty;
            int colon = json.IndexOf(':', keyIndex + pattern.Length);
            if (colon < 0) return string.Empty;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length || json[i] != '"') return string.Empty;
            i++;
            var value = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i++];
                if (c == '"') break;
                if (c != '\\' || i >= json.Length)
                {
                    value.Append(c);
                    continue;
                }
                char e = json[i++];
                switch (e)
                {
                    case '"': value.Append('"'); break;
                    case '\\': value.Append('\\'); break;
                    case '/': value.Append('/'); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'n': value.Append('\n'); break;
                    case 'r': value.Append('\r'); break;
                    case 't': value.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 <= json.Length && int.TryParse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            value.Append((char)code);
                            i += 4;
                        }
                        break;
                    default: value.Append(e); break;
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Same lookup as ExtractJsonString, but it expects an array. Non-string elements are
        /// stepped over character by character, each string is unescaped and trimmed, and empty
        /// results are dropped. A missing key or a non-array value yields an empty array.
        /// </summary>
        private static string[] ExtractJsonStringArray(string json, string key)
        {
            string pattern = "\"" + key + "\"";
            int keyIndex = json.IndexOf(pattern, StringComparison.Ordinal);
            if (keyIndex < 0) return new string[0];
            int colon = json.IndexOf(':', keyIndex + pattern.Length);
            if (colon < 0) return new string[0];
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length || json[i] != '[') return new string[0];
            i++;
            var values = new List<string>();
            while (i < json.Length)
            {
                while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == ',')) i++;
                if (i >= json.Length || json[i] == ']') break;
                if (json[i] != '"')
                {
                    i++;
                    continue;
                }
                i++;
                var value = new StringBuilder();
                while (i < json.Length)
                {
                    char c = json[i++];
                    if (c == '"') break;
                    if (c != '\\' || i >= json.Length)
                    {
                        value.Append(c);
                        continue;
                    }
                    char e = json[i++];
                    switch (e)
                    {
                        case '"': value.Append('"'); break;
                        case '\\': value.Append('\\'); break;
                        case '/': value.Append('/'); break;
                        case 'b': value.Append('\b'); break;
                        case 'f': value.Append('\f'); break;
                        case 'n': value.Append('\n'); break;
                        case 'r': value.Append('\r'); break;
                        case 't': value.Append('\t'); break;
                        case 'u':
                            int code;
                            if (i + 4 <= json.Length && int.TryParse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                value.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: value.Append(e); break;
                    }
                }
                string tag = value.ToString().Trim();
                if (tag.Length > 0) values.Add(tag);
            }
            return values.ToArray();
        }

        /// <summary>
        /// True only when the value starts with "true", ignoring case. A missing key, false, null,
        /// 1 or a quoted "true" all give false.
        /// </summary>
        private static bool ExtractJsonBool(string json, string key)
        {
            string pattern = "\"" + key + "\"";
            int keyIndex = json.IndexOf(pattern, StringComparison.Ordinal);
            if (keyIndex < 0) return false;
            int colon = json.IndexOf(':', keyIndex + pattern.Length);
            if (colon < 0) return false;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i + 4 <= json.Length && string.Compare(json, i, "true", 0, 4, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Reads an optional minus sign followed by digits. A blank input, missing key, quoted
        /// value or out-of-range number returns the default. For example, "status_num": -1 gives
        /// -1, while "status_num": "1" stops at the quote, parses an empty string and returns the
        /// default.
        /// </summary>
        private static int ExtractJsonInt(string json, string key, int defaultValue)
        {
            if (string.IsNullOrWhiteSpace(json)) return defaultValue;

            string pattern = "\"" + key + "\"";
            int keyIndex = json.IndexOf(pattern, StringComparison.Ordinal);
            if (keyIndex < 0) return defaultValue;

            int colon = json.IndexOf(':', keyIndex + pattern.Length);
            if (colon < 0) return defaultValue;
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            int start = i;
            if (i < json.Length && json[i] == '-') i++;
            while (i < json.Length && char.IsDigit(json[i])) i++;

            int value;
            return int.TryParse(json.Substring(start, i - start), out value) ? value : defaultValue;
        }
    }
}
