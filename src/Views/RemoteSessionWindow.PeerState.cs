/*
 * Handles JSON status messages from the remote peer (peer info, display catalog, display switches,
 * frame geometry, connection route, fingerprint, platform additions, Windows session count, cursor
 * shape and position) and folds each into view-model data and window fields. Every handler updates
 * its own fields first and then calls the shared refresh helpers such as UpdateSessionTooltips,
 * UpdateMonitorButton and UpdateResolutionChangeButton, which read those fields, so the refresh
 * has to come after the field writes. The display handlers share a catalog of RemoteDisplayModel
 * entries whose resolution lists and original sizes are merged across messages rather than
 * replaced. The last part starts the external video engine for a session generation, undoes a
 * partial start, and retargets the running engine to another display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views {
    public partial class RemoteSessionWindow : UserControl {
        /// <summary>
        /// The "version" and "platform" values feed the capability object, and the peer's top-level
        /// "resolutions" list is kept in _peerResolutionOptions and merged into one display's list.
        /// That display is chosen by "currentDisplay", falling back to the view model's current
        /// index when that entry does not exist.
        /// </summary>
        private void UpdatePeerInfo(string json) {
            _peerPlatform = ExtractJsonString(json, "platform");
            // Only a true flag marks elevation as active; a false or missing flag leaves the
            // existing elevation state alone.
            if (ExtractJsonBool(json, "sasEnabled")) {
                MarkRemoteElevationActive("peer-info");
            }
            string peerVersion = ExtractJsonString(json, "version");
            _peerCapabilities = new PeerCapabilities(peerVersion, _peerPlatform);
            UpdatePeerVersion(peerVersion);
            _viewModel.UpdatePeerInfo(
                ExtractJsonString(json, "username"),
                ExtractJsonString(json, "hostname"));
            RefreshSessionCaption();
            _peerResolutionOptions = ReadResolutionList(json);
            int currentDisplay = ExtractJsonInt(json, "currentDisplay", _viewModel.CurrentDisplayIndex);
            RemoteDisplayModel display = GetDisplayModel(currentDisplay) ?? GetDisplayModel(_viewModel.CurrentDisplayIndex);
            // If neither index resolves to a display, display is null and the next call returns
            // without doing anything.
            if (display != null) AddResolutions(display.Resolutions, _peerResolutionOptions);
            AddCurrentDisplayResolution(display);
            UpdateKeyboardModeControls();
            RefreshSessionOptionControls();
        }

        /// <summary>
        /// Null or whitespace becomes an empty string, and trimming plus the case-insensitive
        /// compare make repeated equal reports return early, so the log lines appear once per
        /// actual change.
        /// </summary>
        private void UpdatePeerVersion(string version) {
            version = string.IsNullOrWhiteSpace(version) ? string.Empty : version.Trim();
            if (string.Equals(_peerVersion, version, StringComparison.OrdinalIgnoreCase)) return;
            _peerVersion = version;
            WpfClientLog.Info("WPF peer package version: " + (string.IsNullOrWhiteSpace(_peerVersion) ? "unknown" : _peerVersion) +
                ", local=" + _localPackageVersion);
            // IsVersionOlder is false whenever either side cannot be parsed, for example an empty
            // peer version or a local value of "unknown", so the warning appears only for two
            // parseable versions.
            if (IsVersionOlder(_peerVersion, _localPackageVersion)) {
                WpfClientLog.Info("WPF peer package is older than the local package; controlled-side video capture fixes may be missing on the remote PC.");
            }
        }

        /// <summary>
        /// Builds a fresh catalog from the "displays" array and replaces the view model's list in
        /// one SetDisplays call. A missing "index" falls back to the entry's position in the array.
        /// A missing "online" key counts as online.
        /// </summary>
        private void UpdateDisplays(string json) {
            List<RemoteDisplayModel> displays = new List<RemoteDisplayModel>();
            IEnumerable<string> objects = ExtractJsonObjectArray(json, "displays");
            foreach (string item in objects) {
                int index = ExtractJsonInt(item, "index", displays.Count);
                // The lookup runs before SetDisplays replaces the catalog, so it finds the model
                // from the previous message, which is the only source for carrying the largest
                // known original size forward.
                RemoteDisplayModel existing = GetDisplayModel(index);
                RemoteDisplayModel display = new RemoteDisplayModel {
                    DisplayIndex = index,
                    X = ExtractJsonInt(item, "x", 0),
                    Y = ExtractJsonInt(item, "y", 0),
                    Width = ExtractJsonInt(item, "width", 0),
                    Height = ExtractJsonInt(item, "height", 0),
                    Name = ExtractJsonString(item, "name"),
                    Online = !HasJsonKey(item, "online") || ExtractJsonBool(item, "online")
                };
                // Message values are applied first and the previous model's values second.
                // RetainOriginalResolution keeps whichever has the larger area, so an original of
                // 2560x1440 from an earlier message survives a later report of 1920x1080.
                RetainOriginalResolution(display,
                    ExtractJsonInt(item, "originalWidth", 0),
                    ExtractJsonInt(item, "originalHeight", 0));
                if (existing != null) {
                    RetainOriginalResolution(display, existing.OriginalWidth, existing.OriginalHeight);
                }
                ApplyResolutionList(display, item);
                displays.Add(display);
            }
            // When the message has no usable "displays" array, placeholder monitors are made from
            // "count", which defaults to 1. A count of 0 or less adds nothing here.
            if (displays.Count == 0) {
                int count = ExtractJsonInt(json, "count", 1);
                for (int i = 0; i < count; i++) {
                    displays.Add(new RemoteDisplayModel {
                        DisplayIndex = i,
                        Name = "Monitor " + (i + 1),
                        Online = true
                    });
                }
            }
            _viewModel.SetDisplays(displays.ToArray());
            // Clamped to at least 1 so the remembered count never drops to zero even when the
            // catalog is empty.
            _lastKnownDisplayCount = Math.Max(1, _viewModel.Displays.Count);
            UpdateMonitorButton();
            UpdateResolutionChangeButton();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// Chooses one of three cases by the reported size. If both width and height are negative,
        /// "display" is read as a catalog size and the catalog is trimmed, so
        /// {"display":1,"width":-1,"height":-1} leaves one entry. If either is below 1 (a missing
        /// key gives 0), only the slot is ensured. Otherwise it performs a real switch that moves
        /// the current index, the video engine and the model geometry.
        /// </summary>
        private void UpdateCurrentDisplay(string json) {
            int display = ExtractJsonInt(json, "display", _viewModel.CurrentDisplayIndex);
            int previous = _viewModel.CurrentDisplayIndex;
            // Captured before EnsureDisplaySlot may grow the catalog, so the next branch can tell
            // whether placeholders were added and reset the marker overlay only in that case.
            int catalogCount = _viewModel.Displays.Count;
            int width = ExtractJsonInt(json, "width", 0);
            int height = ExtractJsonInt(json, "height", 0);
            if (width < 0 && height < 0) {
                TrimDisplayCatalog(display);
                return;
            }
            EnsureDisplaySlot(display);
            if (width < 1 || height < 1) {
                if (_viewModel.Displays.Count != catalogCount) ResetMarkerOverlayForDisplayChange("display-catalog");
                _lastKnownDisplayCount = Math.Max(_lastKnownDisplayCount, _viewModel.Displays.Count);
                UpdateMonitorButton();
                UpdateResolutionChangeButton();
                UpdateSessionTooltips();
                return;
            }
            // Compared against the index read before assignment, so the overlay is reset only on
            // an actual change of display.
            if (display != previous) ResetMarkerOverlayForDisplayChange("display-switch");
            _viewModel.CurrentDisplayIndex = display;
            SelectExternalVideoDisplay(display);
            // A pending resolution request counts as satisfied once the peer reports exactly that
            // size. Both pending values are cleared together.
            if (_pendingRemoteWidth > 0 && _pendingRemoteHeight > 0 && width == _pendingRemoteWidth && height == _pendingRemoteHeight) {
                _pendingRemoteWidth = 0;
                _pendingRemoteHeight = 0;
            }
            // The model's old size is read before UpdateDisplayModelFromSwitchEvent overwrites it,
            // so geometrySame compares the old size with the new one. Reversing these two steps
            // would make every switch look unchanged.
            RemoteDisplayModel priorModel = GetDisplayModel(display);
            bool priorGeometryKnown = priorModel != null && priorModel.Width > 0 && priorModel.Height > 0;
            bool geometrySame = priorGeometryKnown && priorModel.Width == width && priorModel.Height == height;
            UpdateDisplayModelFromSwitchEvent(json);
            ApplyCurrentDisplayGeometryFromModel();
            // A refresh is requested only when a previously known size changed. The first size
            // ever reported for a display sets nothing here. The frame timestamp and refresh
            // counters are reset before the request is made.
            if (!geometrySame && priorGeometryKnown) {
                _lastFrameReceivedUtc = DateTime.UtcNow;
                _lastVideoRefreshRequestUtc = DateTime.MinValue;
                _videoRefreshRequestsSinceFrame = 0;
                RequestGeometryChangeVideoRefresh();
            }
            _lastKnownDisplayCount = Math.Max(_lastKnownDisplayCount, _viewModel.Displays.Count);
            UpdateMonitorButton();
            UpdateResolutionChangeButton();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// Does nothing when count is below 1 or the catalog is already no larger than count.
        /// Otherwise it removes entries from the end until exactly count remain and stores count as
        /// the last known display count.
        /// </summary>
        private void TrimDisplayCatalog(int count) {
            if (count < 1 || _viewModel.Displays.Count <= count) return;
            while (_viewModel.Displays.Count > count) {
                _viewModel.Displays.RemoveAt(_viewModel.Displays.Count - 1);
            }
            _lastKnownDisplayCount = count;
            WpfClientLog.Info("WPF remote display catalog trimmed. count=" +
                count.ToString(CultureInfo.InvariantCulture) + ", current=" +
                _viewModel.CurrentDisplayIndex.ToString(CultureInfo.InvariantCulture));
            ResetMarkerOverlayForDisplayChange("display-catalog");
            UpdateMonitorButton();
            UpdateResolutionChangeButton();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// Appends placeholder monitors until index is a valid position. For example, with two
        /// entries and index 3 it adds indices 2 and 3, named "Monitor 3" and "Monitor 4". Negative
        /// indices are ignored.
        /// </summary>
        private void EnsureDisplaySlot(int index) {
            if (index < 0) return;
            while (_viewModel.Displays.Count <= index) {
                int next = _viewModel.Displays.Count;
                _viewModel.Displays.Add(new RemoteDisplayModel {
                    DisplayIndex = next,
                    Name = "Monitor " + (next + 1),
                    Online = true
                });
            }
        }

        /// <summary>
        /// Applies to the entry at CurrentDisplayIndex, so the caller must set that index first.
        /// Missing keys keep the model's current values, except "online", which becomes true when
        /// absent.
        /// </summary>
        private void UpdateDisplayModelFromSwitchEvent(string json) {
            RemoteDisplayModel display = GetDisplayModel(_viewModel.CurrentDisplayIndex);
            if (display == null) return;
            display.X = ExtractJsonInt(json, "x", display.X);
            display.Y = ExtractJsonInt(json, "y", display.Y);
            display.Width = ExtractJsonInt(json, "width", display.Width);
            display.Height = ExtractJsonInt(json, "height", display.Height);
            display.Online = !HasJsonKey(json, "online") || ExtractJsonBool(json, "online");
            RetainOriginalResolution(display,
                ExtractJsonInt(json, "originalWidth", 0),
                ExtractJsonInt(json, "originalHeight", 0));
            ApplyResolutionList(display, json);
        }

        /// <summary>
        /// Keeps the original size with the largest pixel area seen so far. The products are
        /// computed as long to avoid int overflow. For example, 3840x2160 (8294400) replaces
        /// 1920x1080 (2073600), but not the other way round. When no positive original exists, the
        /// current Width/Height is used, which is still 0 if the size is unknown.
        /// </summary>
        private static void RetainOriginalResolution(RemoteDisplayModel display, int originalWidth, int originalHeight) {
            if (display == null) return;
            if (originalWidth > 0 && originalHeight > 0) {
                long next = (long)originalWidth * originalHeight;
                long existing = (long)display.OriginalWidth * display.OriginalHeight;
                if (display.OriginalWidth <= 0 || next > existing) {
                    display.OriginalWidth = originalWidth;
                    display.OriginalHeight = originalHeight;
                }
            }
            if (display.OriginalWidth <= 0) display.OriginalWidth = display.Width;
            if (display.OriginalHeight <= 0) display.OriginalHeight = display.Height;
        }

        /// <summary>
        /// Whether or not the JSON carries a "resolutions" list, the display's own current size
        /// ends up in its list. AddCurrentDisplayResolution returns at once for a null display.
        /// </summary>
        private void ApplyResolutionList(RemoteDisplayModel display, string json) {
            if (display == null || string.IsNullOrWhiteSpace(json) || !HasJsonKey(json, "resolutions")) {
                AddCurrentDisplayResolution(display);
                return;
            }
            AddResolutions(display.Resolutions, ReadResolutionList(json));
            AddCurrentDisplayResolution(display);
        }

        /// <summary>
        /// Returns an empty list when the key is missing. Entries with non-positive sizes and
        /// duplicates by width and height are dropped, and the result is sorted with
        /// CompareResolution.
        /// </summary>
        private List<RemoteResolutionModel> ReadResolutionList(string json) {
            List<RemoteResolutionModel> resolutions = new List<RemoteResolutionModel>();
            if (string.IsNullOrWhiteSpace(json) || !HasJsonKey(json, "resolutions")) return resolutions;
            IEnumerable<string> items = ExtractJsonObjectArray(json, "resolutions");
            foreach (string item in items) {
                int width = ExtractJsonInt(item, "width", 0);
                int height = ExtractJsonInt(item, "height", 0);
                if (width > 0 && height > 0 && !ContainsResolution(resolutions, width, height)) {
                    resolutions.Add(new RemoteResolutionModel { Width = width, Height = height });
                }
            }
            resolutions.Sort(CompareResolution);
            return resolutions;
        }

        /// <summary>
        /// Source entries are copied into new objects rather than shared, so later changes to the
        /// peer list cannot affect a display's list. Null or non-positive entries are skipped, and
        /// the target is sorted again after merging.
        /// </summary>
        private static void AddResolutions(List<RemoteResolutionModel> target, IEnumerable<RemoteResolutionModel> source) {
            if (target == null || source == null) return;
            foreach (RemoteResolutionModel resolution in source) {
                if (resolution == null || resolution.Width <= 0 || resolution.Height <= 0) continue;
                if (!ContainsResolution(target, resolution.Width, resolution.Height)) {
                    target.Add(new RemoteResolutionModel { Width = resolution.Width, Height = resolution.Height });
                }
            }
            target.Sort(CompareResolution);
        }

        private static void AddCurrentDisplayResolution(RemoteDisplayModel display) {
            if (display == null) return;
            if (display.Width > 0 && display.Height > 0 && !ContainsResolution(display.Resolutions, display.Width, display.Height)) {
                display.Resolutions.Add(new RemoteResolutionModel { Width = display.Width, Height = display.Height });
            }
            // Sorted even when nothing was added, so any list passed through this method leaves in
            // CompareResolution order.
            display.Resolutions.Sort(CompareResolution);
        }

        /// <summary>
        /// The origin keeps its previous value when "x" or "y" is missing, while cursorEmbedded is
        /// reread on every message. The reported size seeds _frameWidth/_frameHeight only until
        /// _hasRenderedFrame is set; after that this message leaves them unchanged.
        /// </summary>
        private void UpdateDisplayGeometry(string json) {
            _displayOriginX = ExtractJsonInt(json, "x", _displayOriginX);
            _displayOriginY = ExtractJsonInt(json, "y", _displayOriginY);
            _remoteCursorEmbedded = ExtractJsonBool(json, "cursorEmbedded");
            int width = ExtractJsonInt(json, "width", 0);
            int height = ExtractJsonInt(json, "height", 0);
            if (width > 0 && height > 0 && !_hasRenderedFrame) {
                _frameWidth = (uint)width;
                _frameHeight = (uint)height;
            }
            UpdateRemoteCursorOverlay();
            UpdateMarkerOverlayClip();
            UpdateSessionTooltips();
            UpdateResolutionChangeButton();
        }

        /// <summary>
        /// The route counts as direct when the "direct" flag is set or "streamType" is "Direct" or
        /// "Local", ignoring case. A direct route clears the remembered relay server and name. A
        /// relay message without a server or name keeps the previously remembered values, so the
        /// badge and summary still show them.
        /// </summary>
        private void UpdateConnectionType(string json) {
            _initialRelayFallbackTimer.Stop();
            bool secured = ExtractJsonBool(json, "secured");
            string rawStreamType = ExtractJsonString(json, "streamType");
            bool direct = ExtractJsonBool(json, "direct") ||
                string.Equals(rawStreamType, "Direct", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawStreamType, "Local", StringComparison.OrdinalIgnoreCase);
            string relayServer = ExtractJsonString(json, "relayServer");
            string relayName = ExtractJsonString(json, "relayName");
            _hasConnectionType = true;
            _lastTransportDirect = direct;
            if (direct) {
                _lastRelayServer = string.Empty;
                _lastRelayName = string.Empty;
            } else if (!string.IsNullOrWhiteSpace(relayServer)) {
                _lastRelayServer = relayServer.Trim();
            }
            if (!direct && !string.IsNullOrWhiteSpace(relayName)) _lastRelayName = relayName.Trim();

            // The summary combines the secured flag, the route, the relay badge text on relay
            // routes, and the raw stream type when one is present.
            _connectionSummary = (secured ? "Защищено" : "Не защищено") +
                ", " + (direct ? "прямое соединение" : "через релей");
            if (!direct) {
                string relayText = GetRelayBadgeText(_lastRelayServer, _lastRelayName);
                if (!string.IsNullOrWhiteSpace(relayText)) _connectionSummary = _connectionSummary + " " + relayText;
            }
            if (!string.IsNullOrWhiteSpace(rawStreamType))
                _connectionSummary = _connectionSummary + ", " + rawStreamType;
            UpdateTransportModeBadge(direct, relayServer, relayName);
            UpdateSessionTooltips();
            EnsureExternalVideoEngine();
            ApplyViewerRoutePlacement();
            // The per-remote relay-fallback memory is cleared on a direct route. It is recorded on
            // a relay route only when there is a video surface, relay was not forced by hand, and
            // no host elevation takeover is active. The firewall step below adds the direct-retry
            // skip flag to the same conditions.
            if (direct) {
                WpfSessionHost.ClearRecentRelayFallback(_viewModel.RemoteId, _sessionMode);
            } else if (HasVideoSurface && !IsManualForceRelayRoute() && !IsHostElevationTakeoverActive()) {
                WpfSessionHost.RememberRecentRelayFallback(_viewModel.RemoteId, _sessionMode);
            }
            if (!direct && HasVideoSurface && !IsManualForceRelayRoute() && !IsHostElevationTakeoverActive() && !_hostElevationSkipDirectRetry)
                EnsureLocalFirewallForP2P("connection-type-relay", true);

            // With the portable service running, a direct route resets all direct-retry
            // bookkeeping. A relay route after at least one retry attempt is handled once per
            // fallback through the Handled flag: viewer control is restored now and queued again
            // after two delays, and another retry is requested only while attempts are below the
            // limit. A relay route with no attempts opens the firewall again, in addition to any
            // call made above.
            if (_portableServiceRunning) {
                if (direct) {
                    _portableServiceDirectRetryAttempts = 0;
                    _lastPortableServiceDirectRetryUtc = DateTime.MinValue;
                    _portableServiceDirectRetryRelayFallbackHandled = false;
                    RestoreInputAfterReconnectProgress("portable-service-p2p-reconnect-connected");
                } else if (_portableServiceDirectRetryAttempts > 0) {
                    if (!_portableServiceDirectRetryRelayFallbackHandled) {
                        _portableServiceDirectRetryRelayFallbackHandled = true;
                        _portableServiceDirectRetryScheduled = false;
                        RestoreViewerControlState("portable-service-direct-retry-fell-back-to-relay-reconnect", false, true);
                        QueueDelayedViewerControlRestore("portable-service-direct-retry-fell-back-to-relay-reconnect", 1200, false, false);
                        QueueDelayedViewerControlRestore("portable-service-direct-retry-fell-back-to-relay-reconnect", 6000, false, false);
                        WpfClientLog.Info("WPF portable-service direct retry fell back to relay. attempts=" +
                            _portableServiceDirectRetryAttempts + ", limit=" + PortableServiceDirectRetryLimit);
                        if (_portableServiceDirectRetryAttempts < PortableServiceDirectRetryLimit) {
                            RequestDirectRetryWhenSessionReady("portable-service-direct-retry-fallback-retry");
                        }
                    }
                } else {
                    EnsureLocalFirewallForP2P("connection-type-still-relay", true);
                }
            }
        }

        private void UpdateFingerprint(string json) {
            _peerFingerprint = ExtractJsonString(json, "fingerprint");
            UpdateSessionTooltips();
        }

        private void UpdatePlatformAdditions(string json) {
            _platformAdditions = ExtractJsonString(json, "data");
            SaveWallpaperPreviewFromPlatformAdditions();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// Reads a base64 "wallpaper_preview_jpeg" value from the platform additions and stores it
        /// once per compacted remote id. Bad base64 is logged as an error, and an empty payload or
        /// one over 512 KiB is ignored.
        /// </summary>
        private void SaveWallpaperPreviewFromPlatformAdditions() {
            if (string.IsNullOrWhiteSpace(_platformAdditions) ||
                string.IsNullOrWhiteSpace(_viewModel.RemoteId)) {
                return;
            }

            string encoded = ExtractJsonString(_platformAdditions, "wallpaper_preview_jpeg");
            if (string.IsNullOrWhiteSpace(encoded)) {
                return;
            }

            byte[] bytes;
            try {
                bytes = Convert.FromBase64String(encoded);
            } catch (FormatException exception) {
                WpfClientLog.Error("Failed to decode WPF peer wallpaper preview.", exception);
                return;
            }
            if (bytes.Length == 0 || bytes.Length > 512 * 1024) {
                WpfClientLog.Info("WPF peer wallpaper preview ignored because the payload size is invalid.");
                return;
            }
            string remoteId = PeerSessionModel.CompactPeerId(_viewModel.RemoteId);
            string targetPath = PeerSessionModel.GetPreviewImagePath(remoteId);
            // The dispatcher, the id and the target path are all taken on the calling thread
            // before Task.Run, so the background work reads no window state.
            Dispatcher dispatcher = Application.Current == null ? null : Application.Current.Dispatcher;
            Task.Run(() => {
                try {
                    string directory = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(directory)) {
                        Directory.CreateDirectory(directory);
                    }
                    // An existing preview is never overwritten. The bytes go to a uniquely named
                    // temp file opened with CreateNew and are then moved into place, so readers
                    // never see a half-written file. If another writer creates the target first,
                    // File.Move throws and the outer catch logs a skip.
                    if (File.Exists(targetPath)) return;
                    string tempPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        File.Move(tempPath, targetPath);
                        if (dispatcher != null) {
                            dispatcher.BeginInvoke(new Action(() => PeerSessionModel.NotifyPreviewSaved(remoteId)));
                        }
                    } finally {
                        // Runs whether or not the move succeeded, and deletes the temp file only
                        // when it is still there, which happens only after a failure.
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                } catch (Exception exception) {
                    WpfClientLog.Info("WPF peer wallpaper preview save skipped: " + exception.Message);
                }
            });
        }

        /// <summary>
        /// Prefers the file's ProductVersion and falls back to the assembly version. Any exception
        /// gives "unknown", which TryParseVersion rejects, so no older-peer warning can follow from
        /// it.
        /// </summary>
        private static string GetLocalPackageVersion() {
            try {
                FileVersionInfo file = FileVersionInfo.GetVersionInfo(typeof(RemoteSessionWindow).Assembly.Location);
                return string.IsNullOrWhiteSpace(file.ProductVersion)
                    ? typeof(RemoteSessionWindow).Assembly.GetName().Version.ToString()
                    : file.ProductVersion;
            } catch {
                return "unknown";
            }
        }

        private static bool IsVersionOlder(string candidate, string reference) {
            Version candidateVersion;
            Version referenceVersion;
            return TryParseVersion(candidate, out candidateVersion)
                && TryParseVersion(reference, out referenceVersion)
                && candidateVersion.CompareTo(referenceVersion) < 0;
        }

        /// <summary>
        /// Keeps only the leading run of digits and dots, stops at the first other character, and
        /// trims dots from both ends. "1.4.2-beta+abc" becomes "1.4.2", while "v1.2" yields an
        /// empty core and fails. Version.TryParse also rejects a single component such as "7".
        /// </summary>
        private static bool TryParseVersion(string value, out Version version) {
            version = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            StringBuilder core = new StringBuilder();
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++) {
                char c = trimmed[i];
                if (!char.IsDigit(c) && c != '.') break;
                core.Append(c);
            }
            string normalized = core.ToString().Trim('.');
            if (normalized.Length == 0) return false;
            return Version.TryParse(normalized, out version);
        }

        private void UpdateWindowsSessions(string json) {
            _windowsSessionCount = ExtractJsonInt(json, "count", 0);
            UpdateSessionTooltips();
            UpdateMonitorButton();
        }

        /// <summary>
        /// A cached shape is applied right away. For an unknown or empty id the cursor image is
        /// hidden until matching cursor data arrives.
        /// </summary>
        private void UpdateRemoteCursorId(string json) {
            _remoteCursorId = ExtractJsonString(json, "id");
            RemoteCursorCacheEntry cachedCursor;
            if (!string.IsNullOrWhiteSpace(_remoteCursorId) && _remoteCursorCache.TryGetValue(_remoteCursorId, out cachedCursor)) {
                ApplyRemoteCursorCacheEntry(cachedCursor);
            } else {
                _remoteCursorImageReady = false;
                RemoteCursorImage.Source = null;
            }
            UpdateRemoteCursorOverlay();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// Accepts only sizes from 1 to 2048 with a buffer of exactly width*height*4 BGRA bytes, so
        /// 32x32 needs 4096 bytes. The 2048 cap keeps that product within int range. The stride is
        /// width*4.
        /// </summary>
        private void UpdateRemoteCursorData(string json, byte[] bgra) {
            int width = ExtractJsonInt(json, "width", 0);
            int height = ExtractJsonInt(json, "height", 0);
            if (bgra == null || width <= 0 || height <= 0 || width > 2048 || height > 2048 ||
                bgra.Length != width * height * 4) {
                return;
            }
            WriteableBitmap cursorBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            cursorBitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
            string cursorId = ExtractJsonString(json, "id");
            MemoryStream localCursorData;
            Cursor localCursor = TryCreateLocalCursor(bgra, width, height, ExtractJsonInt(json, "hotx", 0), ExtractJsonInt(json, "hoty", 0), out localCursorData);

            // The entry takes the bitmap, the local cursor and its backing stream. If the cache
            // swap throws, the entry is disposed here and the exception is rethrown, so it is not
            // left without an owner.
            RemoteCursorCacheEntry entry = new RemoteCursorCacheEntry(cursorBitmap, localCursor, localCursorData, ExtractJsonInt(json, "hotx", 0), ExtractJsonInt(json, "hoty", 0), width, height);
            RemoteImage.Cursor = Cursors.Arrow;
            RemoteCursorImage.Source = null;
            try {
                // A null id is stored under the empty key, and _remoteCursorId gets the same key
                // so later lookups match.
                _remoteCursorCache.Replace(cursorId ?? string.Empty, entry);
            } catch {
                entry.Dispose();
                throw;
            }
            _remoteCursorId = cursorId ?? string.Empty;
            ApplyRemoteCursorCacheEntry(entry);
            UpdateRemoteCursorOverlay();
            UpdateSessionTooltips();
        }

        /// <summary>
        /// A null entry hides the image and marks it not ready. Otherwise the image, hotspot and
        /// size are copied into the fields the overlay reads.
        /// </summary>
        private void ApplyRemoteCursorCacheEntry(RemoteCursorCacheEntry entry) {
            if (entry == null) {
                _remoteCursorImageReady = false;
                RemoteCursorImage.Source = null;
                return;
            }
            RemoteCursorImage.Source = entry.Image;
            _remoteCursorHotX = entry.HotX;
            _remoteCursorHotY = entry.HotY;
            _remoteCursorWidth = entry.Width;
            _remoteCursorHeight = entry.Height;
            _remoteCursorImageReady = true;
        }

        /// <summary>
        /// Returns the cursor to its initial state and empties the shape cache.
        /// </summary>
        private void ResetRemoteCursorResources() {
            RemoteImage.Cursor = Cursors.Arrow;
            RemoteCursorImage.Source = null;
            RemoteCursorImage.Visibility = Visibility.Collapsed;
            _remoteCursorImageReady = false;
            _remoteCursorId = string.Empty;
            _remoteCursorHotX = 0;
            _remoteCursorHotY = 0;
            _remoteCursorWidth = 0;
            _remoteCursorHeight = 0;
            _remoteCursorCache.Clear();
        }

        /// <summary>
        /// Missing coordinates keep the last position. The overlay moves on every message, but the
        /// tooltip, which shows the position, is rebuilt at most once every two seconds.
        /// </summary>
        private void UpdateRemoteCursorPosition(string json) {
            _remoteCursorX = ExtractJsonInt(json, "x", _remoteCursorX);
            _remoteCursorY = ExtractJsonInt(json, "y", _remoteCursorY);
            UpdateRemoteCursorOverlay();
            DateTime now = DateTime.UtcNow;
            if ((now - _lastRemoteCursorTooltipUtc).TotalSeconds >= 2) {
                _lastRemoteCursorTooltipUtc = now;
                UpdateSessionTooltips();
            }
        }

        /// <summary>
        /// Builds one line per known fact, skipping anything empty or zero, and shows the monitor
        /// number 1-based. It falls back to a fixed caption when nothing is known. Both buttons
        /// always get the same text.
        /// </summary>
        private void UpdateSessionTooltips() {
            StringBuilder text = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(_connectionSummary)) text.Append(_connectionSummary);
            if (_frameWidth > 0 && _frameHeight > 0) AppendTooltipLine(text, "Экран: " + _frameWidth + "x" + _frameHeight);
            AppendTooltipLine(text, "Монитор: " + (_viewModel.CurrentDisplayIndex + 1));
            if (!string.IsNullOrWhiteSpace(_peerFingerprint)) AppendTooltipLine(text, "Fingerprint: " + _peerFingerprint);
            if (_windowsSessionCount > 0) AppendTooltipLine(text, "Windows sessions: " + _windowsSessionCount);
            if (!string.IsNullOrWhiteSpace(_remoteCursorId)) AppendTooltipLine(text, "Cursor: " + _remoteCursorId + " " + _remoteCursorX + "x" + _remoteCursorY);
            if (!string.IsNullOrWhiteSpace(_platformAdditions)) AppendTooltipLine(text, "Platform additions: получено");
            string tooltip = text.Length == 0 ? "Параметры сессии" : text.ToString();
            SessionMenuButton.ToolTip = tooltip;
            DisplaySettingsButton.ToolTip = tooltip;
        }

        private static void AppendTooltipLine(StringBuilder builder, string text) {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (builder.Length > 0) builder.AppendLine();
            builder.Append(text);
        }

        /// <summary>
        /// There are two paths. A managed-desktop session is treated as ABI 1 and attaches the
        /// bridge directly. Any other session must report native video ABI 1, then registers the
        /// decoder and enables engine state, in that order. The frame and failure callbacks capture
        /// sessionGeneration so their handlers can tell frames from different starts apart.
        /// </summary>
        private void StartExternalVideoEngine(int sessionGeneration) {
            if (_session == null || !HasVideoSurface) return;
            bool csharpManagedVideo = DalraVioSessionBridge.IsManagedDesktop(_session.Id);
            uint externalVideoAbi = csharpManagedVideo ? 1u : _bridge.GetExternalVideoAbiVersion();
            if (externalVideoAbi != 1u) {
                SetVideoEngineMode("rust-fallback",
                    "версия Rust video ABI " + externalVideoAbi +
                    ", требуется 1");
                return;
            }
            DalraVioVideoBridge created;
            string reason;
            if (!DalraVioVideoBridge.TryCreate(
                    (display, codec, sequenceHint) => OnExternalFrameReady(
                        sessionGeneration, display, codec, sequenceHint),
                    failureReason => OnExternalVideoEngineUnhealthy(sessionGeneration, failureReason),
                    out created,
                    out reason)) {
                // For a managed session there is no fallback renderer, so the managed desktop is
                // stopped asynchronously, the session is disposed and cleared, and an error dialog
                // is shown. The native path only switches to fallback mode.
                SetVideoEngineMode(csharpManagedVideo ? "csharp-unavailable" : "rust-fallback", reason);
                if (csharpManagedVideo) {
                    _managedRetirement = _bridge.StopManagedDesktopAsync(_session.Id);
                    _session.Dispose();
                    _session = null;
                    ShowDialog("error", "Видеодвижок недоступен", reason, false);
                }
                return;
            }
            // The display is selected before the bridge is published, and frame tracking is reset.
            // The two pending flags are cleared with Interlocked, the same atomic access used
            // elsewhere for them.
            created.SelectDisplay(_viewModel.CurrentDisplayIndex);
            _videoBridge = created;
            _externalVideoSessionGeneration = sessionGeneration;
            _lastExternalFrameGeneration = 0;
            _lastExternalFrameSequence = 0;
            _lastExternalFrameDisplay = -1;
            Interlocked.Exchange(ref _externalFrameRenderPending, 0);
            Interlocked.Exchange(ref _externalVideoFailurePending, 0);
            _externalVideoEngineEnabled = true;
            if (csharpManagedVideo) {
                SetVideoEngineMode("csharp-ffmpeg", string.Empty);
                CreateRecordingController(created, _session.Id, sessionGeneration);
                // The managed transport is started at most once, guarded by
                // _managedTransportStarted, even if the engine is started again.
                if (!_managedTransportStarted) {
                    _bridge.StartManagedDesktopTransport(_session.Id);
                    _managedTransportStarted = true;
                }
                _bridge.AttachManagedDesktopVideo(_session.Id, created);
                return;
            }
            DalraVioSessionBridge.ExternalVideoDecoderApiV1 api = created.CreateRustApi();
            // A failed registration rolls back without unregistering. A failed activation rolls
            // back with unregistering, because registration had already succeeded.
            if (!_bridge.RegisterExternalVideoDecoder(_session.Id, ref api)) {
                RollbackExternalVideoEngineStart(created, false);
                SetVideoEngineMode("rust-fallback", "не удалось зарегистрировать Rust callback видеопакетов");
                return;
            }
            if (!_bridge.SetExternalVideoEngineState(_session.Id, true, true)) {
                RollbackExternalVideoEngineStart(created, true);
                SetVideoEngineMode("rust-fallback", "не удалось активировать Rust callback видеопакетов");
                return;
            }
            SetVideoEngineMode("csharp-ffmpeg", string.Empty);
            CreateRecordingController(created, _session.Id, sessionGeneration);
            // Asks the peer to resend video for the current display so the newly started decoder
            // gets a full picture.
            _bridge.RefreshVideo(_session.Id, _viewModel.CurrentDisplayIndex);
        }

        /// <summary>
        /// _videoBridge and the generation are cleared only when they still point at this instance,
        /// which is true for the native failure paths because the bridge was published before
        /// registration. The bridge itself is always disposed.
        /// </summary>
        private void RollbackExternalVideoEngineStart(DalraVioVideoBridge videoBridge, bool decoderRegistered) {
            _externalVideoEngineEnabled = false;
            if (ReferenceEquals(_videoBridge, videoBridge)) {
                _videoBridge = null;
                _externalVideoSessionGeneration = 0;
            }
            Interlocked.Exchange(ref _externalFrameRenderPending, 0);
            Interlocked.Exchange(ref _externalVideoFailurePending, 0);
            if (decoderRegistered && _session != null) _bridge.UnregisterExternalVideoDecoder(_session.Id);
            videoBridge.Dispose();
        }

        /// <summary>
        /// Frame tracking is reset even without a running bridge. Display -1 means no frame has
        /// been seen yet for the new selection.
        /// </summary>
        private void SelectExternalVideoDisplay(int display) {
            DalraVioVideoBridge videoBridge = _videoBridge;
            if (videoBridge != null) videoBridge.SelectDisplay(display);
            _lastExternalFrameGeneration = 0;
            _lastExternalFrameSequence = 0;
            _lastExternalFrameDisplay = -1;
        }
    }
}
