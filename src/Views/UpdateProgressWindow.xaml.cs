/*
 * Progress window for an update: callers push a title, status, percentage and details, then can
 * reveal a close button when done. Both public methods queue their work on the window's dispatcher
 * with BeginInvoke, so the call returns before the window changes.
 */
using System.Windows;
using System.Windows.Controls;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class UpdateProgressWindow
    {
        public UpdateProgressWindow()
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
        }

        public void SetProgress(string title, string status, double progress, bool indeterminate, string details)
        {
            Dispatcher.BeginInvoke(new System.Action(delegate
            {
                // A blank title falls back to a default, and the window caption mirrors whatever
                // is shown.
                TitleTextBlock.Text = string.IsNullOrWhiteSpace(title) ? "Обновление DalraVio" : title;
                Title = TitleTextBlock.Text;
                StatusTextBlock.Text = string.IsNullOrWhiteSpace(status) ? string.Empty : status;
                DetailsTextBlock.Text = string.IsNullOrWhiteSpace(details) ? string.Empty : details;
                // Blank details are collapsed rather than left as an empty line.
                DetailsTextBlock.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
                ProgressBar.IsIndeterminate = indeterminate;
                // An indeterminate bar keeps its previous value; determinate values are clamped to
                // 0–100, so 140 shows as 100 and -5 as 0.
                if (!indeterminate)
                {
                    if (progress < 0d) progress = 0d;
                    if (progress > 100d) progress = 100d;
                    ProgressBar.Value = progress;
                }
            }));
        }

        public void ShowCloseButton()
        {
            Dispatcher.BeginInvoke(new System.Action(delegate
            {
                CloseButton.Visibility = Visibility.Visible;
            }));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
