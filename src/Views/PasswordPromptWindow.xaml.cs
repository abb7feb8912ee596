/*
 * Asks for a new permanent password twice. Password returns the entry only after it passes
 * PermanentPasswordText.IsValid and both entries match. Otherwise an inline error is shown and
 * focus moves to the field to correct. Password stays empty unless OK succeeds.
 */
using System.Windows;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class PasswordPromptWindow : Window
    {
        private string _password = string.Empty;

        public PasswordPromptWindow()
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
            Loaded += (_, _) => PasswordInput.Focus();
        }

        public string Password => _password;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier error first, so a stale message does not stay visible after a
            // retry.
            InlineErrorTextBlock.Visibility = Visibility.Collapsed;
            InlineErrorTextBlock.Text = string.Empty;

            var password = PasswordInput.Password;
            var confirmation = ConfirmInput.Password;
            // Validity is checked before matching, so an invalid password gets the validity
            // message even when the two entries differ.
            if (!PermanentPasswordText.IsValid(password))
            {
                ShowInlineError("Введите пароль. Пароль не может состоять только из пробелов.");
                PasswordInput.Focus();
                return;
            }

            if (password != confirmation)
            {
                ShowInlineError("Пароли не совпадают.");
                ConfirmInput.Focus();
                return;
            }

            // _password is set only here, just before DialogResult closes the dialog.
            _password = password;
            DialogResult = true;
        }

        private void ShowInlineError(string message)
        {
            InlineErrorTextBlock.Text = message;
            InlineErrorTextBlock.Visibility = Visibility.Visible;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
