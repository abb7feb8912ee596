using System.Windows;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionHostWindow : Window
    {
        public RemoteSessionHostWindow(RemoteSessionWindow session)
        {
            InitializeComponent();
            ClientThemeService.Attach(this);
            Session = session;
            SessionHost.Content = session;
            // Binds with hostSelectsSession:false, so this window only hosts the session.
            session.BindHost(this,hostSelectsSession:false);
            // Uses "DalraVio" when the session title is blank.
            Title = string.IsNullOrWhiteSpace(session.SessionTitle) ? "DalraVio" : session.SessionTitle;
        }

        internal RemoteSessionWindow Session { get; private set; }
    }
}
