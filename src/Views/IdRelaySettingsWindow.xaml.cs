/*
 * Lets the user view and edit four client options (the ID, relay and API server addresses and a
 * key) through a settings facade, loading the current values when the window opens and writing all
 * four back when OK is clicked.
 */
using System.Windows;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class IdRelaySettingsWindow : Window
    {
        private readonly IClientSettingsFacade _bridge;

        public IdRelaySettingsWindow()
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
            // Falls back to UnavailableMainWindowBridge when the current application is not an App
            // or has no ClientSettings, so _bridge is never null.
            _bridge = (System.Windows.Application.Current as App)?.ClientSettings ?? new UnavailableMainWindowBridge();
            // Initialize is called before LoadSettings reads any option.
            _bridge.Initialize();
            LoadSettings();
        }

        private void LoadSettings()
        {
            IdServerTextBox.Text = _bridge.GetOption("custom-rendezvous-server");
            RelayServerTextBox.Text = _bridge.GetOption("relay-server");
            ApiServerTextBox.Text = _bridge.GetOption("api-server");
            KeyTextBox.Text = _bridge.GetOption("key");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _bridge.SetOption("custom-rendezvous-server", IdServerTextBox.Text);
            _bridge.SetOption("relay-server", RelayServerTextBox.Text);
            _bridge.SetOption("api-server", ApiServerTextBox.Text);
            _bridge.SetOption("key", KeyTextBox.Text);
            // No validation is done, so empty text boxes are written as they are; setting
            // DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
