using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The main instance's command channel: a named pipe of this Windows session on which a later
    /// start (or any window of this process) asks to show or hide the main window.
    /// </summary>
    internal sealed class MainInstanceCommandService : IDisposable
    {
        internal const string ShowCommand = "show";
        internal const string HideCommand = "hide";
        private static MainInstanceCommandService? _running;
        private readonly Action _showMainWindow;
        private readonly Action _hideMainWindow;
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private Dispatcher? _dispatcher;

        internal MainInstanceCommandService(Action showMainWindow, Action hideMainWindow)
        {
            _showMainWindow = showMainWindow ?? throw new ArgumentNullException(nameof(showMainWindow));
            _hideMainWindow = hideMainWindow ?? throw new ArgumentNullException(nameof(hideMainWindow));
        }

        internal static string PipeName
        {
            get
            {
                using (var process = Process.GetCurrentProcess())
                    return "DalraVio.MainInstance." + process.SessionId;
            }
        }

        /// <summary>
        /// Starts listening; the commands run on the dispatcher of the calling thread.
        /// </summary>
        internal void Start()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _running = this;
            Task.Run(ListenAsync);
        }

        /// <summary>
        /// False for the helper starts that run beside the main instance: the update helper, the
        /// firewall repair and the session routes (a route command followed by an id).
        /// </summary>
        internal static bool TakesMainInstance(string[] args)
        {
            if (Array.Exists(args, arg => string.Equals(arg, "--apply-update", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--repair-firewall", StringComparison.OrdinalIgnoreCase)))
                return false;
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
                return true;
            switch ((args[0] ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "--connect":
                case "--file-transfer":
                case "--view-camera":
                case "--terminal":
                case "--terminal-admin":
                case "--rdp":
                case "--play":
                    return false;
                default:
                    return true;
            }
        }

        internal static void RequestHideMainWindow() => Request(HideCommand);

        internal static void RequestShowMainWindow() => Request(ShowCommand);

        /// <summary>
        /// Runs the command here when this process holds the channel, else sends it to the main
        /// instance.
        /// </summary>
        private static void Request(string command)
        {
            var running = _running;
            if (running is not null)
            {
                running.Dispatch(command);
                return;
            }
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipe.Connect(3000);
                    var bytes = Encoding.UTF8.GetBytes(command);
                    pipe.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception error) when (error is IOException || error is TimeoutException || error is UnauthorizedAccessException)
            {
                WpfClientLog.Info("Main instance command not delivered. command=" + command + ", error=" + error.Message);
            }
        }

        private async Task ListenAsync()
        {
            var buffer = new byte[64];
            while (!_lifetime.IsCancellationRequested)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipe.WaitForConnectionAsync(_lifetime.Token).ConfigureAwait(false);
                        var read = await pipe.ReadAsync(buffer, 0, buffer.Length, _lifetime.Token).ConfigureAwait(false);
                        Dispatch(Encoding.UTF8.GetString(buffer, 0, read).Trim());
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException error)
                {
                    WpfClientLog.Info("Main instance command channel error: " + error.Message);
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        }

        private void Dispatch(string command)
        {
            var action = command == ShowCommand ? _showMainWindow : command == HideCommand ? _hideMainWindow : null;
            if (action is not null)
                _dispatcher?.BeginInvoke(action);
        }

        public void Dispose()
        {
            Interlocked.CompareExchange(ref _running, null, this);
            _lifetime.Cancel();
        }
    }
}
