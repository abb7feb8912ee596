/*
 * Shows and edits client options in a sectioned settings panel, moving each value between the
 * controls and an IClientSettingsFacade held in _bridge. On Loaded the panel picks the facade,
 * calls Initialize and then LoadSettings. LoadSettings clears _settingsReady while it fills the
 * controls, so the save-on-click handlers ignore those programmatic changes. Switches, codec chips
 * and the permanent-password toggle save every option at once through PersistSettings and raise
 * SettingsPersisted. The OK button validates the text fields, saves and raises SettingsSaved,
 * while Cancel reloads from the facade. Stored options are "Y"/"N" strings that OptionToBool turns
 * into checkbox states, with a per-key default when a value is missing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using DalraVio.Authentication;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class ClientSettingsPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Option keys used in more than one place; the rest of the keys appear inline where they
        /// are read or written.
        /// </summary>
        private const string AutoBlockInputIdleOptionKey = "wpf-auto-block-input-idle-seconds";
        private const string AutostartOptionKey = "wpf-auto-start-on-login";
        private const string CloseToTrayOptionKey = "wpf-close-to-tray";
        private const string RemoveRemoteWallpaperOptionKey = "wpf-remove-remote-wallpaper";
        private const string RemoveRemoteWallpaperConfirmedOptionKey = "wpf-remove-remote-wallpaper-confirmed";
        private const string VideoSaveDirectoryOptionKey = "video-save-directory";
        /// <summary>
        /// Kept as a string because SaveSettings writes it straight into the option store and
        /// NormalizeAutoBlockInputIdleSeconds returns it as its fallback.
        /// </summary>
        private const string DefaultAutoBlockInputIdleSeconds = "5";

        /// <summary>
        /// Every option read and write goes through this facade. It starts as an
        /// UnavailableMainWindowBridge and is replaced on Loaded when the running App reports
        /// UsesManagedHost.
        /// </summary>
        private IClientSettingsFacade _bridge;
        /// <summary>
        /// Gate for AppearanceRadio_Checked, so that setting the radios from code does not call
        /// ClientThemeService.SetPreference again.
        /// </summary>
        private bool _appearanceReady;
        /// <summary>
        /// False while LoadSettings fills the controls. PersistSettings and
        /// PermanentPasswordEnabledCheckBox_Click return early while it is false, so Click events
        /// raised during loading write nothing.
        /// </summary>
        private bool _settingsReady;
        /// <summary>
        /// Remembered so that LoadSettings, which also runs on Cancel, reopens the section the user
        /// was viewing instead of jumping back to general.
        /// </summary>
        private string _currentSectionId = "general";
        /// <summary>
        /// The codec choice lives in this field because the codec chips are plain buttons with no
        /// selection state. It is normalized on load and on click, and h265 matches the
        /// NormalizeCodecPreference fallback.
        /// </summary>
        private string _codecPreference = "h265";

        /// <summary>
        /// Raised only by OkButton_Click, after SaveSettings succeeds.
        /// </summary>
        public event EventHandler SettingsSaved;
        /// <summary>
        /// Raised after each successful PersistSettings, that is, after every immediate save
        /// triggered by a switch, a codec chip or the permanent-password toggle.
        /// </summary>
        public event EventHandler SettingsPersisted;
        /// <summary>
        /// The panel opens no editor itself. These two events ask whoever subscribes to show the
        /// whitelist or permanent-password editor.
        /// </summary>
        public event EventHandler OpenWhitelistEditor;
        public event EventHandler OpenPermanentPasswordEditor;

        public ClientSettingsPanel()
        {
            InitializeComponent();
            // Gives _bridge a non-null value from construction onward, so a panel that is never
            // hosted by a managed App still has a facade when Loaded runs.
            _bridge = new UnavailableMainWindowBridge();
            Loaded += ClientSettingsPanel_Loaded;
            Unloaded += ClientSettingsPanel_Unloaded;
        }

        /// <summary>
        /// ClientThemeService.Changed is used through the type name, so the panel unsubscribes here
        /// and the theme service does not keep calling into a panel that has left the tree.
        /// </summary>
        private void ClientSettingsPanel_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ClientThemeService.Changed -= ClientThemeService_Changed;
        }

        private void ClientThemeService_Changed(object sender, System.EventArgs e)
        {
            // Queues the reload on the panel's dispatcher, so the radios are always updated on the
            // UI thread whichever thread raises Changed.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                LoadAppearanceRadios();
            }));
        }

        private void ClientSettingsPanel_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once, for example when the panel is removed and re-added.
            ClientThemeService.Changed -= ClientThemeService_Changed;
            ClientThemeService.Changed += ClientThemeService_Changed;
            if ((System.Windows.Application.Current as App) != null && ((App)System.Windows.Application.Current).UsesManagedHost)
            {
                _bridge = ((App)System.Windows.Application.Current).ClientSettings;
            }
            // Initialize runs on every Loaded, before LoadSettings makes its first read through
            // the facade.
            _bridge.Initialize();
            LoadSettings();
        }

        internal void LoadSettings()
        {
            // Stays false until the end of this method. It is not restored if any load step
            // throws, so immediate saves stay disabled until a later LoadSettings completes.
            _settingsReady = false;
            SetCheckBox(KeyboardCheckBox, "enable-keyboard");
            SetCheckBox(ClipboardCheckBox, "enable-clipboard");
            SetCheckBox(FileTransferCheckBox, "enable-file-transfer");
            SetCheckBox(AudioCheckBox, "enable-audio");
            SetCheckBox(RecordSessionCheckBox, "enable-record-session");
            SetCheckBox(NumericPasswordCheckBox, "allow-numeric-one-time-password");
            SetCheckBox(LanDiscoveryCheckBox, "enable-lan-discovery");
            SetCheckBox(AutoDisconnectCheckBox, "allow-auto-disconnect");
            SetCheckBox(CheckUpdateCheckBox, "enable-check-update");
            SetCheckBox(AllowBetaUpdateCheckBox, "allow-beta-update");
            SetCheckBox(WriteLogsCheckBox, "wpf-write-logs");
            SetCheckBox(KeepAwakeOutgoingCheckBox, "keep-awake-during-outgoing-sessions");
            SetCheckBox(KeepAwakeIncomingCheckBox, "keep-awake-during-incoming-sessions");
            // KeepAwakeIncomingCheckBox and KeepAwakeIncomingDisplayCheckBox both show the same
            // key. SaveSettings takes the value from the display box and copies it into the other
            // box.
            SetCheckBox(KeepAwakeIncomingDisplayCheckBox, "keep-awake-during-incoming-sessions");
            SetCheckBox(KeepAwakeWhileRunningCheckBox, "keep-awake-while-running");
            // The wallpaper box needs two stored flags, so it cannot use SetCheckBox.
            SetRemoveRemoteWallpaperCheckBox();
            SetCheckBox(AutostartCheckBox, AutostartOptionKey);
            SetCheckBox(CloseToTrayCheckBox, CloseToTrayOptionKey);
            SetCheckBox(PunchHoleCheckBox, "enable-udp-punch");
            SetCheckBox(DirectxCaptureCheckBox, "enable-directx-capture");
            LoadExplicitApproval();
            LoadPermanentPasswordMask();
            // Runs after the enable-file-transfer load above and overrides it: the box always ends
            // up checked and disabled, whatever was stored.
            LockFileTransferOn();
            // Must follow the allow-beta-update load, because both this call and
            // RefreshJournalCard read AllowBetaUpdateCheckBox to decide whether beta is on.
            RefreshAboutVersion();
            RefreshJournalCard();
            ClearBetaUpdateNotice();
            ProxyUrlTextBox.Text = _bridge.GetOption("proxy-url");
            ProxyUsernameTextBox.Text = _bridge.GetOption("proxy-username");
            ProxyPasswordBox.Password = _bridge.GetOption("proxy-password");
            AutoDisconnectTimeoutTextBox.Text = _bridge.GetOption("auto-disconnect-timeout");
            // An empty stored directory shows the facade's default video directory instead of an
            // empty field. The text box value is what SaveSettings later writes back.
            RecordingFolderTextBox.Text = NormalizeRecordingFolderForDisplay(_bridge.GetOption(VideoSaveDirectoryOptionKey));
            // Every stored value is normalized before selection, so an unknown or missing value
            // selects the documented default tag.
            SelectComboByTag(ApproveModeCombo, NormalizeApproveMode(_bridge.GetOption("approve-mode")));
            SelectComboByTag(VerificationMethodCombo, NormalizeVerificationMethod(_bridge.GetOption("verification-method")));
            SelectComboByTag(TemporaryPasswordLengthCombo, NormalizeTemporaryPasswordLength(_bridge.GetOption("temporary-password-length")));
            // View style, image quality and codec come from the user-default option set, not the
            // general options.
            SelectComboByTag(DefaultViewStyleCombo, NormalizeDefaultViewStyle(_bridge.GetUserDefaultOption("view_style")));
            SelectComboByTag(DefaultImageQualityCombo, NormalizeDefaultImageQuality(_bridge.GetUserDefaultOption("image_quality")));
            _codecPreference = NormalizeCodecPreference(_bridge.GetUserDefaultOption("codec-preference"));
            HighlightCodecChips();
            // Must run after VerificationMethodCombo is set, and it also refreshes the password
            // mask from the checkbox state it has just set.
            LoadPermanentPasswordEnabled();
            RefreshWhitelistCaption();
            // On the first load _appearanceReady is still false here, so setting the radios cannot
            // call SetPreference. Both ready flags are raised only after every control has been
            // filled.
            LoadAppearanceRadios();
            _appearanceReady = true;
            _settingsReady = true;
            ShowSettingsSection(_currentSectionId);
        }

        private void SettingsNav_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nav buttons carry their section id in Tag. A non-button sender or a missing tag
            // gives null, which ShowSettingsSection turns into "general".
            string id = (sender as System.Windows.Controls.Button) == null ? null : (sender as System.Windows.Controls.Button).Tag as string;
            ShowSettingsSection(id);
        }

        internal void OpenPasswordSection()
        {
            ShowSettingsSection("security");
        }

        /// <summary>
        /// Shows the one section whose id matches and highlights its nav button. An id that matches
        /// none of the six hides every section and highlights nothing, but it is still stored in
        /// _currentSectionId.
        /// </summary>
        private void ShowSettingsSection(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                id = "general";
            }
            _currentSectionId = id;
            GeneralSection.Visibility = id == "general" ? Visibility.Visible : Visibility.Collapsed;
            SecuritySection.Visibility = id == "security" ? Visibility.Visible : Visibility.Collapsed;
            NetworkSection.Visibility = id == "network" ? Visibility.Visible : Visibility.Collapsed;
            DisplaySection.Visibility = id == "display" ? Visibility.Visible : Visibility.Collapsed;
            AudioSection.Visibility = id == "audio" ? Visibility.Visible : Visibility.Collapsed;
            AboutSection.Visibility = id == "about" ? Visibility.Visible : Visibility.Collapsed;
            HighlightNav(NavGeneralButton, id == "general");
            HighlightNav(NavSecurityButton, id == "security");
            HighlightNav(NavNetworkButton, id == "network");
            HighlightNav(NavDisplayButton, id == "display");
            HighlightNav(NavAudioButton, id == "audio");
            HighlightNav(NavAboutButton, id == "about");
            // The security section re-reads HasPermanentPassword each time it is shown, so the
            // mask reflects a password saved since the last load.
            if (id == "security")
            {
                LoadPermanentPasswordMask();
            }
        }

        /// <summary>
        /// Uses SetResourceReference rather than fixed brushes, so the nav colours follow a theme
        /// switch without being recomputed. The inactive branch sets a resource reference on
        /// BorderBrush, which replaces the Transparent value set by the active branch.
        /// </summary>
        private static void HighlightNav(System.Windows.Controls.Button button, bool active)
        {
            if (button == null)
            {
                return;
            }
            if (active)
            {
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentBrush");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextOnAccentBrush");
                button.BorderBrush = System.Windows.Media.Brushes.Transparent;
                button.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else
            {
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SettingsNavPlateBrush");
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "SettingsNavPlateStrokeBrush");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimaryBrush");
                button.FontWeight = System.Windows.FontWeights.Normal;
            }
        }

        private void LoadAppearanceRadios()
        {
            // Saves the previous flag and restores it afterwards, so this method works both during
            // LoadSettings (flag false) and on a theme change (flag true) without leaving the gate
            // open or closed by mistake.
            bool prev = _appearanceReady;
            _appearanceReady = false;
            AppearanceLightRadio.IsChecked = !ClientThemeService.IsDark;
            AppearanceDarkRadio.IsChecked = ClientThemeService.IsDark;
            _appearanceReady = prev;
        }

        /// <summary>
        /// Both radios share this handler. Only AppearanceDarkRadio is inspected, so any Checked
        /// event that gets past the gate applies dark when that radio is checked and light
        /// otherwise.
        /// </summary>
        private void AppearanceRadio_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_appearanceReady)
            {
                return;
            }
            if (AppearanceDarkRadio.IsChecked == true)
            {
                ClientThemeService.SetPreference("dark", true);
            }
            else
            {
                ClientThemeService.SetPreference("light", true);
            }
        }

        /// <summary>
        /// Writes every option in one pass, mixing values taken from the controls with keys written
        /// to fixed values whatever the UI shows. It catches nothing itself: an exception from the
        /// facade or from StartupRegistrationService stops the remaining writes and reaches
        /// PersistSettings or OkButton_Click.
        /// </summary>
        private void SaveSettings()
        {
            SaveCheckBox(KeyboardCheckBox, "enable-keyboard");
            SaveCheckBox(ClipboardCheckBox, "enable-clipboard");
            // File transfer is always stored as enabled, which matches LockFileTransferOn keeping
            // its checkbox checked and disabled.
            _bridge.SetOption("enable-file-transfer", "Y");
            SaveCheckBox(AudioCheckBox, "enable-audio");
            SaveCheckBox(RecordSessionCheckBox, "enable-record-session");
            _bridge.SetOption("enable-block-input", "Y");
            SaveCheckBox(NumericPasswordCheckBox, "allow-numeric-one-time-password");
            SaveCheckBox(LanDiscoveryCheckBox, "enable-lan-discovery");
            _bridge.SetOption("allow-websocket", "N");
            _bridge.SetOption("enable-tunnel", "N");
            _bridge.SetOption("disable-udp", "N");
            _bridge.SetOption("direct-access-port", string.Empty);
            SaveCheckBox(AutoDisconnectCheckBox, "allow-auto-disconnect");
            SaveCheckBox(CheckUpdateCheckBox, "enable-check-update");
            SaveCheckBox(AllowBetaUpdateCheckBox, "allow-beta-update");
            SaveCheckBox(WriteLogsCheckBox, "wpf-write-logs");
            _bridge.SetOption("allow-auto-update", "Y");
            SaveCheckBox(KeepAwakeOutgoingCheckBox, "keep-awake-during-outgoing-sessions");
            SaveCheckBox(KeepAwakeWhileRunningCheckBox, "keep-awake-while-running");
            SaveCheckBox(KeepAwakeIncomingDisplayCheckBox, "keep-awake-during-incoming-sessions");
            // Copies the visible incoming keep-awake box into its twin before the second write, so
            // both boxes agree and the key is written twice with the same value.
            KeepAwakeIncomingCheckBox.IsChecked = KeepAwakeIncomingDisplayCheckBox.IsChecked;
            SaveCheckBox(KeepAwakeIncomingCheckBox, "keep-awake-during-incoming-sessions");
            SaveRemoveRemoteWallpaperCheckBox();
            SaveCheckBox(AutostartCheckBox, AutostartOptionKey);
            // Startup registration is reapplied on every save, using the current autostart and
            // write-logs boxes, whether or not either one changed.
            StartupRegistrationService.Apply(AutostartCheckBox.IsChecked == true, WriteLogsCheckBox.IsChecked == true);
            SaveCheckBox(CloseToTrayCheckBox, CloseToTrayOptionKey);
            SaveCheckBox(PunchHoleCheckBox, "enable-udp-punch");
            SaveCheckBox(DirectxCaptureCheckBox, "enable-directx-capture");
            _bridge.SetOption("allow-only-conn-window-open", "N");
            _bridge.SetOption("allow-always-software-render", "N");
            // The URL and username are trimmed but the password is stored exactly as typed,
            // including any spaces at either end.
            _bridge.SetOption("proxy-url", ProxyUrlTextBox.Text.Trim());
            _bridge.SetOption("proxy-username", ProxyUsernameTextBox.Text.Trim());
            _bridge.SetOption("proxy-password", ProxyPasswordBox.Password);
            _bridge.SetOption("auto-disconnect-timeout", AutoDisconnectTimeoutTextBox.Text.Trim());
            // The idle value is always written as the default, whatever is stored.
            _bridge.SetOption(AutoBlockInputIdleOptionKey, DefaultAutoBlockInputIdleSeconds);
            // An empty field stores an empty string. On the next load
            // NormalizeRecordingFolderForDisplay then shows the facade's default directory in its
            // place.
            _bridge.SetOption(VideoSaveDirectoryOptionKey, RecordingFolderTextBox.Text.Trim());
            // SaveExplicitApproval writes approve-mode and resyncs ApproveModeCombo from the
            // stored mode, not from the combo's own selection.
            SaveExplicitApproval();
            _bridge.SetOption("verification-method", GetSelectedTag(VerificationMethodCombo));
            _bridge.SetOption("temporary-password-length", GetSelectedTag(TemporaryPasswordLengthCombo));
            // The combo tags pass through the same normalizers as on load, so an unexpected tag is
            // saved as the default (for example "shrink" or "balanced").
            _bridge.SetUserDefaultOption("view_style", NormalizeDefaultViewStyle(GetSelectedTag(DefaultViewStyleCombo)));
            _bridge.SetUserDefaultOption("image_quality", NormalizeDefaultImageQuality(GetSelectedTag(DefaultImageQualityCombo)));
            _bridge.SetUserDefaultOption("codec-preference", NormalizeCodecPreference(_codecPreference));
            // The appearance is also written as a local option, apart from what
            // ClientThemeService.SetPreference stores.
            _bridge.SetLocalOption("wpf-appearance", AppearanceDarkRadio.IsChecked == true ? "dark" : "light");
        }

        /// <summary>
        /// Immediate save used by switches, codec chips and the password toggle. On failure it
        /// logs, puts a failure message in the status text and returns without raising
        /// SettingsPersisted. Every call in this file passes false for rotateTemporaryPassword.
        /// </summary>
        private void PersistSettings(bool rotateTemporaryPassword)
        {
            if (!_settingsReady)
            {
                return;
            }
            try
            {
                SaveSettings();
                // Refreshes the wake lock after the keep-awake options are written, so the new
                // values take effect without a restart.
                RunningWakeLockService.Refresh(_bridge);
                if (rotateTemporaryPassword)
                {
                    _bridge.UpdateTemporaryPassword();
                }
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Failed to save client settings.", ex);
                if (SettingsStatusText != null)
                {
                    SettingsStatusText.Text = "Настройки не сохранены.";
                }
                return;
            }
            // The whitelist caption is re-read after each save because the whitelist option may
            // have been changed through the facade elsewhere.
            RefreshWhitelistCaption();
            EventHandler handler = SettingsPersisted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shared Click handler for all switches. It saves all settings, and for the beta box it
        /// also updates the version text, the journal card and the notice, then starts an update
        /// check so the chosen channel is applied.
        /// </summary>
        private void SettingsSwitch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PersistSettings(false);
            if (sender == AllowBetaUpdateCheckBox)
            {
                RefreshAboutVersion();
                RefreshJournalCard();
                SetBetaUpdateNotice(AllowBetaUpdateCheckBox.IsChecked == true ? "Запрашивается обновление до бета" : "Запрашивается переход на стабильную версию");
                DalraVioUpdateService.CheckNow(Window.GetWindow(this));
            }
        }

        private void LoadExplicitApproval()
        {
            string mode = NormalizeApproveMode(_bridge.GetOption("approve-mode"));
            // Only "click" and "both" count as explicit approval. "password" and the empty mode
            // leave the box unchecked.
            ExplicitApprovalCheckBox.IsChecked = mode == "click" || mode == "both";
        }

        /// <summary>
        /// Works from the stored mode, not the combo. Examples: stored "password" with the box
        /// checked becomes "both"; stored "click" with the box checked stays "click"; any mode with
        /// the box unchecked becomes "". If ApproveModeCombo has no item with the resulting tag,
        /// SelectComboByTag falls back to the first item.
        /// </summary>
        private void SaveExplicitApproval()
        {
            string mode = NormalizeApproveMode(_bridge.GetOption("approve-mode"));
            if (ExplicitApprovalCheckBox.IsChecked == true)
            {
                if (mode != "click" && mode != "both")
                {
                    mode = "both";
                }
            }
            else
            {
                mode = string.Empty;
            }
            _bridge.SetOption("approve-mode", mode);
            SelectComboByTag(ApproveModeCombo, mode);
        }

        internal void RefreshPermanentPasswordMask()
        {
            LoadPermanentPasswordEnabled();
        }

        /// <summary>
        /// Ticks the enable box first so the mask and later saves see it enabled. If
        /// ApplyPermanentPasswordEnabled fails, the box is unticked again and the mask redrawn. On
        /// success everything is saved, but only when _settingsReady is true, since PersistSettings
        /// checks it.
        /// </summary>
        internal void EnablePermanentPasswordAfterSave()
        {
            if (PermanentPasswordEnabledCheckBox != null)
            {
                PermanentPasswordEnabledCheckBox.IsChecked = true;
            }
            if (!ApplyPermanentPasswordEnabled(true))
            {
                if (PermanentPasswordEnabledCheckBox != null)
                {
                    PermanentPasswordEnabledCheckBox.IsChecked = false;
                }
                LoadPermanentPasswordMask();
                return;
            }
            PersistSettings(false);
            LoadPermanentPasswordMask();
        }

        private void LoadPermanentPasswordMask()
        {
            if (PermanentPasswordMaskText == null)
            {
                return;
            }
            // The mask depends on the checkbox, not directly on the facade, so callers must set
            // the checkbox before calling this method.
            bool enabled = PermanentPasswordEnabledCheckBox != null && PermanentPasswordEnabledCheckBox.IsChecked == true;
            bool isSet = enabled && _bridge.HasPermanentPassword();
            // Eight dots appear only when the box is enabled and the facade reports a stored
            // password. The disabled state fades both the text and its chrome to 0.45 opacity.
            PermanentPasswordMaskText.Text = isSet ? "••••••••" : string.Empty;
            double opacity = enabled ? 1.0 : 0.45;
            PermanentPasswordMaskText.Opacity = opacity;
            if (PermanentPasswordFieldChrome != null)
            {
                PermanentPasswordFieldChrome.Opacity = opacity;
            }
        }

        private void LoadPermanentPasswordEnabled()
        {
            if (PermanentPasswordEnabledCheckBox == null)
            {
                return;
            }
            // The box is ticked only when a password exists and the facade reports it enabled. An
            // enabled flag without a password still shows unticked.
            PermanentPasswordEnabledCheckBox.IsChecked = _bridge.HasPermanentPassword() && _bridge.IsPermanentPasswordEnabled();
            LoadPermanentPasswordMask();
        }

        /// <summary>
        /// Checking the box without a stored password reverts it and raises
        /// OpenPermanentPasswordEditor instead of enabling anything. In every failure path the box
        /// is set back to its previous state before returning, so the UI never shows a state the
        /// facade refused.
        /// </summary>
        private void PermanentPasswordEnabledCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_settingsReady)
            {
                return;
            }
            bool enabled = PermanentPasswordEnabledCheckBox.IsChecked == true;
            if (enabled)
            {
                if (!_bridge.HasPermanentPassword())
                {
                    PermanentPasswordEnabledCheckBox.IsChecked = false;
                    LoadPermanentPasswordMask();
                    ChangePermanentPasswordButton_Click(sender, e);
                    return;
                }
                if (!ApplyPermanentPasswordEnabled(true))
                {
                    PermanentPasswordEnabledCheckBox.IsChecked = false;
                    LoadPermanentPasswordMask();
                    return;
                }
            }
            else if (!ApplyPermanentPasswordEnabled(false))
            {
                PermanentPasswordEnabledCheckBox.IsChecked = true;
                LoadPermanentPasswordMask();
                return;
            }
            PersistSettings(false);
            LoadPermanentPasswordMask();
        }

        /// <summary>
        /// Keeps verification-method consistent with the toggle. Enabling changes
        /// "use-temporary-password" to "use-both-passwords" and leaves permanent-only or both as
        /// they are; disabling forces temporary-only. The method is written before
        /// SetPermanentPasswordEnabled is called. Returns false, after showing a warning, when the
        /// facade returns false or anything throws.
        /// </summary>
        private bool ApplyPermanentPasswordEnabled(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    if (NormalizeVerificationMethod(GetSelectedTag(VerificationMethodCombo)) == "use-temporary-password")
                    {
                        SelectComboByTag(VerificationMethodCombo, "use-both-passwords");
                    }
                }
                else
                {
                    SelectComboByTag(VerificationMethodCombo, "use-temporary-password");
                }
                _bridge.SetOption("verification-method", GetSelectedTag(VerificationMethodCombo));
                if (!_bridge.SetPermanentPasswordEnabled(enabled))
                {
                    ShowPermanentPasswordSaveFailed();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Failed to apply permanent password enabled.", ex);
                ShowPermanentPasswordSaveFailed();
                return false;
            }
        }

        private void ShowPermanentPasswordSaveFailed()
        {
            // Uses the owning window when there is one, so the warning is modal to it. Otherwise
            // it falls back to an ownerless message box.
            Window owner = Window.GetWindow(this);
            if (owner != null)
            {
                System.Windows.MessageBox.Show(owner, "Не удалось сохранить постоянный пароль.", "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                System.Windows.MessageBox.Show("Не удалось сохранить постоянный пароль.", "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An empty timeout passes; otherwise it must be an integer from 0 to 86400. For
            // example "90000" fails and nothing is saved. The folder check may create the
            // directory.
            if (!ValidateNumber(AutoDisconnectTimeoutTextBox.Text, 0, 86400, "Тайм-аут автоотключения")
                || !ValidateRecordingFolder())
            {
                return;
            }
            try
            {
                // Calls SaveSettings directly rather than PersistSettings, so OK does not check
                // _settingsReady, refresh the wake lock or raise SettingsPersisted.
                SaveSettings();
            }
            catch (Exception ex)
            {
                WpfClientLog.Error("Failed to save client settings.", ex);
                SettingsStatusText.Text = "Настройки не сохранены.";
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Не удалось сохранить настройки." + Environment.NewLine + ex.Message, "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            SettingsStatusText.Text = "Настройки сохранены.";
            EventHandler handler = SettingsSaved;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reloading from the facade discards unsaved text-field edits. Switch and codec
            // changes are already stored by their immediate saves, so they are not undone.
            LoadSettings();
            SettingsStatusText.Text = "Изменения отменены.";
        }

        private void BrowseRecordingFolderButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку для записей DalraVio";
                dialog.ShowNewFolderButton = true;
                // The dialog starts in the current folder only if that directory exists. Choosing
                // a folder fills the text box but stores nothing until a later save.
                string current = GetEffectiveRecordingFolder();
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                {
                    dialog.SelectedPath = current;
                }
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    RecordingFolderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void OpenRecordingFolderButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the typed folder, or the facade default when the field is blank, and creates it
            // before opening it through the shell, so a configured folder that does not exist yet
            // still opens.
            string path = GetEffectiveRecordingFolder();
            Window owner = Window.GetWindow(this);
            if (string.IsNullOrWhiteSpace(path))
            {
                System.Windows.MessageBox.Show(owner, "Папка записей не определена.", "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            try
            {
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(owner, "Не удалось открыть папку записей." + Environment.NewLine + ex.Message, "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void CheckUpdateNowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Writes only the two update keys, not the full settings, so other unsaved edits stay
            // unsaved.
            SaveCheckBox(CheckUpdateCheckBox, "enable-check-update");
            SaveCheckBox(AllowBetaUpdateCheckBox, "allow-beta-update");
            ClearBetaUpdateNotice();
            DalraVioUpdateService.CheckNow(Window.GetWindow(this));
        }

        internal void RefreshWhitelistCaption()
        {
            if (EditWhitelistButton == null)
            {
                return;
            }
            // The caption shows how many entries TrustedPeerIds.Parse finds in the stored
            // whitelist, formatted with the invariant culture and shown in parentheses.
            int n = TrustedPeerIds.Parse(_bridge.GetOption("whitelist")).Length;
            EditWhitelistButton.Content = "Настроить список (" + n.ToString(CultureInfo.InvariantCulture) + ")";
        }

        private void EditWhitelistButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHandler handler = OpenWhitelistEditor;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Clicking the masked password field behaves like the change-password button.
        /// </summary>
        private void PermanentPasswordField_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ChangePermanentPasswordButton_Click(sender, e);
        }

        private void ChangePermanentPasswordButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            EventHandler handler = OpenPermanentPasswordEditor;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void CodecChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string tag = (sender as System.Windows.Controls.Button) == null ? null : (sender as System.Windows.Controls.Button).Tag as string;
            // An unknown or missing tag becomes "h265", and the choice is saved at once.
            _codecPreference = NormalizeCodecPreference(tag);
            HighlightCodecChips();
            PersistSettings(false);
        }

        private void HighlightCodecChips()
        {
            HighlightCodecChip(CodecH265Button, "h265");
            HighlightCodecChip(CodecAv1Button, "av1");
            HighlightCodecChip(CodecH264Button, "h264");
            HighlightCodecChip(CodecVp9Button, "vp9");
            HighlightCodecChip(CodecVp8Button, "vp8");
        }

        private void HighlightCodecChip(System.Windows.Controls.Button button, string tag)
        {
            if (button == null)
            {
                return;
            }
            // Compared ignoring case, although NormalizeCodecPreference only passes lowercase
            // values through.
            if (string.Equals(_codecPreference, tag, StringComparison.OrdinalIgnoreCase))
            {
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentBrush");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextOnAccentBrush");
                button.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "FillSecondaryBrush");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimaryBrush");
                button.FontWeight = FontWeights.Normal;
            }
        }

        private void LockFileTransferOn()
        {
            if (FileTransferCheckBox == null)
            {
                return;
            }
            // Forced on and disabled here, matching SaveSettings, which always writes "Y" for
            // enable-file-transfer.
            FileTransferCheckBox.IsChecked = true;
            FileTransferCheckBox.IsEnabled = false;
        }

        private void RefreshAboutVersion()
        {
            if (AboutVersionText == null)
            {
                return;
            }
            bool beta = AllowBetaUpdateCheckBox != null && AllowBetaUpdateCheckBox.IsChecked == true;
            // Adds a beta suffix whenever the beta-update box is checked, whether or not the
            // running build is a beta.
            AboutVersionText.Text = "Версия " + ClientProductInfo.Version + (beta ? " (Beta)" : string.Empty);
        }

        /// <summary>
        /// Shows the journal card only for beta participants and passes the beta flag to the App
        /// when one is running, or otherwise directly to WpfClientLog.
        /// </summary>
        private void RefreshJournalCard()
        {
            bool beta = AllowBetaUpdateCheckBox != null && AllowBetaUpdateCheckBox.IsChecked == true;
            if (JournalCard != null)
            {
                JournalCard.Visibility = beta ? Visibility.Visible : Visibility.Collapsed;
            }
            if ((System.Windows.Application.Current as App) != null)
            {
                ((App)System.Windows.Application.Current).ApplyBetaParticipation(beta);
                return;
            }
            WpfClientLog.ApplyBetaParticipation(beta);
        }

        private void SetBetaUpdateNotice(string text)
        {
            if (BetaUpdateNoticeText != null)
            {
                BetaUpdateNoticeText.Text = text ?? string.Empty;
                // Null or whitespace text hides the notice, and the About status line then shows
                // its fixed up-to-date text instead.
                BetaUpdateNoticeText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            }
            if (AboutUpdateStatusText != null)
            {
                AboutUpdateStatusText.Text = string.IsNullOrWhiteSpace(text) ? "Обновление: Установлена последняя версия" : text;
            }
        }

        private void ClearBetaUpdateNotice()
        {
            SetBetaUpdateNotice(string.Empty);
        }

        private void SetCheckBox(System.Windows.Controls.CheckBox checkBox, string key)
        {
            // OptionToBool supplies the default for a missing value according to the key, so an
            // absent option may load as checked.
            checkBox.IsChecked = OptionToBool(key, _bridge.GetOption(key));
        }

        private void SetRemoveRemoteWallpaperCheckBox()
        {
            string value = _bridge.GetOption(RemoveRemoteWallpaperOptionKey);
            string confirmed = _bridge.GetOption(RemoveRemoteWallpaperConfirmedOptionKey);
            // Both the value and the confirmation flag must be "Y" (any case). If the confirmation
            // flag was never stored, the box loads unchecked whatever the value is.
            RemoveWallpaperCheckBox.IsChecked = string.Equals(confirmed, "Y", StringComparison.OrdinalIgnoreCase)
                && string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveCheckBox(System.Windows.Controls.CheckBox checkBox, string key)
        {
            _bridge.SetOption(key, BoolToOption(key, checkBox.IsChecked == true));
        }

        private void SaveRemoveRemoteWallpaperCheckBox()
        {
            _bridge.SetOption(RemoveRemoteWallpaperOptionKey, RemoveWallpaperCheckBox.IsChecked == true ? "Y" : "N");
            // Every save marks the setting as confirmed, so after the first save the stored value
            // alone decides the box. The save also always writes "N" to allow-remove-wallpaper.
            _bridge.SetOption(RemoveRemoteWallpaperConfirmedOptionKey, "Y");
            _bridge.SetOption("allow-remove-wallpaper", "N");
        }

        /// <summary>
        /// Decides whether a missing value means on or off. The first matching rule wins: enable-
        /// keys and allow-auto-update are on unless "N"; keep-awake-while-running, wpf-write-logs,
        /// disable-, allow- and the listed keys are on only with "Y"; any other key is on unless
        /// "N". Example: "" gives true for enable-audio, false for allow-beta-update, and true for
        /// keep-awake-during-outgoing-sessions.
        /// </summary>
        private static bool OptionToBool(string key, string value)
        {
            value = value ?? string.Empty;
            if (key.StartsWith("enable-", StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
            }
            if (string.Equals(key, "allow-auto-update", StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
            }
            if (string.Equals(key, "keep-awake-while-running", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "wpf-write-logs", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
            }
            if (key.StartsWith("disable-", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
            }
            if (key.StartsWith("allow-", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "stop-service", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "direct-server", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "force-always-relay", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "main-window-always-on-top", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
            }
            return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
        }

        private string NormalizeRecordingFolderForDisplay(string savedValue)
        {
            savedValue = (savedValue ?? string.Empty).Trim();
            if (savedValue.Length > 0)
            {
                return savedValue;
            }
            return _bridge.GetVideoSaveDirectory();
        }

        /// <summary>
        /// The typed folder wins, otherwise the facade default. Browse and Open both use this, so
        /// they work before anything has been saved.
        /// </summary>
        private string GetEffectiveRecordingFolder()
        {
            string typed = (RecordingFolderTextBox.Text ?? string.Empty).Trim();
            if (typed.Length > 0)
            {
                return typed;
            }
            return _bridge.GetVideoSaveDirectory();
        }

        /// <summary>
        /// A blank field passes, because the facade default is then used. Otherwise the directory
        /// is created as a side effect of the check, and any error is shown and blocks the save.
        /// </summary>
        private bool ValidateRecordingFolder()
        {
            string path = (RecordingFolderTextBox.Text ?? string.Empty).Trim();
            if (path.Length == 0)
            {
                return true;
            }
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Папка записей недоступна." + Environment.NewLine + ex.Message, "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Whatever the key, true becomes "Y" and false becomes "N".
        /// </summary>
        private static string BoolToOption(string key, bool value)
        {
            if (key.StartsWith("enable-", StringComparison.OrdinalIgnoreCase))
            {
                return value ? "Y" : "N";
            }
            if (key.StartsWith("disable-", StringComparison.OrdinalIgnoreCase))
            {
                return value ? "Y" : "N";
            }
            if (key.StartsWith("allow-", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "stop-service", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "direct-server", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "force-always-relay", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "main-window-always-on-top", StringComparison.OrdinalIgnoreCase))
            {
                return value ? "Y" : "N";
            }
            return value ? "Y" : "N";
        }

        /// <summary>
        /// Matches are case-sensitive. "click", "both" and "password" are kept; anything else,
        /// including null, becomes the empty mode.
        /// </summary>
        private static string NormalizeApproveMode(string value)
        {
            if (value == "click" || value == "both")
            {
                return value;
            }
            if (value == "password")
            {
                return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Anything other than the two single-password methods, including null, becomes
        /// "use-both-passwords".
        /// </summary>
        private static string NormalizeVerificationMethod(string value)
        {
            if (value == "use-temporary-password" || value == "use-permanent-password")
            {
                return value;
            }
            return "use-both-passwords";
        }

        /// <summary>
        /// Only "8" and "10" are kept; every other value, including "6" itself, returns "6".
        /// </summary>
        private static string NormalizeTemporaryPasswordLength(string value)
        {
            if (value == "8" || value == "10")
            {
                return value;
            }
            return "6";
        }

        private static string NormalizeDefaultViewStyle(string value)
        {
            if (value == "stretch")
            {
                return value;
            }
            return "shrink";
        }

        private static string NormalizeDefaultImageQuality(string value)
        {
            if (value == "best" || value == "low")
            {
                return value;
            }
            return "balanced";
        }

        private static string NormalizeCodecPreference(string value)
        {
            if (value == "vp8" || value == "vp9" || value == "av1" || value == "h264" || value == "h265")
            {
                return value;
            }
            return "h265";
        }

        /// <summary>
        /// Returns the default "5" for blank or non-integer input, and otherwise clamps to 0..3600.
        /// For example "9000" becomes "3600" and "-5" becomes "0".
        /// </summary>
        private static string NormalizeAutoBlockInputIdleSeconds(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return DefaultAutoBlockInputIdleSeconds;
            }
            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return DefaultAutoBlockInputIdleSeconds;
            }
            parsed = Math.Max(0, Math.Min(3600, parsed));
            return parsed.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Selects the first item whose string Tag matches ignoring case. With no match it selects
        /// the first item, and an empty combo keeps its current selection.
        /// </summary>
        private static void SelectComboByTag(System.Windows.Controls.ComboBox comboBox, string tag)
        {
            foreach (object item in comboBox.Items)
            {
                ComboBoxItem comboItem = item as ComboBoxItem;
                if (comboItem != null && string.Equals(comboItem.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = comboItem;
                    return;
                }
            }
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns an empty string when nothing is selected, when the selected item is not a
        /// ComboBoxItem, or when its Tag is not a string.
        /// </summary>
        private static string GetSelectedTag(System.Windows.Controls.ComboBox comboBox)
        {
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                return string.Empty;
            }
            return item.Tag as string ?? string.Empty;
        }

        /// <summary>
        /// Blank text passes, because an empty value is allowed. Otherwise it must be an
        /// invariant-culture integer within min..max inclusive, or a warning naming the field is
        /// shown and false is returned.
        /// </summary>
        private bool ValidateNumber(string text, int min, int max, string label)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return true;
            }
            int parsed;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= min && parsed <= max)
            {
                return true;
            }
            System.Windows.MessageBox.Show(Window.GetWindow(this), label + ": неверное значение.", "DalraVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
    }
}
