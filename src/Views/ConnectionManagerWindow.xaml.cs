/*
 * Tracks incoming remote connections reported by a native connection-manager bridge and lets the
 * local user accept, reject, elevate or answer voice calls for each one, while the window stays
 * transparent and hidden until something needs attention. Bridge callbacks are logged on the
 * calling thread and then queued to the dispatcher, where JSON payloads are merged into the bound
 * Connections list. Accepting a connection writes a DPAPI-protected reconnect grant file holding
 * the peer id, UTC ticks, an elevation flag and an optional codec. A reconnect from the same peer
 * within 300 seconds is then authorized without a prompt. File transfers from peers already
 * accepted for an interactive session are also authorized automatically, and a pending
 * TaskCompletionSource lets other code await the outcome of an automatic reconnect.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Views
{
    public partial class ConnectionManagerWindow : Window
    {
        /// <summary>
        /// Age limit for a stored reconnect grant. A grant saved at 10:00:00 UTC still authorizes a
        /// reconnect at 10:04:59 (299 s), but at 10:05:01 (301 s) it is deleted on load and the
        /// user must approve manually.
        /// </summary>
        private const double ReconnectAutoAcceptGraceSeconds = 300;

        private readonly IConnectionManagerBridge _bridge;
        /// <summary>
        /// Peers accepted for interactive sessions while this window exists, stored trimmed and
        /// compared case-insensitively. Entries are never removed; they let later file transfers
        /// from the same peer skip approval.
        /// </summary>
        private readonly HashSet<string> _acceptedInteractivePeers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Together with the next field, throttles show-elevation logging: a repeated value is
        /// logged at most once per 60 seconds.
        /// </summary>
        private bool? _lastLoggedElevationState;
        private DateTime _lastElevationLogUtc = DateTime.MinValue;
        /// <summary>
        /// Read once from the bridge in StartHidden and copied onto every connection row.
        /// </summary>
        private bool _canElevate;
        /// <summary>
        /// Last "show" value from a show-elevation event. It starts true so rows created before any
        /// such event still offer elevation.
        /// </summary>
        private bool _showElevation = true;
        /// <summary>
        /// Makes StartHidden idempotent, because both the Loaded handler and outside callers may
        /// invoke it.
        /// </summary>
        private bool _started;
        private Func<string, string, string> _operatorResolver;
        /// <summary>
        /// Set by BeginTakeHostReconnectWait and cleared by CompleteTakeHostReconnectWait, so at
        /// most one wait is tracked at a time.
        /// </summary>
        private TaskCompletionSource<bool> _takeHostReconnect;

        public ConnectionManagerWindow()
            : this(new UnavailableConnectionManagerBridge())
        {
        }

        internal ConnectionManagerWindow(IConnectionManagerBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            InitializeComponent();
            ClientThemeService.Attach(this);
            // Starts invisible and non-activating so the window can exist without being seen or
            // taking focus. ActivateVisibleWindow reverses both settings, and
            // HideWhenNoPendingConnections restores them.
            Opacity = 0;
            ShowActivated = false;
            DataContext = this;
            Loaded += ConnectionManagerWindow_Loaded;
            // Reapplies the rounded frame once the native handle exists and again after every
            // resize.
            SourceInitialized += (_, __) => ApplyWindowShape();
            SizeChanged += (_, __) => ApplyWindowShape();
            // Deferred through the dispatcher so the topmost reassertion runs after deactivation
            // finishes, keeping the window above others while an authorization is pending.
            Deactivated += (_, __) => Dispatcher.BeginInvoke(new Action(KeepAboveWhilePending));
        }

        /// <summary>
        /// Bound by the XAML through DataContext = this; it must only be changed on the UI thread.
        /// </summary>
        public ObservableCollection<IncomingConnectionModel> Connections { get; } = new ObservableCollection<IncomingConnectionModel>();

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void ApplyWindowShape()
        {
            ClientThemeService.ApplyRoundedFrame(this);
        }

        /// <summary>
        /// Continuations run asynchronously so that completing the task from inside a UI event
        /// handler does not run the awaiting code inline in the middle of that handler.
        /// </summary>
        internal Task<bool> BeginTakeHostReconnectWait()
        {
            _takeHostReconnect = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _takeHostReconnect.Task;
        }

        /// <summary>
        /// Completes any pending wait with false.
        /// </summary>
        internal void EndTakeHostReconnectWait()
        {
            CompleteTakeHostReconnectWait(false);
        }

        /// <summary>
        /// Clears the field before completing so a wait is resolved only once. Returns true only
        /// when a wait existed and this call set its result; the reconnect path uses a false return
        /// to decide whether to hide the main window instead.
        /// </summary>
        private bool CompleteTakeHostReconnectWait(bool authorized)
        {
            var pending = _takeHostReconnect;
            _takeHostReconnect = null;
            return pending != null && pending.TrySetResult(authorized);
        }

        /// <summary>
        /// Existing rows get the new resolver's names immediately; rows added later get them in
        /// UpsertConnection.
        /// </summary>
        internal void SetOperatorResolver(Func<string, string, string> resolver)
        {
            _operatorResolver = resolver;
            foreach (var connection in Connections)
                ApplyOperatorName(connection);
        }

        private void ConnectionManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartHidden();
        }

        /// <summary>
        /// Starting the bridge registers OnConnectionManagerEvent as the callback. If the start
        /// fails, the window is shown with the failure footer; otherwise it stays hidden until a
        /// connection needs authorization.
        /// </summary>
        public void StartHidden()
        {
            if (_started)
                return;
            _started = true;
            WpfClientLog.Info("Starting WPF connection-manager window.");

            if (!_bridge.Start(OnConnectionManagerEvent))
            {
                SetFooter("Не удалось запустить окно входящего подключения.");
                WpfClientLog.Info(FooterTextBlock.Text);
                ActivateVisibleWindow();
                return;
            }

            _canElevate = _bridge.CanElevate();
            HideWhenNoPendingConnections();
        }

        /// <summary>
        /// Logging happens on the bridge's calling thread, while all model changes are queued to
        /// the dispatcher because Connections is bound to the UI. Event names not handled below are
        /// logged and otherwise ignored.
        /// </summary>
        private void OnConnectionManagerEvent(string eventName, string payloadJson)
        {
            LogConnectionManagerEvent(eventName, payloadJson);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (eventName == "add-connection")
                {
                    // A null result means the id was invalid or a file transfer was
                    // auto-authorized. In both cases there is no row to show, so the code takes
                    // the hide path.
                    var connection = UpsertConnection(payloadJson);
                    if (connection?.CanAuthorize == true)
                        ActivateVisibleWindow();
                    else
                        HideWhenNoPendingConnections();
                    return;
                }

                if (eventName == "voice-call-state")
                {
                    // Voice-call state uses the same payload shape as add-connection and is merged
                    // into the same row by id.
                    var connection = UpsertConnection(payloadJson);
                    if (connection?.CanAuthorize == true)
                        ActivateVisibleWindow();
                    else
                        HideWhenNoPendingConnections();
                    return;
                }

                if (eventName == "remove-connection")
                {
                    RemoveConnection(payloadJson);
                    return;
                }

                if (eventName == "new-message")
                {
                    SetConnectionMessage(payloadJson);
                    return;
                }

                if (eventName == "show-elevation")
                {
                    UpdateElevationState(payloadJson);
                    return;
                }
            }));
        }

        /// <summary>
        /// Show-elevation events are logged only when the value changes or 60 s have passed since
        /// the last log. For example, show=false logged at 0 s, skipped at 30 s, logged again at 61
        /// s, and show=true at 62 s is logged as a change. Other events are logged with their full
        /// payload.
        /// </summary>
        private void LogConnectionManagerEvent(string eventName, string payloadJson)
        {
            if (eventName == "show-elevation")
            {
                var show = JsonValueReader.GetBool(payloadJson ?? string.Empty, "show");
                var now = DateTime.UtcNow;
                if (_lastLoggedElevationState.HasValue &&
                    _lastLoggedElevationState.Value == show &&
                    (now - _lastElevationLogUtc).TotalSeconds < 60)
                {
                    return;
                }

                _lastLoggedElevationState = show;
                _lastElevationLogUtc = now;
                WpfClientLog.Info("WPF connection-manager event: show-elevation show=" + show);
                return;
            }

            WpfClientLog.Info("WPF connection-manager event: " + eventName + " " + payloadJson);
        }

        /// <summary>
        /// Merges one payload into the row with the same id, creating the row if needed. The order
        /// matters: the file-transfer shortcut runs before any row is added, every field is
        /// overwritten from the payload, notifications fire, and then automatic reconnect
        /// authorization and password elevation are tried before the footer is set.
        /// </summary>
        private IncomingConnectionModel UpsertConnection(string json)
        {
            var id = JsonValueReader.GetInt(json, "id");
            // Payloads with an id of zero or less are dropped and null is returned.
            if (id <= 0)
                return null;
            var peerId = JsonValueReader.GetString(json, "peer_id");
            var isFileTransfer = JsonValueReader.GetBool(json, "is_file_transfer");
            if (isFileTransfer && TryAuthorizeFileTransferFromAcceptedPeer(id, peerId))
                return null;

            var connection = Connections.FirstOrDefault(x => x.Id == id);
            if (connection == null)
            {
                connection = new IncomingConnectionModel { Id = id };
                // Purging rows already marked Disconnected only when a new row is added keeps the
                // list from growing across repeated reconnects.
                RemoveFinishedConnections();
                Connections.Add(connection);
            }

            connection.PeerId = peerId;
            connection.Name = JsonValueReader.GetString(json, "name");
            connection.Avatar = JsonValueReader.GetString(json, "avatar");
            connection.IsFileTransfer = isFileTransfer;
            connection.IsViewCamera = JsonValueReader.GetBool(json, "is_view_camera");
            connection.IsTerminal = JsonValueReader.GetBool(json, "is_terminal");
            connection.PortForward = JsonValueReader.GetString(json, "port_forward");
            // Elevation capability and visibility come from window-wide state, not from the
            // payload.
            connection.CanElevate = _canElevate;
            connection.ShowElevation = _showElevation;
            connection.FromSwitch = JsonValueReader.GetBool(json, "from_switch");
            connection.InVoiceCall = JsonValueReader.GetBool(json, "in_voice_call");
            connection.IncomingVoiceCall = JsonValueReader.GetBool(json, "incoming_voice_call");
            connection.Keyboard = JsonValueReader.GetBool(json, "keyboard");
            connection.Clipboard = JsonValueReader.GetBool(json, "clipboard");
            connection.Audio = JsonValueReader.GetBool(json, "audio");
            connection.File = JsonValueReader.GetBool(json, "file");
            connection.Restart = JsonValueReader.GetBool(json, "restart");
            connection.Recording = JsonValueReader.GetBool(json, "recording");
            connection.BlockInput = JsonValueReader.GetBool(json, "block_input");
            connection.Authorized = JsonValueReader.GetBool(json, "authorized");
            connection.AuthorizedByPassword = JsonValueReader.GetBool(json, "authorized_by_password");
            // Only interactive authorizations are remembered, so an authorized file transfer does
            // not by itself qualify later transfers.
            if (connection.Authorized && !connection.IsFileTransfer)
                RememberAcceptedPeer(connection.PeerId);
            // Any update for this id means the connection is live again, even if it was marked
            // disconnected earlier.
            connection.Disconnected = false;
            var routeName = JsonValueReader.GetString(json, "route");
            // The route is applied only when the payload names one, so an update without a route
            // keeps the previously applied route.
            if (!string.IsNullOrWhiteSpace(routeName))
                connection.ApplyRoute(routeName, JsonValueReader.GetString(json, "relay_server"));
            ApplyOperatorName(connection);
            // Notifications are raised after all fields are set so bindings refresh with a
            // consistent state.
            connection.NotifyDisplayFields();
            connection.NotifyActionFields();
            // A true result means the reconnect was fully handled, either authorized or dropped.
            // The row may already be gone from Connections, so the footer and elevation steps are
            // skipped.
            if (TryAuthorizeReconnectFromRecentAcceptedPeer(connection))
                return connection;
            TryElevatePasswordAuthorizedConnection(connection);
            // The footer text is chosen by priority: already authorized, then incoming voice call,
            // then file transfer, then remote control.
            SetFooter(connection.Authorized
                ? "Подключение подтверждено."
                : connection.IncomingVoiceCall
                    ? "Нажмите \"Принять вызов\", чтобы разрешить голосовой вызов."
                    : connection.IsFileTransfer
                        ? "Нажмите \"Принять\", чтобы разрешить передачу файлов."
                        : "Нажмите \"Принять\", чтобы разрешить управление этим компьютером.");
            return connection;
        }

        /// <summary>
        /// Requests elevation once for an authorized, password-accepted, plain interactive session
        /// while elevation is both possible and shown. File, camera, terminal, voice and
        /// port-forward sessions are excluded.
        /// </summary>
        private void TryElevatePasswordAuthorizedConnection(IncomingConnectionModel connection)
        {
            if (connection == null ||
                !connection.Authorized ||
                !connection.AuthorizedByPassword ||
                connection.PasswordElevationRequested ||
                !connection.CanElevate ||
                !connection.ShowElevation ||
                connection.IsFileTransfer ||
                connection.IsViewCamera ||
                connection.IsTerminal ||
                connection.IncomingVoiceCall ||
                connection.InVoiceCall ||
                !string.IsNullOrWhiteSpace(connection.PortForward))
            {
                return;
            }

            // The flag is set before calling the bridge because UpdateElevationState below loops
            // back into this method for every row; it is reset on failure so a later update can
            // retry.
            connection.PasswordElevationRequested = true;
            if (_bridge.ElevatePortable(connection.Id))
            {
                connection.AcceptedWithElevation = true;
                // A synthesized payload hides the elevation offer on all rows after a successful
                // request.
                UpdateElevationState("{\"show\":false}");
                WpfClientLog.Info("Password-authorized connection requested portable elevation: " + connection.Id);
                SetFooter("Пароль принят, запрошено повышение прав UAC.");
                return;
            }

            connection.PasswordElevationRequested = false;
            SetFooter("Пароль принят, но запросить повышение прав не удалось.");
        }

        /// <summary>
        /// Auto-accepts a pending plain interactive reconnect (not from a switch) when a fresh
        /// grant for the same peer exists. If the grant recorded elevation, authorize+elevate is
        /// tried first, with plain authorization as the fallback. Returns true whenever the
        /// connection was handled: accepted, or dropped when both attempts fail.
        /// </summary>
        private bool TryAuthorizeReconnectFromRecentAcceptedPeer(IncomingConnectionModel connection)
        {
            if (connection == null ||
                !connection.CanAuthorize ||
                string.IsNullOrWhiteSpace(connection.PeerId) ||
                connection.IsFileTransfer ||
                connection.IsViewCamera ||
                connection.IsTerminal ||
                connection.IncomingVoiceCall ||
                connection.InVoiceCall ||
                connection.FromSwitch ||
                !string.IsNullOrWhiteSpace(connection.PortForward))
            {
                return false;
            }

            bool acceptedWithElevation;
            if (!TryLoadRecentReconnectGrant(connection.PeerId, out acceptedWithElevation))
                return false;

            var authorized = false;
            if (acceptedWithElevation)
            {
                var elevationStopwatch = System.Diagnostics.Stopwatch.StartNew();
                authorized = _bridge.AuthorizeAndElevatePortable(connection.Id);
                elevationStopwatch.Stop();
                if (authorized)
                {
                    connection.AcceptedWithElevation = true;
                    UpdateElevationState("{\"show\":false}");
                    WpfClientLog.Info(
                        "WPF connection-manager auto-authorized reconnect " + connection.Id +
                        " with portable elevation for peer " + connection.PeerId +
                        ". authorize_ms=" + elevationStopwatch.ElapsedMilliseconds +
                        ", process_age_ms=" + WpfClientLog.ProcessAgeMilliseconds());
                }
            }

            // Also reached when elevation was granted earlier but the combined request failed, so
            // the session still gets in without elevation.
            if (!authorized)
            {
                authorized = _bridge.Authorize(connection.Id);
                connection.AcceptedWithElevation = false;
                if (authorized)
                {
                    WpfClientLog.Info(
                        "WPF connection-manager auto-authorized reconnect " + connection.Id +
                        " without elevation for peer " + connection.PeerId);
                }
            }

            if (!authorized)
            {
                WpfClientLog.Info(
                    "WPF connection-manager could not auto-authorize reconnect " + connection.Id +
                    " for peer " + connection.PeerId +
                    "; stale reconnect request will be ignored instead of reopening manual approval.");
                // A reconnect that cannot be authorized is removed instead of being shown for
                // manual approval, and any take-host waiter receives false.
                connection.Disconnected = true;
                Connections.Remove(connection);
                SetFooter("Повторное подключение уже завершилось или было заменено новой попыткой.");
                HideWhenNoPendingConnections();
                CompleteTakeHostReconnectWait(false);
                return true;
            }

            connection.Authorized = true;
            RememberAcceptedPeer(connection.PeerId);
            // Re-saving refreshes the timestamp, so each successful reconnect restarts the
            // 300-second window. No codec is passed, so a stored codec for the same peer is kept.
            SaveReconnectGrant(connection.PeerId, connection.AcceptedWithElevation);
            // A pending take-host wait receives true; when nobody is waiting, the main instance is
            // asked to hide its main window.
            if (!CompleteTakeHostReconnectWait(true))
                MainInstanceCommandService.RequestHideMainWindow();
            SetFooter(connection.AcceptedWithElevation
                ? "Повторное подключение подтверждено с повышенными правами."
                : "Повторное подключение подтверждено.");
            HideWhenNoPendingConnections();
            return true;
        }

        /// <summary>
        /// Blank or whitespace-only ids are ignored; all others are stored trimmed.
        /// </summary>
        private void RememberAcceptedPeer(string peerId)
        {
            var normalized = (peerId ?? string.Empty).Trim();
            if (normalized.Length == 0)
                return;
            _acceptedInteractivePeers.Add(normalized);
        }

        /// <summary>
        /// Authorizes a file transfer without a prompt when the peer was accepted earlier in this
        /// window's lifetime, or currently has an authorized, connected, non-file-transfer row
        /// (trimmed, case-insensitive match). Returns false to let UpsertConnection add a row for
        /// manual approval.
        /// </summary>
        private bool TryAuthorizeFileTransferFromAcceptedPeer(int id, string peerId)
        {
            if (string.IsNullOrWhiteSpace(peerId))
                return false;

            // The set uses OrdinalIgnoreCase, so Contains matches case-insensitively just as the
            // row comparison does.
            var acceptedPeer = _acceptedInteractivePeers.Contains(peerId.Trim()) ||
                Connections.Any(x => x.Authorized && !x.Disconnected && !x.IsFileTransfer && string.Equals((x.PeerId ?? string.Empty).Trim(), peerId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!acceptedPeer)
                return false;

            // Any existing row for this id is removed first; if authorization then fails,
            // UpsertConnection re-adds a fresh row.
            var existing = Connections.FirstOrDefault(x => x.Id == id);
            if (existing != null)
                Connections.Remove(existing);

            if (!_bridge.Authorize(id))
            {
                WpfClientLog.Info("WPF connection-manager could not auto-authorize file transfer " + id + "; falling back to manual approval.");
                return false;
            }

            WpfClientLog.Info("WPF connection-manager auto-authorized file transfer " + id + " for accepted peer " + peerId);
            SetFooter("Передача файлов подтверждена для уже принятого подключения.");
            return true;
        }

        /// <summary>
        /// Unknown ids are ignored. Disconnected is set before removal so any code still holding
        /// the model sees the final state.
        /// </summary>
        private void RemoveConnection(string json)
        {
            var id = JsonValueReader.GetInt(json, "id");
            var connection = Connections.FirstOrDefault(x => x.Id == id);
            if (connection == null)
                return;
            connection.Disconnected = true;
            Connections.Remove(connection);
            HideWhenNoPendingConnections();
        }

        /// <summary>
        /// Iterating backwards keeps RemoveAt from shifting indices that have not been visited yet.
        /// </summary>
        private void RemoveFinishedConnections()
        {
            for (int index = Connections.Count - 1; index >= 0; index--)
            {
                if (Connections[index].Disconnected)
                    Connections.RemoveAt(index);
            }
        }

        /// <summary>
        /// The message body is not displayed; a footer notice is set only when the id belongs to a
        /// known row.
        /// </summary>
        private void SetConnectionMessage(string json)
        {
            var id = JsonValueReader.GetInt(json, "id");
            var connection = Connections.FirstOrDefault(x => x.Id == id);
            if (connection == null)
                return;
            SetFooter("Получено сообщение.");
        }

        /// <summary>
        /// Stores the new flag, pushes it to every row and retries password elevation for each. The
        /// code also calls this with a synthesized show=false payload after a successful elevation.
        /// </summary>
        private void UpdateElevationState(string json)
        {
            _showElevation = JsonValueReader.GetBool(json, "show");
            foreach (var connection in Connections)
            {
                connection.CanElevate = _canElevate;
                connection.ShowElevation = _showElevation;
                connection.NotifyActionFields();
                TryElevatePasswordAuthorizedConnection(connection);
            }
        }

        /// <summary>
        /// The clicked element's Tag carries its row. Sessions that must not be elevated are
        /// accepted plainly instead. On failure only the footer changes and the row stays pending.
        /// </summary>
        private void AcceptElevateButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;

            if (!ShouldElevateOnAccept(connection))
            {
                AcceptWithoutElevation(connection);
                return;
            }

            // One native request both authorizes and elevates; on success the grant is saved with
            // the elevation flag so a reconnect within the grace period repeats it.
            if (_bridge.AuthorizeAndElevatePortable(connection.Id))
            {
                connection.Authorized = true;
                connection.AcceptedWithElevation = true;
                RememberAcceptedPeer(connection.PeerId);
                SaveReconnectGrant(connection.PeerId, true);
                UpdateElevationState("{\"show\":false}");
                MainInstanceCommandService.RequestHideMainWindow();
                WpfClientLog.Info("WPF connection-manager authorized connection " + connection.Id + " and requested elevation in one native request.");
                SetFooter("Подключение подтверждено, запрошено повышение прав UAC.");
                HideWhenNoPendingConnections();
                return;
            }

            WpfClientLog.Info("WPF connection-manager failed to authorize+elevate connection " + connection.Id + ". Elevation exception is in the preceding connection-manager action log.");
            SetFooter("Не удалось запросить повышение прав. Попробуйте принять без повышения или повторить подключение.");
        }

        /// <summary>
        /// Requests elevation for an existing session without changing its authorization state.
        /// </summary>
        private void ElevateButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            if (_bridge.ElevatePortable(connection.Id))
            {
                UpdateElevationState("{\"show\":false}");
                WpfClientLog.Info("WPF connection-manager requested elevation for connection " + connection.Id);
                SetFooter("Запрошено повышение прав UAC.");
                HideWhenNoPendingConnections();
                return;
            }

            WpfClientLog.Info("WPF connection-manager failed to request elevation for connection " + connection.Id);
            SetFooter("Не удалось запросить повышение прав. Подключение оставлено без изменения.");
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            AcceptWithoutElevation(connection);
        }

        /// <summary>
        /// On success the grant is saved without elevation. If the bridge refuses, the row stays
        /// unchanged and no footer is set.
        /// </summary>
        private void AcceptWithoutElevation(IncomingConnectionModel connection)
        {
            if (connection == null)
                return;

            if (_bridge.Authorize(connection.Id))
            {
                connection.Authorized = true;
                connection.AcceptedWithElevation = false;
                RememberAcceptedPeer(connection.PeerId);
                SaveReconnectGrant(connection.PeerId, false);
                MainInstanceCommandService.RequestHideMainWindow();
                WpfClientLog.Info("WPF connection-manager authorized connection " + connection.Id);
                SetFooter("Подключение подтверждено.");
                HideWhenNoPendingConnections();
            }
        }

        /// <summary>
        /// Applies the same session-kind exclusions as the password-elevation and reconnect checks.
        /// </summary>
        private static bool ShouldElevateOnAccept(IncomingConnectionModel connection)
        {
            return connection != null &&
                   !connection.IsFileTransfer &&
                   !connection.IsViewCamera &&
                   !connection.IsTerminal &&
                   !connection.IncomingVoiceCall &&
                   !connection.InVoiceCall &&
                   string.IsNullOrWhiteSpace(connection.PortForward);
        }

        /// <summary>
        /// The row is removed only when the bridge confirms the close; the hide check runs either
        /// way.
        /// </summary>
        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            if (_bridge.Close(connection.Id))
            {
                connection.Disconnected = true;
                Connections.Remove(connection);
                WpfClientLog.Info("WPF connection-manager rejected connection " + connection.Id);
            }
            else
            {
                WpfClientLog.Info("WPF connection-manager could not reject connection " + connection.Id);
                SetFooter("Не удалось отклонить подключение.");
            }
            HideWhenNoPendingConnections();
        }

        private void AcceptVoiceCallButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            // Local flags are updated after the bridge accepts; later voice-call-state events
            // overwrite them from the payload.
            if (_bridge.HandleIncomingVoiceCall(connection.Id, true))
            {
                connection.IncomingVoiceCall = false;
                connection.InVoiceCall = true;
                WpfClientLog.Info("WPF connection-manager accepted voice call " + connection.Id);
                SetFooter("Голосовой вызов принят.");
            }
        }

        private void CloseVoiceCallButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            // A still-ringing call is declined through HandleIncomingVoiceCall(false), while an
            // active call is ended through CloseVoiceCall.
            if (connection.IncomingVoiceCall ? _bridge.HandleIncomingVoiceCall(connection.Id, false) : _bridge.CloseVoiceCall(connection.Id))
            {
                connection.IncomingVoiceCall = false;
                connection.InVoiceCall = false;
                WpfClientLog.Info("WPF connection-manager closed voice call " + connection.Id);
                SetFooter("Голосовой вызов завершён.");
            }
        }

        private void SwitchBackButton_Click(object sender, RoutedEventArgs e)
        {
            var connection = (sender as FrameworkElement)?.Tag as IncomingConnectionModel;
            if (connection == null)
                return;
            if (_bridge.SwitchBack(connection.Id))
            {
                WpfClientLog.Info("WPF connection-manager requested switch back for connection " + connection.Id);
                SetFooter("Запрос смены сторон отправлен.");
            }
        }

        /// <summary>
        /// The checkbox Tag names the permission and its DataContext is the row. The new checked
        /// state goes to the bridge; the model itself is not updated here.
        /// </summary>
        private void PermissionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var connection = checkBox?.DataContext as IncomingConnectionModel;
            var option = checkBox?.Tag as string;
            if (connection == null || string.IsNullOrWhiteSpace(option))
                return;
            _bridge.SwitchPermission(connection.Id, option, checkBox.IsChecked == true);
        }

        /// <summary>
        /// Resolver exceptions are logged and treated as no result. A blank result falls back to
        /// OperatorIdentity.Fallback built from the name and peer id.
        /// </summary>
        private void ApplyOperatorName(IncomingConnectionModel connection)
        {
            if (connection == null)
                return;

            string resolved = null;
            var resolver = _operatorResolver;
            if (resolver != null)
            {
                try
                {
                    resolved = resolver(connection.PeerId, connection.Name);
                }
                catch (Exception ex)
                {
                    WpfClientLog.Error("Incoming operator name lookup failed.", ex);
                }
            }
            connection.OperatorName = string.IsNullOrWhiteSpace(resolved)
                ? OperatorIdentity.Fallback(connection.Name, connection.PeerId)
                : resolved.Trim();
        }

        /// <summary>
        /// Null or whitespace becomes empty. The footer is made visible only when the text starts
        /// with the prefix shared by the failure messages; all other texts are stored but stay
        /// collapsed.
        /// </summary>
        private void SetFooter(string text)
        {
            var safeText = string.IsNullOrWhiteSpace(text) ? string.Empty : text;
            FooterTextBlock.Text = safeText;
            FooterTextBlock.Visibility = safeText.StartsWith("Не удалось", StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Setting Topmost to false and then true brings the window to the front even if it was
        /// already topmost. It stays topmost only while some row awaits authorization.
        /// </summary>
        private void ActivateVisibleWindow()
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Opacity = 1.0;
            ShowActivated = true;
            Show();
            ApplyWindowShape();
            Topmost = false;
            Topmost = true;
            Activate();
            if (!HasPendingAuthorization())
                Topmost = false;
            Focus();
        }

        private bool HasPendingAuthorization()
        {
            return Connections.Any(x => x.CanAuthorize);
        }

        /// <summary>
        /// Does nothing while the window is hidden or fully transparent, so a hidden window never
        /// forces itself above others.
        /// </summary>
        private void KeepAboveWhilePending()
        {
            if (!IsVisible || Opacity <= 0)
                return;
            if (!HasPendingAuthorization())
            {
                Topmost = false;
                return;
            }
            Topmost = false;
            Topmost = true;
        }

        /// <summary>
        /// The window hides only when no row needs authorization and none has an incoming or active
        /// voice call. If voice-call rows remain but nothing needs authorization, it stays visible
        /// but not topmost.
        /// </summary>
        private void HideWhenNoPendingConnections()
        {
            if (!Connections.Any(x => x.CanAuthorize || x.InVoiceCall || x.IncomingVoiceCall))
            {
                Opacity = 0;
                ShowActivated = false;
                Hide();
            }
            else if (!HasPendingAuthorization())
            {
                Topmost = false;
            }
        }

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Files written with different bytes
        /// fail to decrypt and are deleted on load.
        /// </summary>
        private static readonly byte[] ReconnectGrantEntropy = Encoding.UTF8.GetBytes("DalraVio WPF reconnect grant v1");

        /// <summary>
        /// The grant is newline-separated text: peer id, UTC ticks, elevation flag ("1" means
        /// elevated) and an optional codec. Undecryptable, malformed or expired grants are deleted.
        /// I/O and access errors leave the file in place, and a grant for a different peer is kept
        /// until it expires or is overwritten.
        /// </summary>
        private static bool TryLoadRecentReconnectGrant(string peerId, out bool acceptedWithElevation)
        {
            acceptedWithElevation = false;
            if (string.IsNullOrWhiteSpace(peerId))
                return false;

            var grantPath = GetReconnectGrantPath();
            if (!System.IO.File.Exists(grantPath))
                return false;

            try
            {
                var encrypted = System.IO.File.ReadAllBytes(grantPath);
                var raw = ProtectedData.Unprotect(encrypted, ReconnectGrantEntropy, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(raw).Split('\n');
                if (parts.Length < 3)
                {
                    DeleteReconnectGrant(grantPath);
                    return false;
                }

                var grantedPeerId = parts[0].Trim();
                long ticks;
                if (!long.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ticks))
                {
                    DeleteReconnectGrant(grantPath);
                    return false;
                }

                var grantedAt = new DateTime(ticks, DateTimeKind.Utc);
                // Ticks are read as UTC, so the age is measured against UtcNow regardless of the
                // local time zone.
                if ((DateTime.UtcNow - grantedAt).TotalSeconds > ReconnectAutoAcceptGraceSeconds)
                {
                    DeleteReconnectGrant(grantPath);
                    return false;
                }
                if (!string.Equals(grantedPeerId, peerId.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;

                acceptedWithElevation = parts[2].Trim() == "1";
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                DeleteReconnectGrant(grantPath);
                return false;
            }
            catch (FormatException)
            {
                DeleteReconnectGrant(grantPath);
                return false;
            }
        }

        /// <summary>
        /// Removes the grant so no reconnect is auto-accepted until the next accept writes a new
        /// one.
        /// </summary>
        internal static void ClearReconnectGrant()
        {
            DeleteReconnectGrant(GetReconnectGrantPath());
        }

        /// <summary>
        /// Overload for callers that only need the codec, not the stored peer id.
        /// </summary>
        internal static bool TryLoadReconnectGrantCodec(out SessionVideoCodec codec)
        {
            string peerId;
            return TryLoadReconnectGrantCodec(out codec, out peerId);
        }

        /// <summary>
        /// Reads the optional fourth line without checking the peer and never deletes the file. On
        /// any failure, including an expired grant or an undefined codec value, it returns false
        /// with codec left at Vp9 and an empty peer id.
        /// </summary>
        private static bool TryLoadReconnectGrantCodec(out SessionVideoCodec codec, out string peerId)
        {
            codec = SessionVideoCodec.Vp9;
            peerId = string.Empty;
            try
            {
                var grantPath = GetReconnectGrantPath();
                if (!System.IO.File.Exists(grantPath))
                    return false;

                var encrypted = System.IO.File.ReadAllBytes(grantPath);
                var raw = ProtectedData.Unprotect(encrypted, ReconnectGrantEntropy, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(raw).Split('\n');
                if (parts.Length < 4 ||
                    !long.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ticks))
                {
                    return false;
                }
                var grantedAt = new DateTime(ticks, DateTimeKind.Utc);
                if ((DateTime.UtcNow - grantedAt).TotalSeconds > ReconnectAutoAcceptGraceSeconds ||
                    !uint.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedCodec) ||
                    !Enum.IsDefined(typeof(SessionVideoCodec), parsedCodec))
                {
                    return false;
                }
                codec = (SessionVideoCodec)parsedCodec;
                peerId = parts[0].Trim();
                return true;
            }
            catch (Exception ex) when (
                ex is System.IO.IOException ||
                ex is UnauthorizedAccessException ||
                ex is CryptographicException ||
                ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the single grant file, so only the most recently accepted peer can be
        /// auto-accepted. When no codec is passed, a codec already stored for the same peer is
        /// carried over; a grant for a different peer loses its codec.
        /// </summary>
        internal static void SaveReconnectGrant(
            string peerId,
            bool acceptedWithElevation,
            SessionVideoCodec? codec = null)
        {
            if (string.IsNullOrWhiteSpace(peerId))
                return;
            // The stage journal records the save; it completes on success and fails on each caught
            // error, which is also logged.
            var trace = ConnectionStageJournal.Create("host-reconnect-grant");
            trace.Begin("grant-save");

            SessionVideoCodec existingCodec;
            string existingPeerId;
            if (!codec.HasValue &&
                TryLoadReconnectGrantCodec(out existingCodec, out existingPeerId) &&
                string.Equals(existingPeerId, peerId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                codec = existingCodec;
            }

            try
            {
                var grantPath = GetReconnectGrantPath();
                var directory = System.IO.Path.GetDirectoryName(grantPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    System.IO.Directory.CreateDirectory(directory);

                // For peer " abc " accepted without elevation and no codec, the content is three
                // lines: "abc", the current UTC ticks, and "0".
                var raw = Encoding.UTF8.GetBytes(peerId.Trim() + "\n" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + (acceptedWithElevation ? "1" : "0") + (codec.HasValue ? "\n" + ((uint)codec.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty));
                var encrypted = ProtectedData.Protect(raw, ReconnectGrantEntropy, DataProtectionScope.CurrentUser);
                System.IO.File.WriteAllBytes(grantPath, encrypted);
                trace.Complete();
            }
            catch (System.IO.IOException ex)
            {
                trace.Fail(ex);
                WpfClientLog.Info("WPF connection-manager could not save reconnect grant: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                trace.Fail(ex);
                WpfClientLog.Info("WPF connection-manager could not save reconnect grant: " + ex.Message);
            }
            catch (CryptographicException ex)
            {
                trace.Fail(ex);
                WpfClientLog.Info("WPF connection-manager could not protect reconnect grant: " + ex.Message);
            }
        }

        /// <summary>
        /// Lives under the current user's local application data, matching the CurrentUser
        /// protection scope.
        /// </summary>
        private static string GetReconnectGrantPath()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraVio",
                "reconnect-grant.bin");
        }

        /// <summary>
        /// Best-effort delete: I/O and access errors are swallowed so cleanup never breaks the
        /// calling path.
        /// </summary>
        private static void DeleteReconnectGrant(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
