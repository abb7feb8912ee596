using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DalraVio.Client.Wpf.ViewModels;
using DalraVio.Client.Wpf.Views;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The notification-area icon: opens the main window, refreshes the one-time password and
    /// exits.
    /// </summary>
    internal sealed class TrayIconService : IDisposable
    {
        private readonly NotifyIcon _icon;

        internal TrayIconService(MainWindow mainWindow)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть DalraVio", null, (_, _) => mainWindow.ShowFromTray());
            menu.Items.Add("Обновить одноразовый пароль", null, (_, _) => (mainWindow.DataContext as MainWindowViewModel)?.RefreshPasswordFromTray());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выход", null, (_, _) => (System.Windows.Application.Current as App)?.RequestExit());
            _icon = new NotifyIcon { Text = "DalraVio", Icon = ProgramIcon(), ContextMenuStrip = menu };
            _icon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    mainWindow.ShowFromTray();
            };
        }

        internal void Show() => _icon.Visible = true;

        public void Dispose()
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Dispose();
        }

        private static Icon ProgramIcon()
        {
            using (var process = Process.GetCurrentProcess())
                return Icon.ExtractAssociatedIcon(process.MainModule.FileName) ?? SystemIcons.Application;
        }
    }
}
