using DalraVio.Client.Wpf.Infrastructure;

namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One incoming session in the connection manager. The permission check boxes and the action
    /// buttons bind to it; Id is the bridge's connection number.
    /// </summary>
    public sealed class IncomingConnectionModel : ObservableObject
    {
        private string _operatorName;
        private string _peerId;
        private string _routeText;
        private bool _keyboard, _clipboard, _audio, _file, _restart;
        private bool _canElevate, _showElevation, _fromSwitch, _inVoiceCall, _incomingVoiceCall;
        private bool _authorized, _disconnected;

        public int Id { get; set; }
        public string Name { get; set; }
        public string Avatar { get; set; }
        public bool IsFileTransfer { get; set; }
        public bool IsViewCamera { get; set; }
        public bool IsTerminal { get; set; }
        public string PortForward { get; set; }
        public bool Recording { get; set; }
        public bool BlockInput { get; set; }
        public bool AuthorizedByPassword { get; set; }
        public bool PasswordElevationRequested { get; set; }
        public bool AcceptedWithElevation { get; set; }

        public string OperatorName { get { return _operatorName; } set { SetProperty(ref _operatorName, value); } }
        public string PeerId { get { return _peerId; } set { SetProperty(ref _peerId, value); } }
        public string RouteText { get { return _routeText; } private set { SetProperty(ref _routeText, value); } }
        public bool Keyboard { get { return _keyboard; } set { SetProperty(ref _keyboard, value); } }
        public bool Clipboard { get { return _clipboard; } set { SetProperty(ref _clipboard, value); } }
        public bool Audio { get { return _audio; } set { SetProperty(ref _audio, value); } }
        public bool File { get { return _file; } set { SetProperty(ref _file, value); } }
        public bool Restart { get { return _restart; } set { SetProperty(ref _restart, value); } }
        public bool CanElevate { get { return _canElevate; } set { SetProperty(ref _canElevate, value); } }
        public bool ShowElevation { get { return _showElevation; } set { SetProperty(ref _showElevation, value); } }
        public bool FromSwitch { get { return _fromSwitch; } set { SetProperty(ref _fromSwitch, value); } }
        public bool InVoiceCall { get { return _inVoiceCall; } set { SetProperty(ref _inVoiceCall, value); } }
        public bool IncomingVoiceCall { get { return _incomingVoiceCall; } set { SetProperty(ref _incomingVoiceCall, value); } }
        public bool Authorized { get { return _authorized; } set { if (SetProperty(ref _authorized, value)) OnPropertyChanged("CanAuthorize"); } }
        public bool Disconnected { get { return _disconnected; } set { if (SetProperty(ref _disconnected, value)) OnPropertyChanged("CanAuthorize"); } }

        /// <summary>
        /// A live connection that still waits for the local user's approval.
        /// </summary>
        public bool CanAuthorize { get { return !Authorized && !Disconnected; } }

        /// <summary>
        /// The route name, with the relay address when the session goes through one.
        /// </summary>
        public void ApplyRoute(string route, string relayAddress)
        {
            string name = (route ?? string.Empty).Trim();
            RouteText = string.IsNullOrWhiteSpace(relayAddress) ? name : name + " (" + relayAddress.Trim() + ")";
        }

        /// <summary>
        /// Re-raises the fields that describe who is connecting, after a bulk update from an event.
        /// </summary>
        public void NotifyDisplayFields()
        {
            OnPropertyChanged("OperatorName");
            OnPropertyChanged("PeerId");
            OnPropertyChanged("RouteText");
        }

        /// <summary>
        /// Re-raises the fields that decide which action buttons are shown.
        /// </summary>
        public void NotifyActionFields()
        {
            OnPropertyChanged("CanAuthorize");
            OnPropertyChanged("CanElevate");
            OnPropertyChanged("ShowElevation");
            OnPropertyChanged("FromSwitch");
            OnPropertyChanged("InVoiceCall");
            OnPropertyChanged("IncomingVoiceCall");
        }
    }
}
