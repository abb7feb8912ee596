/*
 * Shows a modal notice that a peer is offline, naming the peer when one is given. The notice is
 * centred over an owner window when there is one, and over the screen otherwise. The window's
 * frame is rounded once its native handle exists, and dragging its header moves it.
 */
using System.Windows;
using System.Windows.Input;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class PeerOfflineNoticeWindow : Window
    {
        public PeerOfflineNoticeWindow()
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
            // ApplyRoundedFrame is deferred to SourceInitialized, when the window's native handle
            // exists.
            SourceInitialized += (_, _) => ClientThemeService.ApplyRoundedFrame(this);
        }

        internal static void Show(Window? owner, string peer)
        {
            var window = new PeerOfflineNoticeWindow();
            window.ApplyPeer(peer);
            // The ReferenceEquals check keeps a window from being set as its own owner, which WPF
            // rejects.
            if (owner is not null && !ReferenceEquals(owner, window))
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            window.ShowDialog();
        }

        private void ApplyPeer(string? peer)
        {
            // A null or blank peer collapses the text; for example, "  abc " is shown as "abc".
            var normalized = string.IsNullOrWhiteSpace(peer) ? string.Empty : peer.Trim();
            PeerText.Text = normalized;
            PeerText.Visibility = normalized.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
