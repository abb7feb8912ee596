/*
 * Asks how to elevate, either by remote approval or by an administrator logon. The caller reads
 * UseLogon, Username and Password after DialogResult is true. OK is refused while the logon option
 * lacks a name or a password.
 */
using System.Windows;

namespace DalraVio.Client.Wpf.Views
{
  public partial class ElevationRequestWindow : Window
  {
    public ElevationRequestWindow()
    {
      InitializeComponent();
      Services.ClientThemeService.Attach(this);

      Loaded += (_, __) => { RemoteApprovalRadio.Focus(); };
    }

    public bool UseLogon
    {
      get { return CredentialsRadio.IsChecked == true; }
    }

    public string Username
    {
      // Trimmed here, so a name of only spaces counts as empty in the OK check; the password is
      // returned as typed.
      get { return UsernameInput.Text.Trim(); }
    }

    public string Password
    {
      get { return PasswordInput.Password; }
    }

    private void ElevationModeRadio_Checked(object sender, RoutedEventArgs e)
    {
      // Checked can fire during InitializeComponent before the panel field is assigned.
      if (CredentialsPanel == null)
      {
        return;
      }

      CredentialsPanel.IsEnabled = UseLogon;
      if (UseLogon)
      {
        UsernameInput.Focus();
      }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      if (UseLogon && (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password)))
      {
        MessageBox.Show(this, "Введите имя пользователя и пароль администратора.", "DalraVio", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        return;
      }

      DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
    }
  }
}
