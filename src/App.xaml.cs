/*
 * Starts the WPF client process: it sets up logging and unhandled-exception hooks, then either
 * runs a command-line route (apply update, firewall repair, session launch) or takes the normal
 * path. The normal path starts the managed incoming host, a hidden connection manager window, the
 * main window, the tray icon and the instance command service. The host runtime owner is the
 * shared state: its settings drive theme, wake lock and beta diagnostics, and the internal
 * properties expose it to other code. ShutdownMode is explicit, so the process ends through
 * RequestExit, and OnExit then disposes the services in a fixed order.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.Views;
using DalraVio.Session;

namespace DalraVio.Client.Wpf;

public partial class App : Application
{
    /// <summary>
    /// Set only by RequestExit. OnStartup checks it after the take-host await so that no window is
    /// built once exit has begun. ApplyBetaParticipation checks it so diagnostics are not started
    /// during exit.
    /// </summary>
    internal bool IsExitRequested { get; private set; }
    internal bool UsesManagedHost => _managedHostRuntime is not null;
    internal IClientSettingsFacade? ClientSettings => _managedHostRuntime?.ClientSettings;
    /// <summary>
    /// False while no runtime exists, that is, before the host starts, after a failed start, or
    /// after OnExit disposes it.
    /// </summary>
    internal bool HasIncomingSessions => _managedHostRuntime is not null && _managedHostRuntime.IncomingConnectionCount > 0;

    private DalraVio.Client.Wpf.Services.TrayIconService? _trayIconService;
    private DalraVio.Client.Wpf.Services.MainInstanceCommandService? _mainInstanceCommandService;
    private DalraVio.Client.Wpf.Services.UiDispatcherDiagnostics? _uiDiagnostics;
    /// <summary>
    /// Upper bound, counted from when the take-host wait began, on how long main window creation
    /// waits for the reconnect result.
    /// </summary>
    private const int TakeHostMainWindowDeferMilliseconds = 3000;
    private ManagedHostRuntimeOwner? _managedHostRuntime;
    private ConnectionManagerWindow? _managedConnectionManagerWindow;

    /// <summary>
    /// Turning beta off disposes and clears the diagnostics. Turning it on starts them only when no
    /// exit is pending and none are running, so repeated calls with true never create a second
    /// instance.
    /// </summary>
    internal void ApplyBetaParticipation(bool beta)
    {
        WpfClientLog.ApplyBetaParticipation(beta);
        if (!beta)
        {
            _uiDiagnostics?.Dispose();
            _uiDiagnostics = null;
            return;
        }
        if (!IsExitRequested && _uiDiagnostics is null)
            _uiDiagnostics = UiDispatcherDiagnostics.Start(Dispatcher);
    }

    /// <summary>
    /// Hooks and logging are set up before any route so that failures in a route are logged. Each
    /// early route returns before the host starts. The host must be running before any window is
    /// built, because the windows are constructed from its runtime.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        WpfClientLog.Configure(e.Args);
        // Keeps the process alive while only the tray icon and hidden windows exist.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        WpfClientLog.Info("DalraVio WPF client starting. takeHost=" + HasArgument(e.Args, "--take-host") + ", tray=" + HasArgument(e.Args, "--tray"));
        LogPackageVersion();
        if (WpfClientLog.LoggingEnabled)
            ProcessCrashReport.LogRecentAsync();
        var startupPreparation = Stopwatch.StartNew();
        ClientThemeService.Start();
        WindowsFirewallStatusService.StartPortCache();
        WpfClientLog.Info("WPF startup preparation. ms=" + startupPreparation.ElapsedMilliseconds + ", process_age_ms=" + WpfClientLog.ProcessAgeMilliseconds());

        if (DalraVio.Client.Wpf.Services.DalraVioUpdateService.IsApplyUpdateRoute(e.Args))
        {
            // The update route instead lets the process end when its last window closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            DalraVio.Client.Wpf.Services.DalraVioUpdateService.RunApplyUpdateRoute(e.Args);
            return;
        }

        if (HasArgument(e.Args, "--repair-firewall"))
        {
            WpfClientLog.Info("Starting WPF firewall repair route.");
            // Exit code 0 when the ports were opened, 1 otherwise.
            Environment.ExitCode = WindowsFirewallStatusService.TryOpenCurrentProcessPortsIfElevated(showPrompt: true) ? 0 : 1;
            RequestExit();
            return;
        }

        if (ShouldRunSessionCommandRoute(e.Args))
        {
            // If RouteCommandLine declines, for example because the id is blank, startup falls
            // through to the normal client path with this shutdown mode still in effect.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            if (RouteCommandLine(e.Args))
                return;
        }

        // With --take-host, the reconnect grant left by the handing-over process is kept and used
        // to prewarm the encoder. Any other start clears whatever grant an earlier run left
        // behind.
        if (HasArgument(e.Args, "--take-host"))
        {
            WpfClientLog.Info("WPF take-host start keeps the incoming reconnect grant for elevated accept.");
            ManagedWindowsDesktopHost.PrewarmEncoderFromReconnectGrant();
        }
        else
        {
            ConnectionManagerWindow.ClearReconnectGrant();
            WpfClientLog.Info("Cleared stale incoming reconnect grant for a fresh DalraVio client start.");
        }

        Task<bool>? takeHostReconnect = null;
        Stopwatch? takeHostWaitStarted = null;
        HostDesktopWallpaper.WarmInBackground();
        try
        {
            // The host callbacks given here accept any non-null address and otherwise only honor
            // cancellation. Host failures are posted to the dispatcher and logged there.
            var managedHost = new ManagedWindowsDesktopHost(
                address => address != null,
                (_, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    return Task.CompletedTask;
                },
                error => Dispatcher.BeginInvoke(new Action(() =>
                {
                    WpfClientLog.Error("Managed incoming host failed.", error);
                    return;
                })));
            _managedHostRuntime = await ManagedHostRuntimeOwner.StartAsync(managedHost.CreateConfiguration());
            _managedConnectionManagerWindow = new ConnectionManagerWindow(_managedHostRuntime.ConnectionManager);
            if (HasArgument(e.Args, "--take-host"))
            {
                // The wait begins, and is timed from, before the window is started hidden, so the
                // rest of startup counts toward the deferral budget.
                takeHostReconnect = _managedConnectionManagerWindow.BeginTakeHostReconnectWait();
                takeHostWaitStarted = Stopwatch.StartNew();
            }
            _managedConnectionManagerWindow.StartHidden();
            // Failures while binding settings are only logged and startup continues, unlike
            // failures in host start.
            try
            {
                IncomingPeerIdPolicy.Bind(_managedHostRuntime.ClientSettings);
                ClientThemeService.BindSettings(_managedHostRuntime.ClientSettings);
                RunningWakeLockService.Refresh(_managedHostRuntime.ClientSettings);
                ApplyBetaParticipation(IsBetaParticipation(_managedHostRuntime.ClientSettings));
            }
            catch (Exception themeError)
            {
                WpfClientLog.Error("Failed to bind appearance preference.", themeError);
            }
        }
        catch (Exception error)
        {
            // On host start failure, a broken-update recovery runs first. If it reports that it is
            // recovering, startup returns without showing the error box or calling RequestExit.
            WpfClientLog.Error("Managed DalraVio host startup failed.", error);
            var recovering = false;
            try
            {
                recovering = await DalraVio.Client.Wpf.Services.DalraVioUpdateService.TryRecoverBrokenHostUpdateAsync();
            }
            catch (Exception recoveryError)
            {
                WpfClientLog.Error("Host-failure update recovery failed.", recoveryError);
            }
            if (recovering)
                return;
            MessageBox.Show(
                "Не удалось запустить управляемый хост DalraVio." + Environment.NewLine + Environment.NewLine
                + FormatHostStartupError(error),
                "DalraVio",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RequestExit();
            return;
        }

        // The bridge supplies operator names for incoming sessions to the connection manager.
        var managedMainWindowBridge = new ManagedMainWindowBridge(_managedHostRuntime);
        _managedConnectionManagerWindow.SetOperatorResolver(managedMainWindowBridge.ResolveIncomingOperatorName);

        // Awaits only when --take-host started a wait; otherwise this is false and nothing is
        // awaited.
        var takeHostReady = takeHostReconnect is not null && await WaitForTakeHostReconnectAsync(takeHostReconnect, takeHostWaitStarted!);
        if (IsExitRequested)
            return;

        var mainWindow = new MainWindow(
            noUi: false,
            localHostState: new ManagedLocalHostState(_managedHostRuntime),
            mainWindowBridge: managedMainWindowBridge);
        MainWindow = mainWindow;
        _trayIconService = new DalraVio.Client.Wpf.Services.TrayIconService(mainWindow);
        _trayIconService.Show();
        _mainInstanceCommandService = new DalraVio.Client.Wpf.Services.MainInstanceCommandService(
            mainWindow.ShowFromTray,
            mainWindow.HideToTray);
        _mainInstanceCommandService.Start();
        // A pending restore request consumed here overrides both tray-mode branches below.
        var restoreMainWindow = DalraVio.Client.Wpf.Services.DalraVioUpdateService.ConsumePendingShowMainWindowRequest();
        // Example: --take-host with an authorized reconnect stays in the tray, as does --tray
        // without --show-main-window. A timed-out or refused reconnect without --tray, or any
        // pending restore request, shows the window.
        if (takeHostReady && !restoreMainWindow)
        {
            WpfClientLog.Info("DalraVio WPF client started in tray mode after the elevated reconnect was authorized.");
        }
        else
        if (HasArgument(e.Args, "--tray") && !HasArgument(e.Args, "--show-main-window") && !restoreMainWindow)
        {
            WpfClientLog.Info("DalraVio WPF client started in tray mode.");
        }
        else
        {
            mainWindow.ShowFromTray();
        }
        RunningWakeLockService.TryReapply();
        StartDeferredP2PFirewallRepair();
        // Picks up restore requests that arrive after the check above.
        StartPendingShowMainWindowWatcher(mainWindow);
        DalraVio.Client.Wpf.Services.DalraVioUpdateService.StartAutoChecks(mainWindow);
        ManagedWindowsService.TryEnsureInstalledOnce();
        RouteCommandLine(e.Args);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "VSTHRD103:Call async methods when in an async method", Justification = "The elevated handoff waits before switching from tray mode to the main window.")]
    private async Task<bool> WaitForTakeHostReconnectAsync(Task<bool> reconnect, Stopwatch started)
    {
        // Remaining budget. If 1200 ms have already passed this gives 1800 ms; at 3000 ms or more
        // it gives 0, so only a reconnect that has already finished can count.
        var timeout = Math.Max(0, TakeHostMainWindowDeferMilliseconds - (int)started.ElapsedMilliseconds);
        // Checking IsCompleted first skips creating the delay when the result is already
        // available.
        var completed = reconnect.IsCompleted || await Task.WhenAny(reconnect, Task.Delay(timeout)) == reconnect;
        // The wait is ended whether the reconnect finished or timed out.
        _managedConnectionManagerWindow!.EndTakeHostReconnectWait();
        // Result is read only after completion, so it does not block. A timeout yields false.
        var ready = completed && reconnect.Result;
        WpfClientLog.Info("WPF take-host deferred the main window. ms=" + started.ElapsedMilliseconds + ", reconnect=" + (!completed ? "timeout" : ready ? "authorized" : "not-authorized"));
        return ready;
    }

    internal void RequestExit()
    {
        // The flag is set before Shutdown so that code running during shutdown already sees it.
        IsExitRequested = true;
        Shutdown();
    }

    /// <summary>
    /// Releases the hub registration, the settings owner and the main instance
    /// so that an elevated host can take over.
    /// </summary>
    internal void ReleaseHostForElevatedTakeover()
    {
        // Throws when called from any thread other than the dispatcher.
        if (!Dispatcher.CheckAccess())
            throw new InvalidOperationException("Elevated takeover handoff must run on the dispatcher.");
        WpfClientLog.Info("WPF releasing hub registration and settings owner before the elevated host takes the main instance.");
        // Each release has its own try block: a failed hub release still lets the settings owner
        // be released, and the main instance is released in the finally block even if the settings
        // release throws.
        try
        {
            _managedHostRuntime?.ReleaseHubRegistration();
        }
        catch (Exception error)
        {
            WpfClientLog.Error("WPF hub release before elevated takeover failed.", error);
        }
        try
        {
            _managedHostRuntime?.ReleaseSettingsOwner();
        }
        catch (Exception error)
        {
            WpfClientLog.Error("WPF settings owner release before elevated takeover failed.", error);
        }
        finally
        {
            Program.ReleaseMainInstance();
        }
    }

    private static void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WpfClientLog.Error("Unhandled WPF dispatcher exception.", e.Exception);
        // Marking the exception handled keeps the dispatcher and the app running after the error
        // is logged.
        e.Handled = true;
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        var error = e.ExceptionObject as Exception;
        // A thrown object that is not an Exception is wrapped using its string form. When the
        // runtime is terminating, the log is flushed with a 1000 ms limit.
        WpfClientLog.Error("Unhandled process exception.", error ?? new Exception(Convert.ToString(e.ExceptionObject)));
        if (e.IsTerminating)
            WpfClientLog.Flush(1000);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Order: diagnostics, then recording drain, tray, command service, connection window and
        // wake lock. The host runtime comes last because the window was built on its connection
        // manager. Each field is nulled after disposal.
        _uiDiagnostics?.Dispose();
        if (!DalraVioRecording.DrainForShutdown())
            WpfClientLog.Info("Recording finalization exceeded shutdown timeout; partial files retained.");
        if (_trayIconService is not null)
        {
            _trayIconService.Dispose();
            _trayIconService = null;
        }

        if (_mainInstanceCommandService is not null)
        {
            _mainInstanceCommandService.Dispose();
            _mainInstanceCommandService = null;
        }

        if (_managedConnectionManagerWindow is not null)
        {
            _managedConnectionManagerWindow.Close();
            _managedConnectionManagerWindow = null;
        }

        RunningWakeLockService.Release();

        if (_managedHostRuntime is not null)
        {
            _managedHostRuntime.Dispose();
            _managedHostRuntime = null;
        }

        base.OnExit(e);
    }

    private static bool IsBetaParticipation(IClientSettingsFacade? settings)
    {
        try
        {
            // Only "Y", in any letter case, enables beta. Null settings or a read that throws give
            // false.
            return settings is not null && string.Equals(settings.GetOption("allow-beta-update"), "Y", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string FormatHostStartupError(Exception error)
    {
        if (error is null)
            return string.Empty;
        var message = error.Message ?? string.Empty;
        // A message containing "://" is reduced to the exception type name, so no URL reaches the
        // message box. Other messages are cut to 300 characters and prefixed with the type name,
        // for example "IOException: ...".
        if (message.IndexOf("://", StringComparison.Ordinal) >= 0)
            return error.GetType().Name;
        if (message.Length > 300)
            message = message.Substring(0, 300);
        return error.GetType().Name + ": " + message;
    }

    private static void LogPackageVersion()
    {
        try
        {
            var location = typeof(App).Assembly.Location;
            var version = ClientProductInfo.Version;
            WpfClientLog.Info("DalraVio WPF package version: " + version + ", path: " + location);
        }
        catch
        {
            WpfClientLog.Info("DalraVio WPF package version could not be read.");
        }
    }

    /// <summary>
    /// Opens Windows Firewall for this process's ports in the background after
    /// the WPF window is already shown, so the firewall work does not delay the UI.
    /// </summary>
    private static void StartDeferredP2PFirewallRepair()
    {
        // Runs on the thread pool. TryPrepareP2PFirewallOnStartup catches and logs its own errors,
        // so nothing escapes to the unobserved task.
        Task.Run(TryPrepareP2PFirewallOnStartup);
    }

    private static void TryPrepareP2PFirewallOnStartup()
    {
        try
        {
            var result = WindowsFirewallStatusService.TryEnsureCurrentProcessPortsOpen();
            WpfClientLog.Info("WPF startup P2P firewall preflight finished. prepared=" + result);
        }
        catch (Exception error)
        {
            WpfClientLog.Info("WPF startup P2P firewall preflight failed: " + error.Message);
        }
    }

    private static void StartPendingShowMainWindowWatcher(MainWindow mainWindow)
    {
        var attempts = 0;
        // Polls every 500 ms for at most 40 ticks, about 20 seconds, and stops early once a
        // request has been consumed and the window shown.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            attempts++;
            if (DalraVio.Client.Wpf.Services.DalraVioUpdateService.ConsumePendingShowMainWindowRequest())
            {
                WpfClientLog.Info("Consumed delayed DalraVio window restore request.");
                mainWindow.ShowFromTray();
                timer.Stop();
                return;
            }

            if (attempts >= 40)
                timer.Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// Options parsed from the arguments that follow the command and id.
    /// </summary>
    private sealed class RouteOptions
    {
        public string Password { get; set; } = string.Empty;
        public bool ForceRelay { get; set; }
    }

    /// <summary>
    /// Exact, case-insensitive match at any position; a null array gives false.
    /// </summary>
    private static bool HasArgument(string[] args, string value)
    {
        if (args is null)
            return false;
        foreach (var arg in args)
            if (string.Equals(arg, value, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool ShouldRunPortableServiceRoute(string[] args)
        => HasArgument(args, "--portable-service")
           || HasArgument(args, "--elevate")
           || HasArgument(args, "--run-as-system");

    private static bool ShouldRunNoUiConnectionManager(string[] args)
    {
        if (args is null || args.Length == 0)
            return false;
        return string.Equals(args[0], "--cm-no-ui", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs both a command and an id. The command is trimmed and compared case-insensitively
    /// against the same set RouteCommandLine handles.
    /// </summary>
    private static bool ShouldRunSessionCommandRoute(string[] args)
    {
        if (args is null || args.Length < 2)
            return false;
        var command = (args[0] ?? string.Empty).Trim();
        return string.Equals(command, "--connect", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--file-transfer", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--view-camera", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--terminal", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--terminal-admin", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--rdp", StringComparison.OrdinalIgnoreCase)
               || string.Equals(command, "--play", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only when a session was started. --play takes a path or an id, reduces it to
    /// the file name without its extension, and is then handled as --connect; for example
    /// "D:\rec\abc.bin" becomes "abc".
    /// </summary>
    private static bool RouteCommandLine(string[] args)
    {
        if (args is null || args.Length == 0)
            return false;
        var command = (args[0] ?? string.Empty).Trim();
        var id = args.Length > 1 ? (args[1] ?? string.Empty).Trim() : string.Empty;
        if (string.Equals(command, "--play", StringComparison.OrdinalIgnoreCase))
        {
            id = NormalizePlayRemoteId(id);
            command = "--connect";
        }
        if (string.IsNullOrWhiteSpace(id))
            return false;

        // Options start at index 2, after the command and id.
        var options = ParseRouteOptions(args, 2);
        if (string.Equals(command, "--connect", StringComparison.OrdinalIgnoreCase))
        {
            WpfClientLog.Info("Command-line connect route requested.");
            new WpfSessionHost().StartConnection(id, options.Password, options.ForceRelay);
            return true;
        }

        if (string.Equals(command, "--file-transfer", StringComparison.OrdinalIgnoreCase))
        {
            WpfClientLog.Info("Command-line file-transfer route requested.");
            new WpfSessionHost().StartFileTransfer(id, options.Password, options.ForceRelay);
            return true;
        }

        if (string.Equals(command, "--view-camera", StringComparison.OrdinalIgnoreCase))
        {
            WpfClientLog.Info("Command-line view-camera route requested.");
            new WpfSessionHost().StartViewCamera(id, options.Password, options.ForceRelay);
            return true;
        }

        if (string.Equals(command, "--terminal", StringComparison.OrdinalIgnoreCase) || string.Equals(command, "--terminal-admin", StringComparison.OrdinalIgnoreCase))
        {
            WpfClientLog.Info("Command-line terminal route requested.");
            // --terminal-admin passes true for the admin flag; --terminal passes false.
            new WpfSessionHost().StartTerminal(id, string.Equals(command, "--terminal-admin", StringComparison.OrdinalIgnoreCase), options.Password, options.ForceRelay);
            return true;
        }

        if (string.Equals(command, "--rdp", StringComparison.OrdinalIgnoreCase))
        {
            WpfClientLog.Info("Command-line RDP route requested.");
            new WpfSessionHost().StartRdp(id, options.Password, options.ForceRelay);
            return true;
        }

        return false;
    }

    private static RouteOptions ParseRouteOptions(string[] args, int startIndex)
    {
        var options = new RouteOptions();
        if (args is null)
            return options;
        for (var i = startIndex; i < args.Length; i++)
        {
            var value = (args[i] ?? string.Empty).Trim();
            if (value.Length == 0)
                continue;
            if (string.Equals(value, "--relay", StringComparison.OrdinalIgnoreCase))
            {
                options.ForceRelay = true;
                continue;
            }

            // --password consumes the next argument, untrimmed; as the last argument it is
            // ignored, and a later --password overrides an earlier one. Example: "--connect abc
            // --password pw --relay" gives Password "pw" and ForceRelay true.
            if (string.Equals(value, "--password", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                options.Password = args[++i] ?? string.Empty;
        }

        return options;
    }

    private static string NormalizePlayRemoteId(string pathOrId)
    {
        if (string.IsNullOrWhiteSpace(pathOrId))
            return string.Empty;
        try
        {
            // A bare id without a separator or a dot comes back unchanged. If path parsing throws,
            // or gives a blank name, the trimmed input is returned instead.
            var fileId = System.IO.Path.GetFileNameWithoutExtension(pathOrId);
            if (!string.IsNullOrWhiteSpace(fileId))
                return fileId.Trim();
        }
        catch
        {
        }

        return pathOrId.Trim();
    }

}
