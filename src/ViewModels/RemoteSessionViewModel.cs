/*
 * Holds the state of one remote control session window: the title built from the peer id and peer
 * name, the text of the connecting dialog, the list of remote displays with the current one
 * marked, chat messages, and view, quality and keyboard mode strings. Setting CurrentDisplayIndex
 * and calling SetDisplays both keep IsCurrent in sync across the display list, and UpdatePeerInfo
 * rebuilds the title and PeerLabel from the user and host names.
 */
using System.Collections.ObjectModel;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Models;

namespace DalraVio.Client.Wpf.ViewModels
{
    public sealed class RemoteSessionViewModel : ObservableObject
    {
        private string _remoteId;
        private string _peerLabel;
        private string _title;
        private string _dialogTitle;
        private string _dialogText;
        private string _viewStyle;
        private string _imageQuality;
        private string _keyboardMode;
        private int _currentDisplayIndex;

        /// <summary>
        /// Starts with a title built without a peer label, a connecting dialog, empty collections,
        /// and default modes "shrink", "balanced" and "legacy".
        /// </summary>
        public RemoteSessionViewModel(string remoteId)
        {
            RemoteId = remoteId;
            Title = ViewerTitle(remoteId, string.Empty);
            DialogTitle = "Подключение...";
            DialogText = "Ожидание подтверждения на удалённом компьютере.";
            Displays = new ObservableCollection<RemoteDisplayModel>();
            ChatMessages = new ObservableCollection<ChatMessageModel>();
            ViewStyle = "shrink";
            ImageQuality = "balanced";
            KeyboardMode = "legacy";
            CurrentDisplayIndex = 0;
        }

        public string RemoteId
        {
            get { return _remoteId; }
            set { SetProperty(ref _remoteId, value, "RemoteId"); }
        }

        /// <summary>
        /// Set only by UpdatePeerInfo, and holds the trimmed hostname, else the trimmed username,
        /// else an empty string.
        /// </summary>
        public string PeerLabel
        {
            get { return _peerLabel; }
            private set { SetProperty(ref _peerLabel, value, "PeerLabel"); }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value, "Title"); }
        }

        public string DialogTitle
        {
            get { return _dialogTitle; }
            set { SetProperty(ref _dialogTitle, value, "DialogTitle"); }
        }

        public string DialogText
        {
            get { return _dialogText; }
            set { SetProperty(ref _dialogText, value, "DialogText"); }
        }

        /// <summary>
        /// Replaced in content by SetDisplays, never reassigned, so bindings to the collection stay
        /// valid.
        /// </summary>
        public ObservableCollection<RemoteDisplayModel> Displays { get; private set; }
        public ObservableCollection<ChatMessageModel> ChatMessages { get; private set; }

        public string ViewStyle
        {
            get { return _viewStyle; }
            set { SetProperty(ref _viewStyle, value, "ViewStyle"); }
        }

        public string ImageQuality
        {
            get { return _imageQuality; }
            set { SetProperty(ref _imageQuality, value, "ImageQuality"); }
        }

        public string KeyboardMode
        {
            get { return _keyboardMode; }
            set { SetProperty(ref _keyboardMode, value, "KeyboardMode"); }
        }

        public int CurrentDisplayIndex
        {
            get { return _currentDisplayIndex; }
            set
            {
                // The IsCurrent loop runs only when SetProperty returns true, so assigning an
                // unchanged index leaves the flags alone.
                if (!SetProperty(ref _currentDisplayIndex, value, "CurrentDisplayIndex"))
                {
                    return;
                }

                foreach (RemoteDisplayModel display in Displays)
                {
                    // Exactly the displays whose DisplayIndex equals the new value are marked
                    // current, and every other display is unmarked.
                    display.IsCurrent = display.DisplayIndex == value;
                }
            }
        }

        public void SetDisplays(RemoteDisplayModel[] displays)
        {
            Displays.Clear();
            if (displays != null)
            {
                foreach (RemoteDisplayModel display in displays)
                {
                    // Each incoming display is flagged against the current index before it is
                    // added, since the CurrentDisplayIndex setter is not invoked here.
                    display.IsCurrent = display.DisplayIndex == CurrentDisplayIndex;
                    Displays.Add(display);
                }
            }

            // A null or empty input still leaves one entry: a placeholder "Monitor 1" at index 0
            // that is marked current, with the index reset to 0.
            if (Displays.Count == 0)
            {
                Displays.Add(new RemoteDisplayModel
                {
                    DisplayIndex = 0,
                    Name = "Monitor 1",
                    Online = true,
                    IsCurrent = true
                });
                CurrentDisplayIndex = 0;
            }
        }

        public void UpdatePeerInfo(string username, string hostname)
        {
            string label = string.Empty;
            // The title label prefers "user@host" when both names are present, otherwise whichever
            // one is non-blank. For example, username " user " and hostname "host" give
            // "user@host".
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(hostname))
            {
                label = username.Trim() + "@" + hostname.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(hostname))
            {
                label = hostname.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(username))
            {
                label = username.Trim();
            }

            Title = ViewerTitle(RemoteId, label);

            // PeerLabel uses a different preference than the title, the hostname alone before the
            // username, so with both names present it is "host" rather than "user@host".
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                PeerLabel = hostname.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(username))
            {
                PeerLabel = username.Trim();
            }
            else
            {
                PeerLabel = string.Empty;
            }
        }

        /// <summary>
        /// Builds one of four titles: "label (id) — Сеанс управления", "id — ...", "label — ..." or
        /// just "Сеанс управления", depending on which of the label and the formatted id are
        /// non-blank.
        /// </summary>
        private static string ViewerTitle(string remoteId, string label)
        {
            string formatted = PeerSessionModel.FormatPeerId(remoteId);
            if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(formatted))
            {
                return label.Trim() + " (" + formatted + ") — Сеанс управления";
            }

            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted + " — Сеанс управления";
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                return label.Trim() + " — Сеанс управления";
            }

            return "Сеанс управления";
        }
    }
}
