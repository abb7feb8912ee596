using System;
using System.Threading;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf;

/// <summary>
/// The entry point. A start that would run the host takes the session's main-instance mutex; when
/// another process holds it, the start asks that one to show its main window (unless it is a --tray
/// start) and ends. Helper starts (update, firewall repair, session routes) run beside it.
/// </summary>
internal static class Program
{
    private const string MainInstanceName = @"Local\DalraVio.MainInstance";
    private static readonly TimeSpan TakeHostWait = TimeSpan.FromSeconds(30);
    private static Mutex? _mainInstance;

    [STAThread]
    internal static int Main(string[] args)
    {
        if (MainInstanceCommandService.TakesMainInstance(args) && !TryTakeMainInstance(HasArgument(args, "--take-host") ? TakeHostWait : TimeSpan.Zero))
        {
            if (!HasArgument(args, "--tray"))
                MainInstanceCommandService.RequestShowMainWindow();
            return 0;
        }
        // App sets its exit code in Environment.ExitCode (--repair-firewall: 0 or 1); Run gives 0.
        new App().Run();
        ReleaseMainInstance();
        return Environment.ExitCode;
    }

    /// <summary>
    /// Releases the main instance at exit, or early so that an elevated --take-host start waiting
    /// on it takes over.
    /// </summary>
    internal static void ReleaseMainInstance()
    {
        var mutex = Interlocked.Exchange(ref _mainInstance, null);
        if (mutex is null)
            return;
        try
        {
            mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not owned by this thread; disposing the handle below still lets the waiter in once
            // the process ends.
        }
        mutex.Dispose();
    }

    private static bool TryTakeMainInstance(TimeSpan wait)
    {
        var mutex = new Mutex(false, MainInstanceName);
        bool owned;
        try
        {
            owned = mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // The previous main instance ended without releasing it: this start owns it now.
            owned = true;
        }
        if (!owned)
        {
            mutex.Dispose();
            return false;
        }
        _mainInstance = mutex;
        return true;
    }

    private static bool HasArgument(string[] args, string value)
        => Array.Exists(args, arg => string.Equals(arg, value, StringComparison.OrdinalIgnoreCase));
}
