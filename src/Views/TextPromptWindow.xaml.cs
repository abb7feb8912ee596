/*
 * Modal prompt with one editable text value: the caller reads Value after the dialog closes, with
 * OK setting DialogResult true and Cancel false. A null initial value shows as empty, and on load
 * the whole text is selected so typing replaces it.
 */
using DalraVio.Client.Wpf.Services;
using System.Windows;
using System.Windows.Controls;

namespace DalraVio.Client.Wpf.Views
{
    public partial class TextPromptWindow
    {
        public TextPromptWindow(string title, string prompt, string initialValue)
        {
            InitializeComponent();
            DalraVio.Client.Wpf.Services.ClientThemeService.Attach(this);
            Title = title;
            PromptTextBlock.Text = prompt;
            ValueTextBox.Text = initialValue ?? string.Empty;
            Loaded += delegate
            {
                ValueTextBox.Focus();
                ValueTextBox.SelectAll();
            };
        }

        public string Value
        {
            // Reads the box live, so it returns the edited text even after Cancel.
            get { return ValueTextBox.Text; }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
