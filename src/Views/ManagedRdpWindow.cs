/*
 * Builds a small window in code that drives a ManagedRdpTunnelOwner for one peer. The tunnel
 * starts when the window loads, and a status line mirrors the owner's StatusChanged messages. Once
 * the start succeeds, the RDP client is launched automatically and the button is enabled so the
 * client can be opened again. Any start or launch exception is shown in the status line, and
 * closing the window disposes the owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
    internal sealed class ManagedRdpWindow : Window
    {
        private readonly ManagedRdpTunnelOwner owner;
        private readonly TextBlock status;
        private readonly Button launch;

        internal ManagedRdpWindow(string peerId,string password,bool forceRelay)
        {
            Title = "DalraVio — RDP";
            Width = 520;
            Height = 240;
            MinWidth = 460;
            MinHeight = 220;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            owner = new ManagedRdpTunnelOwner(peerId,password,forceRelay);
            // The text is set through Dispatcher.BeginInvoke, so the update runs on the window's
            // UI thread whichever thread raises StatusChanged.
            owner.StatusChanged += value => Dispatcher.BeginInvoke(new Action(()=>status.Text=value));
            var root = new StackPanel{Margin=new Thickness(28)};
            root.Children.Add(new TextBlock{Text="Управляемый RDP-туннель",FontSize=22,FontWeight=FontWeights.SemiBold});
            status = new TextBlock{Text="Подготовка защищённого канала…",Margin=new Thickness(0,18,0,18),TextWrapping=TextWrapping.Wrap};
            root.Children.Add(status);
            // The button stays disabled until StartAsync succeeds, so the client cannot be
            // launched before the tunnel exists.
            launch = new Button{Content="Открыть новый RDP-клиент",Height=42,IsEnabled=false};
            launch.Click += (_,__) =>
            {
                try{owner.LaunchClient();}
                catch(Exception ex){status.Text=ex.Message;}
            };
            root.Children.Add(launch);
            Content = root;
            // StartAsync catches its own exceptions, which matters because this async lambda is
            // not awaited by anything.
            Loaded += async (_,__) => await StartAsync();
            Closed += (_,__) => owner.Dispose();
        }

        private async System.Threading.Tasks.Task StartAsync()
        {
            try
            {
                await owner.StartAsync();
                launch.IsEnabled=true;
                owner.LaunchClient();
            }
            catch(Exception ex)
            {
                status.Text=ex.Message;
                // The button is enabled only after a successful start, so a failure in the
                // automatic LaunchClient call disables it again.
                launch.IsEnabled=false;
            }
        }
    }
}
