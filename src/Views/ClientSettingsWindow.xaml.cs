/*
 * Loads client options from a settings facade into check boxes, text boxes and combo boxes, lets
 * the user edit them, and writes them back when OK passes validation. On load, the facade is
 * swapped for the application's managed one when it is available, initialized, and then read. Each
 * combo value and the idle-seconds value go through a normalizer, so an unknown stored value falls
 * back to a fixed default. Saving turns the controls back into "Y"/"N" strings and tags, forces
 * several options to fixed values, applies startup registration, and last asks the facade to
 * update the temporary password.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace DalraVio.Client.Wpf.Views
{
    public partial class ClientSettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Option key for the auto-block idle delay in seconds, which the OK check and the
        /// normalizer both limit to 0..3600.
        /// </summary>
        private const string AutoBlockInputIdleOptionKey = "wpf-auto-block-input-idle-seconds";
        private const string AutostartOptionKey = "wpf-auto-start-on-login";
        private const string RemoveRemoteWallpaperOptionKey = "wpf-remove-remote-wallpaper";
        /// <summary>
        /// The wallpaper check box shows as checked only when both this key and
        /// RemoveRemoteWallpaperOptionKey are "Y". Saving always writes this key as "Y".
        /// </summary>
        private const string RemoveRemoteWallpaperConfirmedOptionKey = "wpf-remove-remote-wallpaper-confirmed";
        private const string VideoSaveDirectoryOptionKey = "video-save-directory";
        /// <summary>
        /// Used when the stored or typed idle value is empty or is not an integer.
        /// </summary>
        private const string DefaultAutoBlockInputIdleSeconds = "2";

        /// <summary>
        /// Starts as an UnavailableMainWindowBridge in the constructor and may be replaced in the
        /// Loaded handler. Every read and write in this window goes through it.
        /// </summary>
        private Services.IClientSettingsFacade _bridge;

        public ClientSettingsWindow()
        {
            InitializeComponent();
            Services.ClientThemeService.Attach(this);
            _bridge = new Services.UnavailableMainWindowBridge();
            // Settings are read in the Loaded handler rather than here, so they come from
            // whichever facade is chosen there.
            Loaded += ClientSettingsWindow_Loaded;
        }

        private void ClientSettingsWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The application's ClientSettings facade is used only when the current application is
            // App and reports UsesManagedHost. Otherwise the bridge set in the constructor stays
            // in place.
            if (System.Windows.Application.Current is App && ((App)System.Windows.Application.Current).UsesManagedHost)
            {
                _bridge = ((App)System.Windows.Application.Current).ClientSettings;
            }

            // Initialize runs before any GetOption call made by LoadSettings.
            _bridge.Initialize();
            LoadSettings();
        }

        private void LoadSettings()
        {
            SetCheckBox(KeyboardCheckBox, "enable-keyboard");
            SetCheckBox(ClipboardCheckBox, "enable-clipboard");
            SetCheckBox(FileTransferCheckBox, "enable-file-transfer");
            SetCheckBox(AudioCheckBox, "enable-audio");
            SetCheckBox(RecordSessionCheckBox, "enable-record-session");
            SetCheckBox(BlockInputCheckBox, "enable-block-input");
            // This overrides the stored value that was just loaded, so the check box always
            // appears checked and cannot be changed. SaveSettings likewise always stores "Y".
            BlockInputCheckBox.IsChecked = true;
            BlockInputCheckBox.IsEnabled = false;
            SetCheckBox(NumericPasswordCheckBox, "allow-numeric-one-time-password");
            SetCheckBox(LanDiscoveryCheckBox, "enable-lan-discovery");
            SetCheckBox(AutoDisconnectCheckBox, "allow-auto-disconnect");
            SetCheckBox(CheckUpdateCheckBox, "enable-check-update");
            SetCheckBox(AdaptiveBitrateCheckBox, "enable-abr");
            SetCheckBox(DirectxCaptureCheckBox, "enable-directx-capture");
            SetCheckBox(UdpPunchCheckBox, "enable-udp-punch");
            SetCheckBox(Ipv6PunchCheckBox, "enable-ipv6-punch");
            SetCheckBox(KeepAwakeOutgoingCheckBox, "keep-awake-during-outgoing-sessions");
            SetCheckBox(KeepAwakeIncomingCheckBox, "keep-awake-during-incoming-sessions");
            SetRemoveRemoteWallpaperCheckBox();
            SetCheckBox(HardwareCodecCheckBox, "enable-hwcodec");
            // The autostart key has no "enable-" or "allow-" prefix, so OptionToBool reaches its
            // last branch. Any value other than "N", including empty, shows as checked.
            SetCheckBox(AutostartCheckBox, AutostartOptionKey);

            ProxyUrlTextBox.Text = _bridge.GetOption("proxy-url");
            ProxyUsernameTextBox.Text = _bridge.GetOption("proxy-username");
            ProxyPasswordBox.Password = _bridge.GetOption("proxy-password");
            AutoDisconnectTimeoutTextBox.Text = _bridge.GetOption("auto-disconnect-timeout");
            // The stored value is normalized before display. For example, "abc" shows as "2" and
            // "5000" shows as "3600".
            AutoBlockInputIdleSecondsTextBox.Text = NormalizeAutoBlockInputIdleSeconds(_bridge.GetOption(AutoBlockInputIdleOptionKey));
            RecordingFolderTextBox.Text = NormalizeRecordingFolderForDisplay(_bridge.GetOption(VideoSaveDirectoryOptionKey));
            // An unknown approve mode becomes the empty string. SelectComboByTag then picks an
            // item whose tag matches case-insensitively, or else the first item.
            SelectComboByTag(ApproveModeCombo, NormalizeApproveMode(_bridge.GetOption("approve-mode")));
            SelectComboByTag(VerificationMethodCombo, NormalizeVerificationMethod(_bridge.GetOption("verification-method")));
            SelectComboByTag(TemporaryPasswordLengthCombo, NormalizeTemporaryPasswordLength(_bridge.GetOption("temporary-password-length")));
            // These three defaults are read through GetUserDefaultOption, not GetOption, and are
            // written back through SetUserDefaultOption.
            SelectComboByTag(DefaultViewStyleCombo, NormalizeDefaultViewStyle(_bridge.GetUserDefaultOption("view_style")));
            SelectComboByTag(DefaultImageQualityCombo, NormalizeDefaultImageQuality(_bridge.GetUserDefaultOption("image_quality")));
            SelectComboByTag(DefaultCodecPreferenceCombo, NormalizeCodecPreference(_bridge.GetUserDefaultOption("codec-preference")));
        }

        private void SaveSettings()
        {
            SaveCheckBox(KeyboardCheckBox, "enable-keyboard");
            SaveCheckBox(ClipboardCheckBox, "enable-clipboard");
            SaveCheckBox(FileTransferCheckBox, "enable-file-transfer");
            SaveCheckBox(AudioCheckBox, "enable-audio");
            SaveCheckBox(RecordSessionCheckBox, "enable-record-session");
            SaveCheckBox(BlockInputCheckBox, "enable-block-input");
            // This overwrites what SaveCheckBox just wrote for the same key, so
            // "enable-block-input" is always stored as "Y".
            _bridge.SetOption("enable-block-input", "Y");
            SaveCheckBox(NumericPasswordCheckBox, "allow-numeric-one-time-password");
            SaveCheckBox(LanDiscoveryCheckBox, "enable-lan-discovery");
            // These four options have no control in this window and are reset to fixed values on
            // every save.
            _bridge.SetOption("allow-websocket", "N");
            _bridge.SetOption("enable-tunnel", "N");
            _bridge.SetOption("disable-udp", "N");
            _bridge.SetOption("direct-access-port", string.Empty);
            SaveCheckBox(AutoDisconnectCheckBox, "allow-auto-disconnect");
            SaveCheckBox(CheckUpdateCheckBox, "enable-check-update");
            // Written as "Y" on every save, whatever the check-update check box shows.
            _bridge.SetOption("allow-auto-update", "Y");
            SaveCheckBox(AdaptiveBitrateCheckBox, "enable-abr");
            SaveCheckBox(DirectxCaptureCheckBox, "enable-directx-capture");
            SaveCheckBox(UdpPunchCheckBox, "enable-udp-punch");
            SaveCheckBox(Ipv6PunchCheckBox, "enable-ipv6-punch");
            SaveCheckBox(KeepAwakeOutgoingCheckBox, "keep-awake-during-outgoing-sessions");
            SaveCheckBox(KeepAwakeIncomingCheckBox, "keep-awake-during-incoming-sessions");
            SaveRemoveRemoteWallpaperCheckBox();
            SaveCheckBox(HardwareCodecCheckBox, "enable-hwcodec");
            SaveCheckBox(AutostartCheckBox, AutostartOptionKey);
            // Runs after the autostart option is stored. It passes the check box state and whether
            // "wpf-write-logs" equals "Y", ignoring case.
            Services.StartupRegistrationService.Apply(AutostartCheckBox.IsChecked == true, string.Equals(_bridge.GetOption("wpf-write-logs"), "Y", StringComparison.OrdinalIgnoreCase));

            _bridge.SetOption("allow-only-conn-window-open", "N");
            _bridge.SetOption("allow-always-software-render", "N");
            _bridge.SetOption("proxy-url", ProxyUrlTextBox.Text.Trim());
            _bridge.SetOption("proxy-username", ProxyUsernameTextBox.Text.Trim());
            // The password is stored untrimmed, unlike the surrounding text fields.
            _bridge.SetOption("proxy-password", ProxyPasswordBox.Password);
            _bridge.SetOption("auto-disconnect-timeout", AutoDisconnectTimeoutTextBox.Text.Trim());
            // OkButton_Click has already accepted empty text or an integer in 0..3600. Empty text
            // is stored here as "2".
            _bridge.SetOption(AutoBlockInputIdleOptionKey, NormalizeAutoBlockInputIdleSeconds(AutoBlockInputIdleSecondsTextBox.Text));
            // Empty text is stored as empty, so on the next load
            // NormalizeRecordingFolderForDisplay shows the facade's default video directory
            // instead.
            _bridge.SetOption(VideoSaveDirectoryOptionKey, RecordingFolderTextBox.Text.Trim());
            // These three tags are stored as selected, without the normalizers used when loading
            // them. The user-default values below are normalized again on save.
            _bridge.SetOption("approve-mode", GetSelectedTag(ApproveModeCombo));
            _bridge.SetOption("verification-method", GetSelectedTag(VerificationMethodCombo));
            _bridge.SetOption("temporary-password-length", GetSelectedTag(TemporaryPasswordLengthCombo));
            _bridge.SetUserDefaultOption("view_style", NormalizeDefaultViewStyle(GetSelectedTag(DefaultViewStyleCombo)));
            _bridge.SetUserDefaultOption("image_quality", NormalizeDefaultImageQuality(GetSelectedTag(DefaultImageQualityCombo)));
            _bridge.SetUserDefaultOption("codec-preference", NormalizeCodecPreference(GetSelectedTag(DefaultCodecPreferenceCombo)));
            // Called only after every option above has been written.
            _bridge.UpdateTemporaryPassword();
        }

        /// <summary>
        /// The checks run in order: timeout (0..86400), idle seconds (0..3600), then recording
        /// folder. The first failure has already shown its own message and leaves the window open.
        /// Setting DialogResult to true closes the dialog.
        /// </summary>
        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!ValidateNumber(AutoDisconnectTimeoutTextBox.Text, 0, 86400, "Тайм-аут автоотключения"))
            {
                return;
            }

            if (!ValidateNumber(AutoBlockInputIdleSecondsTextBox.Text, 0, 3600, "Автоблокировка ввода"))
            {
                return;
            }

            if (!ValidateRecordingFolder())
            {
                return;
            }

            // If SaveSettings throws partway, the options written before the failure stay written.
            // The error is logged and shown, and the window stays open.
            try
            {
                SaveSettings();
            }
            catch (Exception ex)
            {
                Services.WpfClientLog.Error("Failed to save client settings window.", ex);
                System.Windows.MessageBox.Show(this, "Не удалось сохранить настройки." + Environment.NewLine + ex.Message, "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog. It pre-selects the effective folder only if that
        /// folder exists. Cancelling leaves the text box unchanged.
        /// </summary>
        private void BrowseRecordingFolderButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку для записей DalraVio";
                dialog.ShowNewFolderButton = true;

                string currentFolder = GetEffectiveRecordingFolder();
                if (!string.IsNullOrWhiteSpace(currentFolder) && System.IO.Directory.Exists(currentFolder))
                {
                    dialog.SelectedPath = currentFolder;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    RecordingFolderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Uses the text box value, or the facade's default folder when the text box is empty. The
        /// folder is created first so a default folder that does not yet exist can still be opened.
        /// Shell execute then opens it with the system's default handler.
        /// </summary>
        private void OpenRecordingFolderButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string folder = GetEffectiveRecordingFolder();
            if (string.IsNullOrWhiteSpace(folder))
            {
                System.Windows.MessageBox.Show(this, "Папка записей не определена.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Не удалось открыть папку записей." + Environment.NewLine + ex.Message, "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only the check-update option is written immediately, so it stays stored even if the
        /// dialog is cancelled afterwards.
        /// </summary>
        private void CheckUpdateNowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveCheckBox(CheckUpdateCheckBox, "enable-check-update");
            Services.DalraVioUpdateService.CheckNow(this);
        }

        private void SetCheckBox(System.Windows.Controls.CheckBox checkBox, string key)
        {
            checkBox.IsChecked = OptionToBool(key, _bridge.GetOption(key));
        }

        /// <summary>
        /// Reads the wallpaper state from two keys instead of going through SetCheckBox and
        /// OptionToBool.
        /// </summary>
        private void SetRemoveRemoteWallpaperCheckBox()
        {
            string legacy = _bridge.GetOption(RemoveRemoteWallpaperOptionKey);
            string confirmed = _bridge.GetOption(RemoveRemoteWallpaperConfirmedOptionKey);
            // Both values must be "Y", ignoring case. A "Y" in the first key without confirmation
            // shows as unchecked.
            RemoveWallpaperCheckBox.IsChecked = string.Equals(confirmed, "Y", StringComparison.OrdinalIgnoreCase) &&
                                                string.Equals(legacy, "Y", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveCheckBox(System.Windows.Controls.CheckBox checkBox, string key)
        {
            _bridge.SetOption(key, BoolToOption(key, checkBox.IsChecked == true));
        }

        private void SaveRemoveRemoteWallpaperCheckBox()
        {
            // Stores the choice, marks it as confirmed, and always resets "allow-remove-wallpaper"
            // to "N".
            _bridge.SetOption(RemoveRemoteWallpaperOptionKey, RemoveWallpaperCheckBox.IsChecked == true ? "Y" : "N");
            _bridge.SetOption(RemoveRemoteWallpaperConfirmedOptionKey, "Y");
            _bridge.SetOption("allow-remove-wallpaper", "N");
        }

        /// <summary>
        /// The key decides how a missing or empty value reads. Keys starting with "enable-", the
        /// key "allow-auto-update", and any key matched by no rule count as true unless the value
        /// is "N". Keys starting with "disable-" or "allow-", plus the four named keys, count as
        /// true only for "Y". For example, "enable-audio" with an empty value is true, while
        /// "allow-auto-disconnect" with an empty value is false. The order matters:
        /// "allow-auto-update" is tested before the general "allow-" rule.
        /// </summary>
        private static bool OptionToBool(string key, string value)
        {
            // A null value is treated as empty, so it follows each key's default above.
            value = value ?? string.Empty;
            if (key.StartsWith("enable-", StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(key, "allow-auto-update", StringComparison.OrdinalIgnoreCase))
            {
                return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
            }

            if (key.StartsWith("disable-", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
            }

            if (key.StartsWith("allow-", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "stop-service", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "direct-server", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "force-always-relay", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "main-window-always-on-top", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase);
            }

            return !string.Equals(value, "N", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed stored path, or the facade's default video directory when nothing is
        /// stored.
        /// </summary>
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
        /// Reads the current, possibly unsaved, text box value, so Browse and Open follow what the
        /// user has typed.
        /// </summary>
        private string GetEffectiveRecordingFolder()
        {
            string value = (RecordingFolderTextBox.Text ?? string.Empty).Trim();
            if (value.Length > 0)
            {
                return value;
            }

            return _bridge.GetVideoSaveDirectory();
        }

        /// <summary>
        /// Empty text is accepted because saving then stores empty and the default directory
        /// applies. Otherwise the directory is created as the check, which happens before any
        /// setting is saved. Any exception is shown to the user and returns false.
        /// </summary>
        private bool ValidateRecordingFolder()
        {
            string value = (RecordingFolderTextBox.Text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return true;
            }

            try
            {
                System.IO.Directory.CreateDirectory(value);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Папка записей недоступна." + Environment.NewLine + ex.Message, "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// In every branch true becomes "Y" and false becomes "N". The key only changes how
        /// OptionToBool reads a missing value back.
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

            if (key.StartsWith("allow-", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "stop-service", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "direct-server", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "force-always-relay", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "main-window-always-on-top", StringComparison.OrdinalIgnoreCase))
            {
                return value ? "Y" : "N";
            }

            return value ? "Y" : "N";
        }

        private static string NormalizeApproveMode(string value)
        {
            // Anything other than "password" or "click", including null, becomes the empty string.
            return value == "password" || value == "click" ? value : string.Empty;
        }

        private static string NormalizeVerificationMethod(string value)
        {
            // Unknown or missing values fall back to "use-both-passwords".
            return value == "use-temporary-password" || value == "use-permanent-password" ? value : "use-both-passwords";
        }

        private static string NormalizeTemporaryPasswordLength(string value)
        {
            // Only "8" and "10" are kept. Every other value becomes "6".
            return value == "8" || value == "10" ? value : "6";
        }

        private static string NormalizeDefaultViewStyle(string value)
        {
            // Only "stretch" is kept. Every other value becomes "shrink".
            return value == "stretch" ? value : "shrink";
        }

        private static string NormalizeDefaultImageQuality(string value)
        {
            // Values other than "best" and "low" become "balanced".
            return value == "best" || value == "low" ? value : "balanced";
        }

        private static string NormalizeCodecPreference(string value)
        {
            // Accepts only these five lowercase names, and an unknown value becomes "h265". For
            // example, "VP9" becomes "h265" because the comparison is case-sensitive.
            return value == "vp8" || value == "vp9" || value == "av1" || value == "h264" || value == "h265" ? value : "h265";
        }

        /// <summary>
        /// Trims the input, parses it as an invariant-culture integer, and clamps it to 0..3600.
        /// For example, " 45 " gives "45", "-3" gives "0", "7200" gives "3600", and "" or "x" gives
        /// "2".
        /// </summary>
        private static string NormalizeAutoBlockInputIdleSeconds(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return DefaultAutoBlockInputIdleSeconds;
            }

            int parsed;
            if (!int.TryParse(value, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return DefaultAutoBlockInputIdleSeconds;
            }

            parsed = Math.Max(0, Math.Min(3600, parsed));
            return parsed.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Items that are not ComboBoxItem are skipped, and tags are compared ignoring case. With
        /// no match the first item is selected. An empty combo is left as it is.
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
        /// Returns an empty string when nothing is selected or the tag is not a string.
        /// </summary>
        private static string GetSelectedTag(System.Windows.Controls.ComboBox comboBox)
        {
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            return (item != null ? item.Tag as string : null) ?? string.Empty;
        }

        /// <summary>
        /// Empty or whitespace text is valid. Otherwise the text must parse as an invariant-culture
        /// integer within min..max, inclusive. For example, "90000" against a maximum of 86400
        /// fails and shows a message that starts with the label.
        /// </summary>
        private bool ValidateNumber(string text, int min, int max, string label)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return true;
            }

            int value;
            if (int.TryParse(text, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= min && value <= max)
            {
                return true;
            }

            System.Windows.MessageBox.Show(this, label + ": неверное значение.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Finds the first occurrence of "key":" ignoring case, with no whitespace allowed around
        /// the colon. It then reads up to the next quote that is not escaped. It returns empty when
        /// the marker is absent, and the rest of the string when no closing quote follows.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string marker = "\"" + key + "\":\"";
            int start = (json ?? string.Empty).IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return string.Empty;
            }

            start += marker.Length;
            int end = start;
            bool escaped = false;
            while (end < json.Length)
            {
                char ch = json[end];
                // The character after a backslash is skipped, so an escaped quote does not end the
                // value.
                if (escaped)
                {
                    escaped = false;
                    end++;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                    end++;
                    continue;
                }

                if (ch == '"')
                {
                    break;
                }

                end++;
            }

            return json.Substring(start, end - start).Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
