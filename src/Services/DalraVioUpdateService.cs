/*
 * Checks an update feed, downloads a newer MSI installer and hands the install to a copy of the
 * running executable, which it starts as a separate helper process. In the client,
 * CheckAndUpdateAsync or TryRecoverBrokenHostUpdateAsync reads the feed and picks a channel. It
 * then validates the package URL, downloads and checks the file, snapshots the install folder and
 * shortcuts, starts the helper with --apply-update and shuts down. In the helper,
 * RunApplyUpdateRoute waits for the old process to exit and runs msiexec, repairing if the
 * executable is missing. On failure it restores the snapshot, and in every outcome that leaves the
 * executable in place it relaunches the client. The two processes pass data by argument position
 * after --apply-update and by a flag file in local application data, which the relaunched client
 * consumes. The static _isChecking flag makes any check or recovery that starts while another is
 * running return at once.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Views;
using DalraVio.InstallPolicy;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// All state is static and is shared by the timer ticks, manual checks and host-failure
    /// recovery within one process.
    /// </summary>
    internal static class DalraVioUpdateService
    {
        /// <summary>
        /// Feed that GetLatestUpdateAsync reads as JSON on every check, with a 20-second client
        /// timeout.
        /// </summary>
        private static readonly string UpdateEndpoint = "https://updates.example:1347/api/v1/dalravio/latest";
        /// <summary>
        /// ValidateUpdateSource requires a package URL's host to equal this value, ignoring case,
        /// so a feed entry pointing anywhere else fails before a download starts.
        /// </summary>
        private const string UpdatePackageHost = "packages.example";
        /// <summary>
        /// Marker for the helper route; the MSI path, target executable, process id and recovery
        /// folder follow it at offsets 1 to 4, in the order StartDetachedUpdateHelper writes them.
        /// </summary>
        private const string ApplyUpdateArgument = "--apply-update";
        /// <summary>
        /// Only the existence of this file matters: it is written before handing off or
        /// relaunching, and ConsumePendingShowMainWindowRequest deletes it.
        /// </summary>
        private const string PendingShowMainWindowFileName = "show-main-window-after-update.flag";
        private const string RecoveryDirectoryName = "recovery";
        private const string RecoveryFilesDirectoryName = "files";
        private const string RecoveryShortcutsDirectoryName = "shortcuts";
        /// <summary>
        /// WaitForProcessExitAsync polls for up to 30 seconds before it forces the old client to
        /// stop.
        /// </summary>
        private const int UpdateExitGraceMilliseconds = 30000;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes; any downloaded file shorter than this is rejected before
        /// its header is read.
        /// </summary>
        private const long MinimumMsiSizeBytes = 1024 * 1024;
        /// <summary>
        /// ValidateDownloadedInstaller compares the first eight bytes of the download against this
        /// table, byte by byte.
        /// </summary>
        private static readonly byte[] MsiCompoundHeader = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// Default timer interval; ApplyAutoCheckInterval switches between this and
        /// ForcedUpdateInterval after each feed read.
        /// </summary>
        private static readonly TimeSpan IdleUpdateInterval = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Used while the last feed read had forceClientUpdate set, so automatic checks repeat
        /// every 2 minutes instead of every 30.
        /// </summary>
        private static readonly TimeSpan ForcedUpdateInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Guards only the one-time setup in StartAutoChecks.
        /// </summary>
        private static readonly object Sync = new object();
        private static DispatcherTimer _timer;
        /// <summary>
        /// Set for the whole of a check or recovery and cleared in its finally block; a call that
        /// finds it set returns without doing anything.
        /// </summary>
        private static bool _isChecking;
        private static bool _started;
        /// <summary>
        /// Holds the forceClientUpdate value from the most recent feed read, including reads made
        /// during recovery.
        /// </summary>
        private static bool _forceClientUpdate;

        /// <summary>
        /// ChannelEmpty is true when the feed gave no version or no URL for the channel; Version
        /// and Url are then empty strings.
        /// </summary>
        private sealed class UpdateInfo
        {
            public UpdateInfo(string version, string url, string channel, bool channelEmpty)
            {
                Version = version;
                Url = url;
                Channel = channel;
                ChannelEmpty = channelEmpty;
            }

            public string Version { get; private set; }
            public string Url { get; private set; }
            public string Channel { get; private set; }
            public bool ChannelEmpty { get; private set; }
        }

        /// <summary>
        /// Matches the marker anywhere in args, ignoring case; null args give false.
        /// </summary>
        public static bool IsApplyUpdateRoute(string[] args)
        {
            return HasArgument(args, ApplyUpdateArgument);
        }

        /// <summary>
        /// Entry point for the helper process: the progress window becomes the main window, and
        /// ApplyUpdateFromHelperAsync is started without being awaited, so this returns at once and
        /// that method handles its own errors.
        /// </summary>
        public static void RunApplyUpdateRoute(string[] args)
        {
            UpdateProgressWindow window = new UpdateProgressWindow();
            Application.Current.MainWindow = window;
            window.Show();
            window.SetProgress("Обновление DalraVio", "Подготовка установки обновления.", 0, true, string.Empty);
            ApplyUpdateFromHelperAsync(window, args);
        }

        /// <summary>
        /// Deleting the flag makes the request one-shot: the first call after a handoff returns
        /// true and later calls return false. Any I/O error is logged and treated as no request.
        /// </summary>
        public static bool ConsumePendingShowMainWindowRequest()
        {
            try
            {
                string path = GetPendingShowMainWindowPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to consume pending DalraVio window restore request: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Only the first call creates the timer; later calls skip setup, so timer ticks always use
        /// the first owner passed in.
        /// </summary>
        public static void StartAutoChecks(Window owner)
        {
            lock (Sync)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                _timer = new DispatcherTimer();
                _timer.Interval = IdleUpdateInterval;
                _timer.Tick += delegate { CheckAndUpdateAsync(owner, false); };
                _timer.Start();
            }

            // Queues one extra check at ApplicationIdle priority, so the first check runs when the
            // dispatcher is idle rather than waiting a full interval.
            owner.Dispatcher.BeginInvoke(new Action(delegate { CheckAndUpdateAsync(owner, false); }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// A manual check shows the progress window from the start and reports each no-update
        /// outcome in it; it is also not deferred by active sessions.
        /// </summary>
        public static void CheckNow(Window owner)
        {
            CheckAndUpdateAsync(owner, true);
        }

        /// <summary>
        /// Used when the host fails to start. It always considers the beta channel, uses no owner
        /// window and skips the settings and session checks. It returns true only after the helper
        /// has been started and Shutdown requested; when busy, when nothing newer is found, or on
        /// any error it returns false.
        /// </summary>
        public static async Task<bool> TryRecoverBrokenHostUpdateAsync()
        {
            if (_isChecking)
            {
                return false;
            }

            _isChecking = true;
            UpdateProgressWindow window = null;
            try
            {
                UpdateInfo update = await GetLatestUpdateAsync(true);
                if (update == null || update.ChannelEmpty || !IsNewerVersion(update.Version, GetCurrentVersion()))
                {
                    WpfClientLog.Info("Host-failure recovery found no newer installer.");
                    return false;
                }

                // Throws for a bad package URL before any window is shown, so the catch below
                // finds window still null.
                ValidateUpdateSource(update);
                window = CreateWindow(null);
                window.Show();
                window.SetProgress("Обновление DalraVio", "Хост не запустился. Загружается версия " + update.Version + ".", 0, false, string.Empty);
                string msiPath = await DownloadUpdateAsync(update, window);
                window.SetProgress("Обновление DalraVio", "Запускается установка обновления.", 100, true, string.Empty);
                StartDetachedUpdateHelper(msiPath);
                // The helper waits for this process id to exit before it runs msiexec.
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception error)
            {
                WpfClientLog.Error("Host-failure update recovery failed.", error);
                if (window != null)
                {
                    // Closing is wrapped so that an error while closing cannot escape the catch
                    // block; the method still returns false.
                    try { window.Close(); } catch { }
                }
                return false;
            }
            finally
            {
                _isChecking = false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it: every exception is caught here and either logged
        /// or shown in the window.
        /// </summary>
        private static async void CheckAndUpdateAsync(Window owner, bool manual)
        {
            if (_isChecking)
            {
                return;
            }

            _isChecking = true;
            UpdateProgressWindow window = null;
            try
            {
                // Returns inside the try block, so the finally still clears _isChecking.
                if (!ShouldCheckUpdates())
                {
                    return;
                }

                if (manual)
                {
                    window = CreateWindow(owner);
                    window.SetProgress("Проверка обновлений", AllowBetaUpdates() ? "Проверяется канал бета." : "Проверяется канал стабильных обновлений.", 0, true, string.Empty);
                    window.Show();
                }

                UpdateInfo update = await GetLatestUpdateAsync();
                // The interval is updated after every successful feed read, even one that is then
                // deferred or finds nothing new.
                ApplyAutoCheckInterval();
                // Only automatic checks are deferred while a session is active; a manual check
                // goes ahead.
                if (!manual && HasActiveSession())
                {
                    WpfClientLog.Info("Deferring automatic update while a session is active.");
                    return;
                }

                if (update == null)
                {
                    if (manual && window != null)
                    {
                        window.SetProgress("Проверка обновлений", "Фид обновлений пуст или недоступен.", 100, false, string.Empty);
                        window.ShowCloseButton();
                    }
                    return;
                }
                if (update.ChannelEmpty)
                {
                    if (manual && window != null)
                    {
                        window.SetProgress("Проверка обновлений", "Канал " + update.Channel + ": в фиде нет пакета обновления.", 100, false, string.Empty);
                        window.ShowCloseButton();
                    }
                    return;
                }

                // A version that is equal, older or cannot be parsed all count as not newer.
                if (!IsNewerVersion(update.Version, GetCurrentVersion()))
                {
                    if (manual && window != null)
                    {
                        window.SetProgress("Проверка обновлений", "Канал " + update.Channel + ": новых обновлений нет (" + update.Version + ").", 100, false, string.Empty);
                        window.ShowCloseButton();
                    }
                    return;
                }

                // Throws InvalidOperationException for a bad URL; the catch shows its message
                // through FormatUpdateError.
                ValidateUpdateSource(update);

                // An automatic check first shows a window here, once a download is certain.
                if (window == null)
                {
                    window = CreateWindow(owner);
                    window.Show();
                }

                window.SetProgress("Обновление DalraVio", "Загружается версия " + update.Version + ".", 0, false, string.Empty);
                string msiPath = await DownloadUpdateAsync(update, window);
                window.SetProgress("Обновление DalraVio", "Запускается установка обновления.", 100, true, string.Empty);
                StartDetachedUpdateHelper(msiPath);
                Application.Current.Shutdown();
            }
            catch (Exception error)
            {
                WpfClientLog.Error("WPF update failed.", error);
                // Failures in automatic checks before any window exists are only logged, with no
                // window shown.
                if (window == null && manual)
                {
                    window = CreateWindow(owner);
                    window.Show();
                }
                if (window != null)
                {
                    // The third text argument gets the filtered error from FormatUpdateError, not
                    // the raw exception message.
                    window.SetProgress("Обновление DalraVio", "Не удалось выполнить обновление.", 0, false, FormatUpdateError(error));
                    window.ShowCloseButton();
                }
            }
            finally
            {
                _isChecking = false;
            }
        }

        /// <summary>
        /// Returns false only when the app runs under the managed host and enable-check-update
        /// equals "N", ignoring case; a missing option or a read error lets checks proceed.
        /// </summary>
        private static bool ShouldCheckUpdates()
        {
            try
            {
                App app = Application.Current as App;
                if (app != null && app.UsesManagedHost && app.ClientSettings != null && string.Equals(app.ClientSettings.GetOption("enable-check-update"), "N", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to read update-check option: " + error.Message);
            }

            return true;
        }

        /// <summary>
        /// A busy outgoing session or any incoming session counts as active; if reading this state
        /// fails, the method reports not active and the update may go ahead.
        /// </summary>
        private static bool HasActiveSession()
        {
            try
            {
                if (WpfSessionHost.HasBusyOutgoingSession())
                {
                    return true;
                }

                App app = Application.Current as App;
                return app != null && app.HasIncomingSessions;
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to read session-busy state: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// _timer is null unless StartAutoChecks has run, for example when only recovery or a
        /// manual check was used.
        /// </summary>
        private static void ApplyAutoCheckInterval()
        {
            if (_timer == null)
            {
                return;
            }

            TimeSpan desired = _forceClientUpdate ? ForcedUpdateInterval : IdleUpdateInterval;
            if (_timer.Interval != desired)
            {
                _timer.Interval = desired;
            }
        }

        /// <summary>
        /// Beta is allowed only under the managed host with allow-beta-update equal to "Y",
        /// ignoring case; every other case, including errors, gives stable only.
        /// </summary>
        private static bool AllowBetaUpdates()
        {
            try
            {
                App app = Application.Current as App;
                if (app != null && app.UsesManagedHost && app.ClientSettings != null)
                {
                    return string.Equals(app.ClientSettings.GetOption("allow-beta-update"), "Y", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to read beta-update option: " + error.Message);
            }

            return false;
        }

        /// <summary>
        /// The owner is set only when it is visible; otherwise the window has no owner.
        /// </summary>
        private static UpdateProgressWindow CreateWindow(Window owner)
        {
            UpdateProgressWindow window = new UpdateProgressWindow();
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            return window;
        }

        /// <summary>
        /// Throws on network or HTTP failure instead of returning null; when recovery is true, the
        /// beta channel is considered whatever the settings say.
        /// </summary>
        private static async Task<UpdateInfo> GetLatestUpdateAsync(bool recovery = false)
        {
            // Sets the process-wide protocol setting again before each feed request.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls |
                System.Net.SecurityProtocolType.Tls11 |
                System.Net.SecurityProtocolType.Tls12;

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                string json = await client.GetStringAsync(UpdateEndpoint);
                // Stored before a channel is chosen, so the interval change applies even when the
                // chosen channel is empty.
                _forceClientUpdate = JsonValueReader.GetBool(json, "forceClientUpdate");
                string stableVersion = JsonValueReader.GetString(json, "version");
                string stableUrl = JsonValueReader.GetString(json, "url");
                string betaVersion = JsonValueReader.GetString(json, "betaVersion");
                string betaUrl = JsonValueReader.GetString(json, "betaUrl");
                // SelectFeedUpdate always returns an object, so update.Channel in the log line
                // below is always set.
                UpdateInfo update = SelectFeedUpdate(AllowBetaUpdates() || recovery, stableVersion, stableUrl, betaVersion, betaUrl);
                WpfClientLog.Info((recovery ? "Host-failure recovery " : "") + "Update feed channel=" + update.Channel + " version='" + (update.Version ?? string.Empty) + "' url='" + (update.Url ?? string.Empty) + "' stableVersion='" + (stableVersion ?? string.Empty) + "' betaVersion='" + (betaVersion ?? string.Empty) + "' forceClientUpdate=" + _forceClientUpdate);
                return update;
            }
        }

        /// <summary>
        /// The file goes to a fixed temp folder and is named by the sanitized version, so
        /// FileMode.Create overwrites an earlier download of the same version.
        /// </summary>
        private static async Task<string> DownloadUpdateAsync(UpdateInfo update, UpdateProgressWindow window)
        {
            string folder = Path.Combine(Path.GetTempPath(), "DalraVioUpdate");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "DalraVio-Setup-" + SanitizeFileName(update.Version) + ".msi");

            using (HttpClient client = new HttpClient())
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // 128 KB chunks and progress can be reported while it downloads.
                using (HttpResponseMessage response = await client.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        long received = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            received += read;
                            // Example: 3,145,728 of 12,582,912 bytes gives 25 percent with the
                            // detail "3.0 MB" against "12.0 MB".
                            if (total.HasValue && total.Value > 0)
                            {
                                double percent = received * 100.0 / total.Value;
                                window.SetProgress("Обновление DalraVio", "Загружается версия " + update.Version + ".", percent, false, FormatBytes(received) + " из " + FormatBytes(total.Value));
                            }
                            else
                            {
                                // With no Content-Length, or one of zero, the bar is indeterminate
                                // and only the bytes received so far are shown.
                                window.SetProgress("Обновление DalraVio", "Загружается версия " + update.Version + ".", 0, true, FormatBytes(received));
                            }
                        }
                    }
                }
            }

            // Runs after both streams are disposed, so the whole file is on disk and can be
            // reopened for reading.
            ValidateDownloadedInstaller(path);
            return path;
        }

        /// <summary>
        /// Rejects a missing URL, a relative URL, any scheme other than https, any host other than
        /// UpdatePackageHost, or a path not ending in ".msi". AbsolutePath leaves out the query, so
        /// ".msi" placed only in a query string does not pass.
        /// </summary>
        private static void ValidateUpdateSource(UpdateInfo update)
        {
            Uri uri;
            if (update == null ||
                string.IsNullOrWhiteSpace(update.Url) ||
                !Uri.TryCreate(update.Url, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, UpdatePackageHost, StringComparison.OrdinalIgnoreCase) ||
                !uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Некорректный адрес пакета обновления.");
            }
        }

        /// <summary>
        /// Checks length first, then reads the leading bytes; the first mismatch throws. A read
        /// that returns fewer bytes than the header length also throws.
        /// </summary>
        private static void ValidateDownloadedInstaller(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length < MinimumMsiSizeBytes)
            {
                throw new InvalidOperationException("Загруженный файл обновления не похож на MSI-пакет.");
            }

            byte[] header = new byte[MsiCompoundHeader.Length];
            using (FileStream input = File.OpenRead(path))
            {
                if (input.Read(header, 0, header.Length) != header.Length)
                {
                    throw new InvalidOperationException("Не удалось прочитать загруженный MSI-пакет.");
                }
            }

            for (int i = 0; i < MsiCompoundHeader.Length; i++)
            {
                if (header[i] != MsiCompoundHeader[i])
                {
                    throw new InvalidOperationException("Загруженный файл не является MSI-пакетом.");
                }
            }
        }

        /// <summary>
        /// The flag file is written before anything else, so it exists even if a later step throws.
        /// The helper runs from a copy of the executable in a new temp folder, not from the install
        /// folder that msiexec will rewrite. The recovery snapshot is written next to that copy.
        /// </summary>
        private static void StartDetachedUpdateHelper(string msiPath)
        {
            WritePendingShowMainWindowRequest();

            string currentExe = Assembly.GetEntryAssembly().Location;
            string currentDirectory = Path.GetDirectoryName(currentExe);
            string helperDirectory = Path.Combine(Path.GetTempPath(), "DalraVioUpdate", "helper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helperDirectory);
            string helper = Path.Combine(helperDirectory, "DalraVio.UpdateHelper.exe");
            File.Copy(currentExe, helper, true);
            string recoveryDirectory = Path.Combine(helperDirectory, RecoveryDirectoryName);
            CreateUpdateRecoverySnapshot(currentDirectory, recoveryDirectory);

            // The argument order here must match the offsets ApplyUpdateFromHelperAsync passes to
            // GetArgumentAfter: 1 MSI, 2 executable, 3 process id, 4 recovery folder.
            string arguments = ApplyUpdateArgument + " " + Quote(msiPath) + " " + Quote(currentExe) + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + " " + Quote(recoveryDirectory);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = helper;
            info.Arguments = arguments;
            info.UseShellExecute = false;
            info.WorkingDirectory = helperDirectory;
            if (Process.Start(info) == null)
            {
                throw new InvalidOperationException("Не удалось запустить помощник обновления DalraVio.");
            }
        }

        /// <summary>
        /// Steps run in order: wait for the old client, install, repair if the executable is
        /// missing, rewrite shortcuts, drop the snapshot, relaunch and shut down. Any exception
        /// switches to restoring the snapshot.
        /// </summary>
        private static async Task ApplyUpdateFromHelperAsync(UpdateProgressWindow window, string[] args)
        {
            try
            {
                string msiPath = GetArgumentAfter(args, ApplyUpdateArgument, 1);
                string targetExe = GetArgumentAfter(args, ApplyUpdateArgument, 2);
                string pidText = GetArgumentAfter(args, ApplyUpdateArgument, 3);
                string recoveryDirectory = GetArgumentAfter(args, ApplyUpdateArgument, 4);
                // A missing executable argument leaves the target directory empty, and the install
                // folder is then resolved from that empty value.
                string targetDirectory = string.IsNullOrWhiteSpace(targetExe) ? string.Empty : Path.GetDirectoryName(targetExe);
                int pid;
                // A missing or unparsable process id skips the wait and installs at once.
                if (int.TryParse(pidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                {
                    await WaitForProcessExitAsync(pid, targetDirectory, window);
                }

                window.SetProgress("Обновление DalraVio", "Устанавливается новая версия.", 100, true, msiPath);
                int exitCode = await RunInstallerAsync(msiPath, targetDirectory, false);
                if (!IsInstallerSuccess(exitCode))
                {
                    throw new InvalidOperationException("Установщик завершился с кодом " + exitCode.ToString(CultureInfo.InvariantCulture) + ".");
                }

                // If the executable is missing after a successful install, a second msiexec run in
                // repair mode is tried. It is an error unless that run succeeds and the file then
                // exists.
                if (string.IsNullOrWhiteSpace(targetExe) || !File.Exists(targetExe))
                {
                    window.SetProgress("Обновление DalraVio", "Восстанавливаются файлы новой версии.", 100, true, targetExe);
                    int repairExitCode = await RunInstallerAsync(msiPath, targetDirectory, true);
                    if (!IsInstallerSuccess(repairExitCode) || !File.Exists(targetExe))
                    {
                        throw new InvalidOperationException("После установки обновления DalraVio.exe не найден. Код восстановления: " + repairExitCode.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                }

                // With no target directory, shortcuts are rewritten for the default per-user
                // install folder.
                LegacyCleanup.RewriteProductShortcuts(string.IsNullOrWhiteSpace(targetDirectory) ? InstallCutover.DefaultPerUserInstallFolder : InstallCutover.ResolveSilentInstallFolder(targetDirectory));

                // The snapshot is deleted only after installation has succeeded; on failure the
                // catch block still needs it.
                TryDeleteDirectory(recoveryDirectory);
                window.SetProgress("Обновление DalraVio", "Обновление установлено. DalraVio запускается.", 100, false, targetExe);
                await Task.Delay(800);
                // Written again after the install, so the relaunched client finds the request and
                // shows its main window.
                WritePendingShowMainWindowRequest();
                if (!string.IsNullOrWhiteSpace(targetExe) && File.Exists(targetExe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = targetExe,
                        Arguments = "--show-main-window",
                        UseShellExecute = true
                    });
                }
                // Shutdown is marshalled to the dispatcher with Invoke, since after the awaits
                // this code may be on a thread other than the dispatcher's.
                Application.Current.Dispatcher.Invoke(new Action(delegate { Application.Current.Shutdown(); }));
            }
            catch (Exception error)
            {
                WpfClientLog.Error("WPF update helper failed.", error);
                // The arguments are read again because the try block's locals are not in scope
                // here.
                string targetExe = GetArgumentAfter(args, ApplyUpdateArgument, 2);
                string recoveryDirectory = GetArgumentAfter(args, ApplyUpdateArgument, 4);
                // On a successful restore the old version is relaunched with the show-window flag;
                // in both cases the helper window stays open with a close button.
                bool restored = RestoreUpdateRecovery(targetExe, recoveryDirectory);
                if (restored)
                {
                    WritePendingShowMainWindowRequest();
                    TryStartClient(targetExe);
                }

                window.SetProgress("Обновление DalraVio", restored ? "Обновление не установлено. Предыдущая рабочая версия восстановлена." : "Не удалось установить обновление.", 0, false, error.Message);
                window.ShowCloseButton();
            }
        }

        /// <summary>
        /// Returns at once if the process id is not found. Otherwise it polls every 250 ms for up
        /// to 30 seconds, then force-stops the product in the background and waits up to 5 seconds
        /// more. Every error is swallowed, so installation always follows.
        /// </summary>
        private static async Task WaitForProcessExitAsync(int pid, string installFolder, UpdateProgressWindow window)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(pid);
            }
            catch
            {
                return;
            }

            try
            {
                window.SetProgress("Обновление DalraVio", "Ожидание закрытия DalraVio перед установкой.", 0, true, string.Empty);
                Stopwatch grace = Stopwatch.StartNew();
                while (!process.HasExited && grace.ElapsedMilliseconds < UpdateExitGraceMilliseconds)
                {
                    await Task.Delay(250);
                }
                if (process.HasExited)
                {
                    return;
                }

                window.SetProgress("Обновление DalraVio", "Завершение DalraVio перед установкой.", 0, true, string.Empty);
                WpfClientLog.Info("WPF update is forcing DalraVio to exit. pid=" + pid.ToString(CultureInfo.InvariantCulture));
                // Runs on the thread pool so the progress window stays responsive while the stop
                // runs.
                await Task.Run(delegate { LegacyCleanup.ForceStopInstalledProduct(installFolder, pid); });
                try { if (!process.HasExited) { process.WaitForExit(5000); } } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Runs msiexec on the thread pool and blocks that thread until msiexec exits, then returns
        /// its exit code; it throws only if the process cannot be started.
        /// </summary>
        private static Task<int> RunInstallerAsync(string msiPath, string targetDirectory, bool repair)
        {
            return Task.Run(delegate
            {
                string installFolder = InstallCutover.ResolveSilentInstallFolder(targetDirectory);
                if (!repair)
                {
                    // Before a normal install, related products are uninstalled first, and any
                    // failure is ignored; repair skips this step.
                    try { LegacyCleanup.TryUninstallRelatedProducts(installFolder, null); } catch { }
                }
                // "/fa" reinstalls all files of the package; "/i" installs it.
                string reinstallOrInstall = repair ? "/fa " : "/i ";
                string installLog = Path.Combine(Path.GetTempPath(), "DalraVio-msi-update.log");
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "msiexec.exe";
                // A silent install with no reboot and rollback disabled. It writes a verbose log
                // to a single fixed path in temp and passes the resolved install folder and its
                // root drive as properties.
                info.Arguments = reinstallOrInstall + Quote(msiPath)
                    + " INSTALLFOLDER=" + Quote(installFolder)
                    + " ROOTDRIVE=" + InstallCutover.ResolveRootDrive(installFolder)
                    + " DISABLEROLLBACK=1"
                    + " LAUNCH_TRAY_APP=0 /qn /norestart /l*v "
                    + Quote(installLog);
                info.UseShellExecute = false;
                Process process = Process.Start(info);
                if (process == null)
                {
                    throw new InvalidOperationException("Не удалось запустить Windows Installer.");
                }
                process.WaitForExit();
                return process.ExitCode;
            });
        }

        private static bool IsInstallerSuccess(int exitCode)
        {
            // Exit codes 0 and 3010 are the only codes treated as success.
            return exitCode == 0 || exitCode == 3010;
        }

        /// <summary>
        /// Copies only top-level files of the install folder; subfolders are not in the snapshot.
        /// Each shortcut is backed up only if it exists. A missing install folder throws, which
        /// stops the handoff before the helper starts.
        /// </summary>
        private static void CreateUpdateRecoverySnapshot(string currentDirectory, string recoveryDirectory)
        {
            if (string.IsNullOrWhiteSpace(currentDirectory) || !Directory.Exists(currentDirectory))
            {
                throw new InvalidOperationException("Каталог установленной версии DalraVio не найден.");
            }

            string files = Path.Combine(recoveryDirectory, RecoveryFilesDirectoryName);
            Directory.CreateDirectory(files);
            foreach (string sourcePath in Directory.GetFiles(currentDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                File.Copy(sourcePath, Path.Combine(files, Path.GetFileName(sourcePath)), true);
            }

            string shortcuts = Path.Combine(recoveryDirectory, RecoveryShortcutsDirectoryName);
            Directory.CreateDirectory(shortcuts);
            BackupShortcut(GetDesktopShortcutPath(), Path.Combine(shortcuts, "desktop.lnk"));
            BackupShortcut(GetStartMenuShortcutPath(), Path.Combine(shortcuts, "start-menu.lnk"));
            BackupShortcut(GetStartupShortcutPath(), Path.Combine(shortcuts, "startup.lnk"));
        }

        /// <summary>
        /// Copies every snapshot file back over the target folder, overwriting what the failed
        /// install left, then restores missing shortcuts. Returns true only if the executable
        /// exists afterwards; missing arguments, a missing snapshot or any error give false.
        /// </summary>
        private static bool RestoreUpdateRecovery(string targetExe, string recoveryDirectory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(targetExe) || string.IsNullOrWhiteSpace(recoveryDirectory))
                {
                    return false;
                }

                string targetDirectory = Path.GetDirectoryName(targetExe);
                string files = Path.Combine(recoveryDirectory, RecoveryFilesDirectoryName);
                if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(files))
                {
                    return false;
                }

                Directory.CreateDirectory(targetDirectory);
                foreach (string sourcePath in Directory.GetFiles(files, "*", SearchOption.TopDirectoryOnly))
                {
                    File.Copy(sourcePath, Path.Combine(targetDirectory, Path.GetFileName(sourcePath)), true);
                }
                RestoreMissingShortcuts(recoveryDirectory);
                return File.Exists(targetExe);
            }
            catch (Exception error)
            {
                WpfClientLog.Error("Failed to restore the previous DalraVio version after update failure.", error);
                return false;
            }
        }

        private static void RestoreMissingShortcuts(string recoveryDirectory)
        {
            if (string.IsNullOrWhiteSpace(recoveryDirectory))
            {
                return;
            }

            string shortcuts = Path.Combine(recoveryDirectory, RecoveryShortcutsDirectoryName);
            RestoreShortcut(Path.Combine(shortcuts, "desktop.lnk"), GetDesktopShortcutPath());
            RestoreShortcut(Path.Combine(shortcuts, "start-menu.lnk"), GetStartMenuShortcutPath());
            RestoreShortcut(Path.Combine(shortcuts, "startup.lnk"), GetStartupShortcutPath());
        }

        private static void BackupShortcut(string sourcePath, string backupPath)
        {
            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, backupPath, true);
            }
        }

        /// <summary>
        /// An existing shortcut is left alone, so only shortcuts the failed install removed are put
        /// back.
        /// </summary>
        private static void RestoreShortcut(string backupPath, string targetPath)
        {
            if (!File.Exists(backupPath) || File.Exists(targetPath))
            {
                return;
            }

            string directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.Copy(backupPath, targetPath, true);
        }

        private static string GetDesktopShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DalraVio.lnk");
        }

        private static string GetStartMenuShortcutPath()
        {
            // Per-user Start Menu location under roaming application data, not the all-users Start
            // Menu.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "DalraVio", "DalraVio.lnk");
        }

        private static string GetStartupShortcutPath()
        {
            // The tray shortcut in the user's Startup folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "DalraVio Tray.lnk");
        }

        /// <summary>
        /// Does nothing if the executable is missing; a failed start is logged and does not change
        /// the helper's status message.
        /// </summary>
        private static void TryStartClient(string targetExe)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(targetExe) && File.Exists(targetExe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = targetExe,
                        Arguments = "--show-main-window",
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception error)
            {
                WpfClientLog.Error("Failed to start restored DalraVio version.", error);
            }
        }

        /// <summary>
        /// Recursive delete; a failure is logged at info level and the leftover folder is left in
        /// place.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to remove DalraVio update recovery directory: " + error.Message);
            }
        }

        /// <summary>
        /// The content is a UTC timestamp in round-trip format; the consumer checks only that the
        /// file exists. Write failures are logged and ignored.
        /// </summary>
        private static void WritePendingShowMainWindowRequest()
        {
            try
            {
                string path = GetPendingShowMainWindowPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }
            catch (Exception error)
            {
                WpfClientLog.Info("Failed to write pending DalraVio window restore request: " + error.Message);
            }
        }

        private static string GetPendingShowMainWindowPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraVio",
                PendingShowMainWindowFileName);
        }

        /// <summary>
        /// All mixed results are labelled "highest". Example: stable "2.1" and beta "2.2.1"
        /// normalize to 2.1.0 and 2.2.1, so beta wins. Equal versions, or a beta that cannot be
        /// parsed, give stable. If both channels are empty, the result is empty.
        /// </summary>
        private static UpdateInfo SelectFeedUpdate(bool allowBeta, string stableVersion, string stableUrl, string betaVersion, string betaUrl)
        {
            UpdateInfo stable = CreateChannelUpdate("stable", stableVersion, stableUrl);
            if (!allowBeta)
            {
                return stable;
            }

            UpdateInfo beta = CreateChannelUpdate("beta", betaVersion, betaUrl);
            if (stable.ChannelEmpty && beta.ChannelEmpty)
            {
                return new UpdateInfo(string.Empty, string.Empty, "highest", true);
            }
            if (stable.ChannelEmpty)
            {
                return new UpdateInfo(beta.Version, beta.Url, "highest", false);
            }
            if (beta.ChannelEmpty || !IsNewerVersion(beta.Version, stable.Version))
            {
                return new UpdateInfo(stable.Version, stable.Url, "highest", false);
            }

            return new UpdateInfo(beta.Version, beta.Url, "highest", false);
        }

        private static UpdateInfo CreateChannelUpdate(string channel, string version, string url)
        {
            // A whitespace-only version or URL counts as missing; otherwise both values are
            // trimmed.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
            {
                return new UpdateInfo(string.Empty, string.Empty, channel, true);
            }
            return new UpdateInfo(version.Trim(), url.Trim(), channel, false);
        }

        private static bool IsNewerVersion(string candidate, string current)
        {
            Version candidateVersion;
            Version currentVersion;
            if (!Version.TryParse(NormalizeVersion(candidate), out candidateVersion) || !Version.TryParse(NormalizeVersion(current), out currentVersion))
            {
                return false;
            }
            return candidateVersion.CompareTo(currentVersion) > 0;
        }

        private static string GetCurrentVersion()
        {
            return ClientProductInfo.Version;
        }

        /// <summary>
        /// Pads to at least three dot-separated parts: "5" becomes "5.0.0" and "5.1" becomes
        /// "5.1.0". Four parts are left as they are, and null or blank gives "0.0.0".
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "0.0.0";
            }
            string result = value;
            while (result.Split('.').Length < 3)
            {
                result = result + ".0";
            }
            return result;
        }

        /// <summary>
        /// Replaces each character that Windows does not allow in file names with '_' so the
        /// version can be part of the MSI file name.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            foreach (char character in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(character, '_');
            }
            return value;
        }

        /// <summary>
        /// Only InvalidOperationException messages without "://" are shown as they are, which keeps
        /// URLs out of the window. Every other error gets a generic message asking the user to
        /// check the network.
        /// </summary>
        private static string FormatUpdateError(Exception error)
        {
            if (error is InvalidOperationException && !string.IsNullOrWhiteSpace(error.Message) && error.Message.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                return error.Message;
            }

            return "Проверьте сеть и повторите попытку.";
        }

        /// <summary>
        /// Uses 1024-based units with one decimal place: 1536 gives "1.5 KB", 1,048,576 gives "1.0
        /// MB", and 512 gives "512 B".
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value >= 1024 * 1024)
            {
                return (value / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            if (value >= 1024)
            {
                return (value / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return value.ToString(CultureInfo.InvariantCulture) + " B";
        }

        private static bool HasArgument(string[] args, string value)
        {
            if (args == null)
            {
                return false;
            }

            foreach (string arg in args)
            {
                if (string.Equals(arg, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the first occurrence of the marker, ignoring case; an offset past the end, or null
        /// args, gives an empty string.
        /// </summary>
        private static string GetArgumentAfter(string[] args, string marker, int offset)
        {
            if (args == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], marker, StringComparison.OrdinalIgnoreCase))
                {
                    int index = i + offset;
                    if (index < 0 || index >= args.Length)
                    {
                        return string.Empty;
                    }
                    return args[index];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes any inner quote with a backslash; null
        /// becomes "\"\"".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
