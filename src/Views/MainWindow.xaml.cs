using System;
using System.ComponentModel;
using System.Windows;
using DalraVio.Authentication;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views
{
    /// <summary>
    /// The main window over MainWindowViewModel. Closing hides it to the tray unless the
    /// "wpf-close-to-tray" option is "N" or the app is exiting; then closing exits the app.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string CloseToTrayOptionKey = "wpf-close-to-tray";
        private const double PeerRowHeight = 56;
        private readonly bool _noUi;
        private readonly MainWindowViewModel _viewModel;

        internal MainWindow(bool noUi, ILocalHostState localHostState, IMainWindowBridge mainWindowBridge)
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
            _noUi = noUi;
            _viewModel = new MainWindowViewModel(!noUi, localHostState, mainWindowBridge);
            DataContext = _viewModel;
            SettingsPanel.OpenPermanentPasswordEditor += (_, _) => PermanentPasswordButton_Click(this, new RoutedEventArgs());
            SettingsPanel.OpenWhitelistEditor += (_, _) => EditWhitelist();
            SettingsPanel.IdRelaySettingsButton.Click += IdRelaySettingsButton_Click;
        }

        internal void ShowFromTray()
        {
            if (_noUi)
                return;
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            WindowForeground.Activate(this);
        }

        internal void HideToTray() => Hide();

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            var app = Application.Current as App;
            if (app is null || app.IsExitRequested)
                return;
            e.Cancel = true;
            if (string.Equals(_viewModel.GetOption(CloseToTrayOptionKey), "N", StringComparison.OrdinalIgnoreCase))
                app.RequestExit();
            else
                HideToTray();
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleConnectionHistory();

        /// <summary>The home page lists as many peers as fit in the list.</summary>
        private void PeerList_SizeChanged(object sender, SizeChangedEventArgs e)
            => _viewModel.SetHomePeerVisibleCount((int)(e.NewSize.Height / PeerRowHeight));

        private void PermanentPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new PasswordPromptWindow { Owner = this };
            if (prompt.ShowDialog() != true)
                return;
            // The running host turns a permanent password on only when told; the panel does that.
            if (_viewModel.SetPermanentPassword(prompt.Password))
                SettingsPanel.EnablePermanentPasswordAfterSave();
            else
                MessageBox.Show(this, "Не удалось сохранить постоянный пароль.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void IdRelaySettingsButton_Click(object sender, RoutedEventArgs e) => new IdRelaySettingsWindow { Owner = this }.ShowDialog();

        /// <summary>
        /// The full settings dialog. The panel saves its whole form, hidden fields included, so it
        /// reloads after the dialog saves, or its next save would write the old values back.
        /// </summary>
        private void AllSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (new ClientSettingsWindow { Owner = this }.ShowDialog() == true)
                SettingsPanel.LoadSettings();
        }

        private void EditWhitelist()
        {
            var prompt = new TextPromptWindow("Доверенные устройства", "ID устройств, которым разрешено подключаться (через запятую). Пусто: всем.", _viewModel.GetOption("whitelist")) { Owner = this };
            if (prompt.ShowDialog() != true)
                return;
            _viewModel.SetOption("whitelist", string.Join(",", TrustedPeerIds.Parse(prompt.Value)));
            SettingsPanel.RefreshWhitelistCaption();
        }

        private void AddContactButton_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new TextPromptWindow("Новый контакт", "ID устройства", string.Empty) { Owner = this };
            if (prompt.ShowDialog() == true && !_viewModel.AddAddressBookPeer(prompt.Value, string.Empty))
                MessageBox.Show(this, "Не удалось добавить контакт.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RenamePeerButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PeerSessionModel peer)
                return;
            var prompt = new TextPromptWindow("Имя устройства", "Имя для " + PeerSessionModel.FormatPeerId(peer.Id), peer.Alias) { Owner = this };
            if (prompt.ShowDialog() == true)
                _viewModel.SetPeerAlias(peer, prompt.Value);
        }
    }
}
