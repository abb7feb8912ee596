using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalraVio.Client.Wpf.Views
{
    /// <summary>
    /// The window standalone viewers open in: one tab per session above the selected session.
    /// The tab strip is the custom chrome the session hides in fullscreen; each session closes
    /// through its own logic and leaves its tab through HostCloseRequested.
    /// </summary>
    internal sealed class ViewerShellWindow : Window
    {
        private readonly StackPanel _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Border _chrome;
        private readonly Button _disconnect = new Button { Content = "Отключить", Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0) };
        private readonly ContentControl _host = new ContentControl();
        private readonly List<RemoteSessionWindow> _sessions = new List<RemoteSessionWindow>();
        private RemoteSessionWindow _selected;
        private bool _routePlaced;
        private bool _closing;

        internal static ViewerShellWindow Current { get; private set; }

        private ViewerShellWindow()
        {
            Title = "DalraVio";
            Width = 1280;
            Height = 800;
            Services.ClientThemeService.Attach(this);
            _disconnect.Click += (_, _) => _selected?.CloseSession();
            var strip = new DockPanel();
            DockPanel.SetDock(_disconnect, Dock.Right);
            strip.Children.Add(_disconnect);
            strip.Children.Add(_tabs);
            _chrome = new Border { Child = strip, Padding = new Thickness(4) };
            var root = new DockPanel();
            DockPanel.SetDock(_chrome, Dock.Top);
            root.Children.Add(_chrome);
            root.Children.Add(_host);
            Content = root;
            Closing += (_, e) =>
            {
                _closing = true;
                foreach (var session in _sessions.ToList()) session.CloseSession();
                // A session that defers its close (an input-block release) keeps the shell open.
                e.Cancel = _sessions.Count != 0;
                _closing = !e.Cancel;
            };
            Closed += (_, _) => { if (Current == this) Current = null; };
        }

        /// <summary>True while a tab menu of the shell covers the session.</summary>
        internal bool OverlaysOpen => _tabs.Children.OfType<Button>().Any(tab => tab.ContextMenu?.IsOpen == true);

        /// <summary>
        /// Adds the session as a new tab of the open shell (a new shell if none) and selects it.
        /// </summary>
        internal static ViewerShellWindow Open(RemoteSessionWindow session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            var shell = Current ??= new ViewerShellWindow();
            shell._sessions.Add(session);
            var close = new MenuItem { Header = "Закрыть вкладку" };
            close.Click += (_, _) => session.CloseSession();
            var tab = new Button { Tag = session, Content = session.SessionTabLabel, Margin = new Thickness(0, 0, 4, 0), ContextMenu = new ContextMenu { Items = { close } } };
            tab.Click += (_, _) => shell.Select(session);
            shell._tabs.Children.Add(tab);
            session.HostCloseRequested += (_, _) => shell.Remove(session);
            session.BindTabHost(shell);
            shell.Select(session);
            if (!shell.IsVisible) shell.Show();
            return shell;
        }

        internal void NotifySessionCaptionChanged(RemoteSessionWindow session)
        {
            var tab = TabOf(session);
            if (tab != null) tab.Content = session.SessionTabLabel;
            if (session == _selected) Title = string.IsNullOrWhiteSpace(session.SessionTitle) ? "DalraVio" : session.SessionTitle;
        }

        internal void SetCustomChromeVisible(bool visible)
        {
            _chrome.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// While the session toolbar is hidden as too small, the tab strip offers its disconnect.
        /// </summary>
        internal void SetToolbarTooSmall(bool tooSmall)
        {
            _disconnect.Visibility = tooSmall ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void CoverCurrentMonitor()
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            RemoteSessionWindow.FillWindowToCurrentMonitor(this);
            Topmost = true;
        }

        internal void UncoverMonitor(WindowState state, Rect bounds, ResizeMode resizeMode)
        {
            Topmost = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = resizeMode;
            // Bounds first: a maximized window keeps them as its restore bounds.
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            WindowState = state == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        }

        /// <summary>Brings the shell forward once, when its first session connects.</summary>
        internal void ApplyRoutePlacement()
        {
            if (_routePlaced) return;
            _routePlaced = true;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private void Select(RemoteSessionWindow session)
        {
            _selected = session;
            _host.Content = session;
            foreach (var other in _sessions) other.SetSelectedInHost(other == session);
            NotifySessionCaptionChanged(session);
            _disconnect.Visibility = session.IsToolbarTooSmall ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Remove(RemoteSessionWindow session)
        {
            if (!_sessions.Remove(session)) return;
            _tabs.Children.Remove(TabOf(session));
            if (_sessions.Count == 0)
            {
                _host.Content = null;
                if (!_closing) Close();
                return;
            }
            if (session == _selected) Select(_sessions[_sessions.Count - 1]);
        }

        private Button TabOf(RemoteSessionWindow session) =>
            _tabs.Children.OfType<Button>().FirstOrDefault(tab => tab.Tag == session);
    }
}
