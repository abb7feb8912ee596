/*
 * Runs a two-pane file browser that moves files between this PC and a remote peer through a
 * session bridge, tracking every operation as a job in Jobs keyed by an id the bridge hands out.
 * Local listings are read synchronously from the bridge as JSON, and remote listings arrive later
 * as "folder-files" events; both go through ApplyFolderFiles. Bridge events enter at
 * OnSessionEvent, which handles some deletion traffic at once and posts the rest to the captured
 * dispatcher for HandleSessionEvent. Recursive folder deletion is driven by two
 * RemoteDirectoryDeletion instances, one remote and one local, polled by a one-second timer, while
 * local create, rename and file delete run on LocalFileOperationQueue. Start must be called after
 * construction to open or attach a session, and Dispose closes the queues, saves the pane paths
 * and releases the session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.ViewModels
{
    public sealed class FileTransferViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Each view model creates its own bridge, and every session call below goes through it.
        /// </summary>
        private readonly DalraVio.Client.Wpf.Services.DalraVioSessionBridge _bridge;
        /// <summary>
        /// Bound once to the bridge's ReadRemoteDirectory. RequestRemoteDirectory calls through
        /// this delegate, while NavigateRemotePath calls the bridge directly.
        /// </summary>
        private readonly Func<ulong, string, bool, bool> _readRemoteDirectory;
        /// <summary>
        /// Captured from the thread that runs the constructor. Session events, local operation
        /// completions and deletion reports are posted here before they touch bound properties or
        /// Jobs.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Holds the "count" values of load-last-job events that were already restored, so a
        /// repeated event does not add a second job. It is emptied when "clear-all-jobs" is
        /// handled.
        /// </summary>
        private readonly HashSet<int> _restoredFileJobs;
        private readonly FileTransferStateStore _stateStore;
        /// <summary>
        /// Drives recursive deletion of a remote folder. Its list and remove delegates return false
        /// when there is no session or the peer is disconnected, so the driver sees a refused step
        /// instead of an exception.
        /// </summary>
        private readonly RemoteDirectoryDeletion _remoteDeletes;
        /// <summary>
        /// Same driver type as _remoteDeletes, but its listing comes from _localScans and its
        /// removals are queued on _localFiles. It is built with true as the last argument, where
        /// the remote one uses false.
        /// </summary>
        private readonly RemoteDirectoryDeletion _localDeletes;
        private readonly LocalDeletionScanQueue _localScans;
        private readonly LocalFileOperationQueue _localFiles;
        /// <summary>
        /// Ticks once a second while any deletion is active so both drivers can check timeouts. It
        /// stops itself once both report zero active deletions, and DeleteSelected starts it again.
        /// </summary>
        private readonly DispatcherTimer _deleteTimer;
        /// <summary>
        /// Checked by the posted handlers and the queue callbacks, so work that arrives after
        /// Dispose is dropped.
        /// </summary>
        private volatile bool _disposed;
        private readonly string _sessionPassword;
        /// <summary>
        /// When true, password and two-factor prompts from the peer are swallowed, and Start shows
        /// no connecting dialog.
        /// </summary>
        private readonly bool _trustAcceptedSession;
        /// <summary>
        /// When it is nonzero before Start, Start attaches file access to this existing desktop
        /// session instead of opening a new file-transfer session.
        /// </summary>
        internal ulong BoundDesktopSessionId;
        /// <summary>
        /// Set only after AttachDesktopFiles succeeds, so Dispose detaches only what was actually
        /// attached.
        /// </summary>
        private bool _desktopFilesAttached;
        private readonly bool _forceRelay;
        private readonly DalraVio.Client.Wpf.Services.ManagedFileSessionConfiguration _managedConfiguration;
        /// <summary>
        /// Null until Start and again after Dispose. Most commands and handlers return early while
        /// it is null.
        /// </summary>
        private DalraVio.Client.Wpf.Services.DalraVioSessionBridge.SessionHandle _session;
        private string _title;
        private string _remoteId;
        private string _status;
        private string _localPath;
        private string _remotePath;
        private bool _localShowHidden;
        private bool _remoteShowHidden;
        private bool _isConnected;
        private bool _isDialogVisible;
        private string _dialogType;
        private string _dialogTitle;
        private string _dialogText;
        private bool _dialogRetry;
        /// <summary>
        /// The three override fields hold the identifiers from the last "override-file-confirm"
        /// event. SubmitOverrideFile sends them back with the user's choice, and a newer prompt
        /// overwrites them.
        /// </summary>
        private int _overrideFileId;
        private int _overrideFileNum;
        private bool _overrideIsUpload;
        private FileEntryModel _selectedLocalEntry;
        private FileEntryModel _selectedRemoteEntry;

        public FileTransferViewModel(string remoteId)
            : this(remoteId, string.Empty, false)
        {
        }

        public FileTransferViewModel(string remoteId, string sessionPassword, bool forceRelay)
            : this(remoteId, sessionPassword, forceRelay, null)
        {
        }

        internal FileTransferViewModel(string remoteId, string sessionPassword, bool forceRelay, DalraVio.Client.Wpf.Services.ManagedFileSessionConfiguration managedConfiguration)
            : this(remoteId, sessionPassword, forceRelay, managedConfiguration, false)
        {
        }

        /// <summary>
        /// The shorter constructors all chain here with empty password, no managed configuration
        /// and no trust as defaults. The constructor only wires state; no session exists until
        /// Start.
        /// </summary>
        internal FileTransferViewModel(string remoteId, string sessionPassword, bool forceRelay, DalraVio.Client.Wpf.Services.ManagedFileSessionConfiguration managedConfiguration, bool trustAcceptedSession)
        {
            _managedConfiguration = managedConfiguration;
            _bridge = new DalraVio.Client.Wpf.Services.DalraVioSessionBridge();
            _readRemoteDirectory = _bridge.ReadRemoteDirectory;
            _dispatcher = Dispatcher.CurrentDispatcher;
            _restoredFileJobs = new HashSet<int>();
            _stateStore = new FileTransferStateStore();
            // The job-id provider returns 0 while no session exists. The three bridge delegates
            // also re-check _session and IsConnected on every call, because deletions can outlive
            // a connection.
            _remoteDeletes = new RemoteDirectoryDeletion(() => _session == null ? 0 : _bridge.GetNextFileJobId(_session.Id),
                (id, path) => _session != null && IsConnected && _bridge.ReadRemoteDeletionFiles(_session.Id, id, path),
                (id, path, number) => _session != null && IsConnected && _bridge.RemoveFile(_session.Id, id, path, number, true),
                (id, path) => _session != null && IsConnected && _bridge.RemoveDirectory(_session.Id, id, path, true),
                ReportRemoteDeletion,
                () => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency),
                false);
            _localScans = new LocalDeletionScanQueue();
            _localFiles = new LocalFileOperationQueue();
            // A local scan completes through ApplyLocalDeletionListing. Each file removal carries
            // its file number, and the final empty-tree removal uses -1 as its number.
            _localDeletes = new RemoteDirectoryDeletion(() => _session == null ? 0 : _bridge.GetNextFileJobId(_session.Id),
                (id, path) => _localScans.Start(id, path, (json, error) => ApplyLocalDeletionListing(id, json, error)),
                (id, path, number) => QueueLocalDeletion(id, path, number, PinnedLocalFileSystem.Operation.RemoveFile),
                (id, path) => QueueLocalDeletion(id, path, -1, PinnedLocalFileSystem.Operation.RemoveEmptyTree),
                (id, progress, status, terminal) => { if (terminal) { _localScans.Cancel(id); _localFiles.Cancel(id); } ReportRemoteDeletion(id, progress, status, terminal); },
                () => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency),
                true);
            _deleteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _deleteTimer.Tick += (sender, args) => { _remoteDeletes.CheckTimeouts(); _localDeletes.CheckTimeouts(); if (_remoteDeletes.ActiveCount == 0 && _localDeletes.ActiveCount == 0) _deleteTimer.Stop(); };
            _sessionPassword = sessionPassword ?? string.Empty;
            _trustAcceptedSession = trustAcceptedSession;
            _forceRelay = forceRelay;
            RemoteId = remoteId;
            Title = remoteId + " - Передача файлов";
            Status = "Подключение...";
            LocalEntries = new ObservableCollection<FileEntryModel>();
            RemoteEntries = new ObservableCollection<FileEntryModel>();
            Jobs = new ObservableCollection<FileTransferJobModel>();
            RefreshLocalCommand = new RelayCommand(RefreshLocal);
            // The remote commands can run only while IsConnected is true. The IsConnected setter
            // raises InvalidateRequerySuggested so their buttons re-evaluate.
            RefreshRemoteCommand = new RelayCommand(RefreshRemote, () => IsConnected);
            LocalHomeCommand = new RelayCommand(LocalHome);
            RemoteHomeCommand = new RelayCommand(RemoteHome, () => IsConnected);
            LocalUpCommand = new RelayCommand(LocalUp);
            RemoteUpCommand = new RelayCommand(RemoteUp, () => IsConnected);
            SendToRemoteCommand = new RelayCommand(SendSelectedLocalToRemote, CanSendLocalToRemote);
            SendToLocalCommand = new RelayCommand(SendSelectedRemoteToLocal, CanSendRemoteToLocal);
            CancelJobCommand = new RelayCommand(CancelJob, CanCancelJob);
            ResumeJobCommand = new RelayCommand(ResumeJob, CanResumeJob);
            // Restores the pane paths and hidden-file flags saved by SaveState for this remote id.
            // Blank saved paths fall back to the "/" virtual root.
            FileTransferStateStore.FileTransferState savedState = _stateStore.Load(remoteId);
            LocalPath = string.IsNullOrWhiteSpace(savedState.LocalPath) ? "/" : savedState.LocalPath;
            RemotePath = string.IsNullOrWhiteSpace(savedState.RemotePath) ? "/" : savedState.RemotePath;
            // These are written to the fields rather than the properties, so the setters do not
            // trigger a directory refresh during construction.
            _localShowHidden = savedState.LocalShowHidden;
            _remoteShowHidden = savedState.RemoteShowHidden;
        }

        public ObservableCollection<FileEntryModel> LocalEntries { get; private set; }
        public ObservableCollection<FileEntryModel> RemoteEntries { get; private set; }
        public ObservableCollection<FileTransferJobModel> Jobs { get; private set; }
        public ICommand RefreshLocalCommand { get; private set; }
        public ICommand RefreshRemoteCommand { get; private set; }
        public ICommand LocalHomeCommand { get; private set; }
        public ICommand RemoteHomeCommand { get; private set; }
        public ICommand LocalUpCommand { get; private set; }
        public ICommand RemoteUpCommand { get; private set; }
        public ICommand SendToRemoteCommand { get; private set; }
        public ICommand SendToLocalCommand { get; private set; }
        public ICommand CancelJobCommand { get; private set; }
        public ICommand ResumeJobCommand { get; private set; }
        /// <summary>
        /// True when any job has CanCancel set. That covers in-flight transfers, auto-started
        /// restores and managed folder deletions.
        /// </summary>
        public bool HasActiveTransferJobs
        {
            get
            {
                foreach (FileTransferJobModel job in Jobs)
                {
                    if (job.CanCancel)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns 0 before Start and after Dispose, because _session is null then.
        /// </summary>
        public ulong SessionId
        {
            get { return _session == null ? 0UL : _session.Id; }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value, "Title"); }
        }

        public string RemoteId
        {
            get { return _remoteId; }
            set { SetProperty(ref _remoteId, value, "RemoteId"); }
        }

        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value, "Status"); }
        }

        public string LocalPath
        {
            get { return _localPath; }
            // Null or whitespace is stored as "/", so the path is never blank; the same rule
            // applies to RemotePath.
            set { SetProperty(ref _localPath, string.IsNullOrWhiteSpace(value) ? "/" : value, "LocalPath"); }
        }

        public string RemotePath
        {
            get { return _remotePath; }
            set { SetProperty(ref _remotePath, string.IsNullOrWhiteSpace(value) ? "/" : value, "RemotePath"); }
        }

        public bool LocalShowHidden
        {
            get { return _localShowHidden; }
            set
            {
                // SetProperty returns true only when the value changed, so setting the same flag
                // again does not re-read the folder.
                if (SetProperty(ref _localShowHidden, value, "LocalShowHidden"))
                {
                    RefreshLocal();
                }
            }
        }

        public bool RemoteShowHidden
        {
            get { return _remoteShowHidden; }
            set
            {
                if (SetProperty(ref _remoteShowHidden, value, "RemoteShowHidden"))
                {
                    // Does nothing while disconnected, because RequestRemoteDirectory returns
                    // early then.
                    RefreshRemote();
                }
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (SetProperty(ref _isConnected, value, "IsConnected"))
                {
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsDialogVisible
        {
            get { return _isDialogVisible; }
            set { SetProperty(ref _isDialogVisible, value, "IsDialogVisible"); }
        }

        public string DialogType
        {
            get { return _dialogType; }
            set { SetProperty(ref _dialogType, value, "DialogType"); }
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

        public FileEntryModel SelectedLocalEntry
        {
            get { return _selectedLocalEntry; }
            set
            {
                // The send commands' CanExecute depends on the selection, so commands are
                // requeried whenever it changes.
                if (SetProperty(ref _selectedLocalEntry, value, "SelectedLocalEntry"))
                {
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public FileEntryModel SelectedRemoteEntry
        {
            get { return _selectedRemoteEntry; }
            set
            {
                if (SetProperty(ref _selectedRemoteEntry, value, "SelectedRemoteEntry"))
                {
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Calling Start again is a no-op once a session exists. When attaching to a desktop
        /// session fails, _session stays null, so Start can be called again later.
        /// </summary>
        public void Start()
        {
            if (_session != null)
            {
                return;
            }

            if (BoundDesktopSessionId != 0)
            {
                try { _bridge.AttachDesktopFiles(BoundDesktopSessionId, OnSessionEvent); _desktopFilesAttached = true; }
                catch (InvalidOperationException) { Status = "Соединение рабочего стола уже закрыто"; return; }
                _session = new DalraVio.Client.Wpf.Services.DalraVioSessionBridge.SessionHandle(BoundDesktopSessionId, null, false);
                // An attached desktop session counts as connected at once, with no "connected"
                // event, so the remote home listing is requested here.
                IsConnected = true; Status = "Подключено"; RefreshLocal(); RemoteHome(); return;
            }

            WpfClientLog.Info("Opening WPF file-transfer session.");
            // A new session becomes connected only when its "connected" event arrives. Until then
            // the remote commands stay disabled.
            _session = _managedConfiguration == null ? _bridge.StartSession(RemoteId, "file-transfer", _sessionPassword, null, _forceRelay, OnSessionEvent) : _bridge.StartManagedFileSession(_managedConfiguration, OnSessionEvent);
            Status = _trustAcceptedSession ? "Открываю файлы уже разрешённого сеанса." : "Подключение...";
            if (!_trustAcceptedSession) ShowDialog("connecting", "Подключение...", "Выполняется подключение. Подождите.", false);
            RefreshLocal();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The timer and all four queues are closed before anything else, so no deletion
            // callback can post new work during teardown.
            _disposed = true;
            _deleteTimer.Stop();
            _remoteDeletes.Close();
            _localDeletes.Close();
            _localScans.Close();
            _localFiles.Close();
            // SaveState sits in try/finally so the session and the desktop attachment are released
            // even when saving throws.
            try
            {
                SaveState();
            }
            finally
            {
                if (_desktopFilesAttached)
                {
                    _bridge.DetachDesktopFiles(BoundDesktopSessionId);
                    _desktopFilesAttached = false;
                }
                if (_session != null)
                {
                    _session.Dispose();
                    _session = null;
                }
                else if (_managedConfiguration != null && _managedConfiguration.RuntimeLifetime != null)
                {
                    _managedConfiguration.RuntimeLifetime.Dispose();
                    _managedConfiguration.RuntimeLifetime = null;
                }
            }
        }

        public void OpenLocalEntry(FileEntryModel entry)
        {
            // Files are ignored; only directories are navigated into.
            if (entry == null || !entry.IsDirectory)
            {
                return;
            }

            LocalPath = entry.FullPath;
            RefreshLocal();
        }

        public void OpenRemoteEntry(FileEntryModel entry)
        {
            if (entry == null || !entry.IsDirectory || !IsConnected)
            {
                return;
            }

            RemotePath = entry.FullPath;
            RefreshRemote();
        }

        public bool NavigateLocalPath(string path, out string error)
        {
            error = string.Empty;
            // LocalPath is assigned before reading the folder, so a failed read leaves the new
            // path in place. RefreshLocal reports read errors through Status rather than throwing,
            // so this returns true for those; only thrown exceptions yield false.
            LocalPath = NormalizePathInput(path);
            try { RefreshLocal(); return true; } catch (Exception ex) { error = "Не удалось открыть локальный путь: " + ex.Message; return false; }
        }

        public bool NavigateRemotePath(string path, out string error)
        {
            if (_session == null || !IsConnected)
            {
                error = "Удалённый ПК ещё не подключён.";
                return false;
            }

            error = string.Empty;
            // True only means the request was sent. The listing arrives later as "folder-files",
            // and its path may overwrite RemotePath.
            RemotePath = NormalizePathInput(path);
            try
            {
                if (!_bridge.ReadRemoteDirectory(_session.Id, RemotePath, RemoteShowHidden))
                {
                    error = "Не удалось запросить удалённый путь.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Не удалось открыть удалённый путь: " + ex.Message;
                return false;
            }
        }

        public void SubmitPassword(string password, bool remember)
        {
            if (_session == null)
            {
                return;
            }

            // A blank password keeps the dialog open and only changes its text.
            if (string.IsNullOrWhiteSpace(password))
            {
                DialogText = "Введите пароль.";
                return;
            }

            _bridge.Login(_session.Id, string.Empty, string.Empty, password, remember);
            // The connecting dialog stays until the next "msgbox", "cancel-msgbox" or "connected"
            // event replaces or hides it.
            ShowDialog("connecting", "Подключение...", "Вход...", false);
        }

        public void SubmitTwoFactor(string code, bool trustDevice)
        {
            if (_session == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                DialogText = "Введите код подтверждения.";
                return;
            }

            // The code is trimmed before sending, so pasted whitespace does not break it.
            _bridge.Send2fa(_session.Id, code.Trim(), trustDevice);
            ShowDialog("connecting", "Подключение...", "Вход...", false);
        }

        public void CancelDialog()
        {
            IsDialogVisible = false;
        }

        public void SubmitOverrideFile(bool overwrite, bool remember)
        {
            if (_disposed || _session == null || !IsConnected) { return; }
            // If the bridge refuses the answer, the dialog stays open with an error so the user
            // can try again.
            if (!_bridge.SetConfirmOverrideFile(_session.Id, _overrideFileId, _overrideFileNum, overwrite, remember, _overrideIsUpload))
            {
                DialogText = "Не удалось передать решение о замене файла. Решение не применено.";
                return;
            }
            HideDialog();
        }

        /// <summary>
        /// Checks run in this order: name, session and connection, then the local virtual root,
        /// where no folder can be created. For example, RemotePath "/home/u" with "new" gives
        /// "/home/u/new", and LocalPath "C:\Data" gives "C:\Data\new".
        /// </summary>
        public bool CreateFolder(bool isRemote, string name, out string error)
        {
            string normalizedName;
            if (!TryNormalizeName(name, out normalizedName, out error))
            {
                return false;
            }
            if (!CanModify(isRemote, out error))
            {
                return false;
            }
            if (!isRemote && IsVirtualRoot(LocalPath))
            {
                error = "Выберите диск или папку внутри диска.";
                return false;
            }

            string path = isRemote ? CombineChildPath(RemotePath, normalizedName) : CombinePath(LocalPath, normalizedName);
            // _session is non-null here because CanModify has passed.
            int id = _bridge.GetNextFileJobId(_session.Id);
            FileTransferJobModel job = AddJob(id, normalizedName, "Создание папки", path, path);
            bool accepted = isRemote
                ? _bridge.CreateDirectory(_session.Id, id, path, true)
                : QueueLocalOperation(job, PinnedLocalFileSystem.Operation.CreateDirectory, path, null);
            if (!accepted)
            {
                error = "Не удалось отправить команду создания папки.";
                MarkJobError(id, error);
                return false;
            }
            // The pane is refreshed 700 ms later whether or not the operation has finished. Local
            // operations refresh again when they complete.
            ScheduleRefresh(isRemote);
            return true;
        }

        public bool DeleteSelected(bool isRemote, out string entryName, out string error)
        {
            entryName = string.Empty;
            error = string.Empty;
            if (!CanModify(isRemote, out error))
            {
                return false;
            }

            FileEntryModel entry = isRemote ? SelectedRemoteEntry : SelectedLocalEntry;
            if (entry == null)
            {
                error = "Выберите файл или папку.";
                return false;
            }

            // entryName is filled before the root check, so the caller can name the entry even
            // when an error is returned.
            entryName = entry.Name;
            if (!isRemote && IsRootOrDrive(entry.FullPath))
            {
                error = "Нельзя удалить корень диска.";
                return false;
            }
            int id = _bridge.GetNextFileJobId(_session.Id);
            if (entry.IsDirectory)
            {
                if (isRemote)
                {
                    // Recursive deletion is allowed only for entries whose EntryType is 0 and
                    // whose path RemoteDirectoryDeletion.SafeRoot accepts.
                    if (entry.EntryType != 0 || !RemoteDirectoryDeletion.SafeRoot(entry.FullPath))
                    {
                        error = "Рекурсивное удаление корня, ссылки или неоднозначного пути запрещено.";
                        return false;
                    }
                    FileTransferJobModel job = AddJob(id, entry.Name, "Удаление папки", entry.FullPath, entry.FullPath);
                    job.IsManagedRemoteDeletion = true;
                    job.IsRemote = true;
                    job.CanCancel = true;
                    if (!_remoteDeletes.Start(id, entry.FullPath))
                    {
                        error = "Не удалось начать удаление: проверьте путь и число активных заданий.";
                        // Marking the job finished before MarkJobError means any later report for
                        // this id is ignored by ReportRemoteDeletion.
                        job.RemoteDeletionFinished = true;
                        MarkJobError(id, error);
                        return false;
                    }
                    // Starts the timeout polling that the tick handler stops once both drivers are
                    // idle.
                    _deleteTimer.Start();
                    return true;
                }
                // The local branch applies the same type and SafeRoot rules as the remote branch,
                // then hands the folder to _localDeletes.
                if (entry.EntryType != 0 || !RemoteDirectoryDeletion.SafeRoot(entry.FullPath)) { error = "Рекурсивное удаление корня, ссылки или неоднозначного пути запрещено."; return false; }
                FileTransferJobModel local = AddJob(id, entry.Name, "Удаление папки", entry.FullPath, entry.FullPath);
                local.IsManagedLocalDeletion = true; local.IsRemote = false; local.CanCancel = true;
                if (!_localDeletes.Start(id, entry.FullPath)) { error = "Не удалось начать локальное удаление: проверьте путь и число активных заданий."; local.RemoteDeletionFinished = true; MarkJobError(id, error); return false; }
                _deleteTimer.Start(); return true;
            }
            FileTransferJobModel fileJob = AddJob(id, entry.Name, "Удаление файла", entry.FullPath, entry.FullPath);
            // A single remote file is removed directly with file number 0, while a local file goes
            // through the operation queue.
            bool accepted = isRemote ? _bridge.RemoveFile(_session.Id, id, entry.FullPath, 0, true) : QueueLocalOperation(fileJob, PinnedLocalFileSystem.Operation.RemoveFile, entry.FullPath, null);
            if (!accepted)
            {
                error = "Не удалось отправить команду удаления файла.";
                MarkJobError(id, error);
                return false;
            }
            ScheduleRefresh(isRemote);
            return true;
        }

        public bool RenameSelected(bool isRemote, string newName, out string error)
        {
            string normalizedName;
            if (!TryNormalizeName(newName, out normalizedName, out error))
            {
                return false;
            }
            if (!CanModify(isRemote, out error))
            {
                return false;
            }

            FileEntryModel entry = isRemote ? SelectedRemoteEntry : SelectedLocalEntry;
            if (entry == null)
            {
                error = "Выберите файл или папку.";
                return false;
            }
            if (!isRemote && IsRootOrDrive(entry.FullPath))
            {
                error = "Нельзя переименовать корень диска.";
                return false;
            }
            // The comparison is ordinal, so a rename that only changes letter case is allowed.
            if (string.Equals(entry.Name, normalizedName, StringComparison.Ordinal))
            {
                error = "Новое имя совпадает с текущим.";
                return false;
            }

            int id = _bridge.GetNextFileJobId(_session.Id);
            // For a rename, the job's status shows the old full path followed by only the new
            // name.
            FileTransferJobModel job = AddJob(id, entry.Name, "Переименование", entry.FullPath, normalizedName);
            bool accepted = isRemote
                ? _bridge.RenameFile(_session.Id, id, entry.FullPath, normalizedName, true)
                : QueueLocalOperation(job, PinnedLocalFileSystem.Operation.Rename, entry.FullPath, normalizedName);
            if (!accepted)
            {
                error = "Не удалось отправить команду переименования.";
                MarkJobError(id, error);
                return false;
            }
            ScheduleRefresh(isRemote);
            return true;
        }

        private void OnSessionEvent(string eventName, string payloadJson)
        {
            // Logs every event with its full payload before routing it.
            if (_disposed) { return; }
            WpfClientLog.Info("WPF file-transfer event: " + eventName + " " + payloadJson);
            // For "clear-all-jobs", the drivers' BeginReset runs here and EndReset runs in
            // HandleSessionEvent after Jobs is cleared, bracketing the clear; local scans and file
            // operations are reset at once.
            if (eventName == "clear-all-jobs") {
                _remoteDeletes.BeginReset();
                _localDeletes.BeginReset();
                _localScans.Reset();
                _localFiles.Reset();
            }
            // Listings for remote deletion jobs are consumed by the driver here and never reach
            // the panes.
            if (eventName == "folder-files" && _remoteDeletes.HandleListing(JsonValueReader.GetInt(payloadJson, "id", 0), payloadJson)) return;
            // Job completions and errors that HandleDeletionStatus claims stop here. All other
            // events are posted to the dispatcher.
            if ((eventName == "job-done" || eventName == "job-error") && HandleDeletionStatus(payloadJson, eventName == "job-error" ? JsonValueReader.GetString(payloadJson, "error") : null)) return;
            _dispatcher.BeginInvoke((Action)(() => HandleSessionEvent(eventName, payloadJson)));
        }

        /// <summary>
        /// Runs on the dispatcher and routes each event by name; unknown names are ignored.
        /// </summary>
        private void HandleSessionEvent(string eventName, string payloadJson)
        {
            if (_disposed) return;
            if (eventName == "close-success")
            {
                IsConnected = false;
                Status = "Соединение закрыто";
                return;
            }

            if (eventName == "connected")
            {
                IsConnected = true;
                Status = "Подключено";
                HideDialog();
                // If no real remote path is known yet, the remote home is requested; otherwise the
                // saved or current path is listed again.
                if (string.IsNullOrWhiteSpace(RemotePath) || RemotePath == "/")
                {
                    RemoteHome();
                }
                else
                {
                    RefreshRemote();
                }
                return;
            }

            if (eventName == "msgbox")
            {
                HandleMsgBox(payloadJson);
                return;
            }

            if (eventName == "cancel-msgbox")
            {
                HideDialog();
                return;
            }

            if (eventName == "folder-files")
            {
                ApplyFolderFiles(payloadJson);
                return;
            }

            if (eventName == "job-progress")
            {
                UpdateJobProgress(payloadJson);
                return;
            }

            if (eventName == "override-file-confirm")
            {
                HandleOverrideFileConfirm(payloadJson);
                return;
            }

            if (eventName == "job-done")
            {
                UpdateJobDone(payloadJson);
                return;
            }

            if (eventName == "job-error")
            {
                UpdateJobError(payloadJson);
                return;
            }

            if (eventName == "clear-all-jobs")
            {
                // Restore keys are cleared with the jobs, so a later load-last-job can add the
                // same restore again.
                _restoredFileJobs.Clear();
                Jobs.Clear();
                _remoteDeletes.EndReset();
                _localDeletes.EndReset();
                return;
            }

            if (eventName == "load-last-job")
            {
                LoadLastJob(payloadJson);
            }
        }

        private void HandleMsgBox(string json)
        {
            string type = JsonValueReader.GetString(json, "type");
            // Title and text go through Translate, which turns a few known English messages into
            // Russian and passes the rest through unchanged.
            string title = Translate(JsonValueReader.GetString(json, "title"));
            string text = Translate(JsonValueReader.GetString(json, "text"));
            bool retry = JsonValueReader.GetBool(json, "retry");

            // In a trusted session, credential prompts are swallowed and only the status line
            // changes.
            if (_trustAcceptedSession && (type == "input-password" || type == "re-input-password" || type == "input-2fa"))
            {
                Status = "Открываю файлы уже разрешённого сеанса.";
                return;
            }

            if (type == "input-password" || type == "re-input-password")
            {
                ShowDialog(
                    "input-password",
                    "Требуется пароль",
                    string.IsNullOrWhiteSpace(text) ? "Введите пароль удалённого устройства." : text,
                    retry);
                return;
            }

            if (type == "input-2fa")
            {
                ShowDialog(
                    "input-2fa",
                    string.IsNullOrWhiteSpace(title) ? "Введите код подтверждения" : title,
                    "Введите код подтверждения.",
                    retry);
                return;
            }

            // Any other message type is shown as is, with "Сообщение" as the title when none is
            // given.
            ShowDialog(type, string.IsNullOrWhiteSpace(title) ? "Сообщение" : title, text, retry);
        }

        private void HandleOverrideFileConfirm(string json)
        {
            _overrideFileId = JsonValueReader.GetInt(json, "id", 0);
            _overrideFileNum = JsonValueReader.GetInt(json, "fileNum", 0);
            _overrideIsUpload = JsonValueReader.GetBool(json, "isUpload");
            string destination = JsonValueReader.GetString(json, "to");
            bool identical = JsonValueReader.GetBool(json, "isIdentical");
            string text = "Файл уже существует.";
            // The destination and the identical-file note are added on separate lines only when
            // present.
            if (!string.IsNullOrWhiteSpace(destination))
            {
                text += Environment.NewLine + destination;
            }
            if (identical)
            {
                text += Environment.NewLine + "Файлы совпадают.";
            }
            ShowDialog("override-file-confirm", "Подтверждение замены", text, false);
        }

        private void ApplyFolderFiles(string json)
        {
            int id = JsonValueReader.GetInt(json, "id", 0);
            // Listings that belong to deletion jobs or queued local operations are dropped so they
            // do not replace a pane.
            if (_remoteDeletes.HandleListing(id, json) || (FindJob(id)?.IsManagedDeletion ?? false) || (FindJob(id)?.IsManagedLocalOperation ?? false))
            {
                return;
            }
            // Only listings with id 0 reach the panes, and count-only replies are skipped. Both
            // snake_case and camelCase keys are accepted here and below.
            if (id != 0 || JsonValueReader.GetBool(json, "only_count") || JsonValueReader.GetBool(json, "onlyCount")) return;
            bool isLocal = JsonValueReader.GetBool(json, "is_local") || JsonValueReader.GetBool(json, "isLocal");
            string path = JsonValueReader.GetString(json, "path");
            string entriesJson = JsonValueReader.GetArray(json, "entries");
            // When the entries array is missing or read as an empty string, both the pane and its
            // path are left unchanged.
            if (string.IsNullOrEmpty(entriesJson))
            {
                return;
            }

            ObservableCollection<FileEntryModel> target = isLocal ? LocalEntries : RemoteEntries;
            // The pane is cleared and refilled in place, so bindings keep the same collection
            // instance.
            target.Clear();
            foreach (string item in JsonValueReader.EnumerateObjects(entriesJson))
            {
                target.Add(new FileEntryModel
                {
                    Name = JsonValueReader.GetString(item, "name"),
                    EntryType = JsonValueReader.GetInt(item, "entry_type", JsonValueReader.GetInt(item, "type", 4)),
                    IsHidden = JsonValueReader.GetBool(item, "is_hidden"),
                    Size = JsonValueReader.GetUInt64(item, "size", 0),
                    ModifiedTime = JsonValueReader.GetUInt64(item, "modified_time", JsonValueReader.GetUInt64(item, "time", 0)),
                    IsRemote = !isLocal,
                    ParentPath = path
                });
            }

            // The path from the reply replaces the requested one. After RemoteHome sends an empty
            // path, RemotePath becomes the path the peer reports.
            if (isLocal)
            {
                LocalPath = path;
            }
            else
            {
                RemotePath = path;
            }
        }

        private void RefreshLocal()
        {
            // Reads synchronously. A reply with an "error" key only sets Status and leaves the
            // pane as it was.
            string json = _bridge.ReadLocalDirectoryJson(LocalPath, LocalShowHidden);
            string error = JsonValueReader.GetString(json, "error");
            if (!string.IsNullOrEmpty(error))
            {
                Status = "Ошибка чтения локальной папки: " + error;
                return;
            }

            ApplyFolderFiles(json);
        }

        private void RefreshRemote()
        {
            RequestRemoteDirectory(RemotePath);
        }

        private void RequestRemoteDirectory(string path)
        {
            if (_disposed || _session == null || !IsConnected)
            {
                return;
            }

            // Only sends the request; the listing comes back later as a "folder-files" event.
            if (!_readRemoteDirectory(_session.Id, path, RemoteShowHidden))
            {
                Status = "Не удалось отправить запрос удалённой папки.";
            }
        }

        private void LocalHome()
        {
            LocalPath = "/";
            RefreshLocal();
        }

        private void RemoteHome()
        {
            // Sends an empty path instead of RemotePath, and the reply sets RemotePath.
            RequestRemoteDirectory(string.Empty);
        }

        private void LocalUp()
        {
            // ParentPath ends at "/", so going up from a drive root returns to the virtual root.
            LocalPath = ParentPath(LocalPath);
            RefreshLocal();
        }

        private void RemoteUp()
        {
            RemotePath = ParentPath(RemotePath);
            RefreshRemote();
        }

        private void SendSelectedLocalToRemote()
        {
            if (_disposed || !IsConnected || _session == null || SelectedLocalEntry == null || string.IsNullOrWhiteSpace(RemotePath))
            {
                return;
            }

            // The remote target keeps the remote path's separator style, for example "/srv" with
            // "a.txt" gives "/srv/a.txt".
            string remoteTarget = CombineChildPath(RemotePath, SelectedLocalEntry.Name);
            int id = _bridge.GetNextFileJobId(_session.Id);
            // The id must be positive and not already in Jobs, and the job is added only after the
            // bridge accepts the send. A refused send therefore leaves no job behind.
            if (id <= 0 || FindJob(id) != null || !_bridge.SendFiles(_session.Id, id, 0, SelectedLocalEntry.FullPath, remoteTarget, 0, LocalShowHidden, false))
            {
                Status = "Не удалось поставить передачу файла в очередь.";
                return;
            }

            // Directories get a size of 0, so their progress moves in 5% steps in
            // UpdateJobProgress.
            AddJob(id, SelectedLocalEntry.Name, "На удалённый", SelectedLocalEntry.FullPath, remoteTarget, GetKnownTransferSize(SelectedLocalEntry), false, true);
        }

        private void SendSelectedRemoteToLocal()
        {
            if (_disposed || !IsConnected || _session == null || SelectedRemoteEntry == null || string.IsNullOrWhiteSpace(LocalPath))
            {
                return;
            }

            string localTarget = CombinePath(LocalPath, SelectedRemoteEntry.Name);
            int id = _bridge.GetNextFileJobId(_session.Id);
            // Same flow as the upload, but the final SendFiles argument is true here and false in
            // SendSelectedLocalToRemote.
            if (id <= 0 || FindJob(id) != null || !_bridge.SendFiles(_session.Id, id, 0, SelectedRemoteEntry.FullPath, localTarget, 0, RemoteShowHidden, true))
            {
                Status = "Не удалось поставить передачу файла в очередь.";
                return;
            }

            AddJob(id, SelectedRemoteEntry.Name, "На этот ПК", SelectedRemoteEntry.FullPath, localTarget, GetKnownTransferSize(SelectedRemoteEntry), true, true);
        }

        private bool CanSendLocalToRemote()
        {
            return IsConnected && SelectedLocalEntry != null;
        }

        private bool CanSendRemoteToLocal()
        {
            return IsConnected && SelectedRemoteEntry != null;
        }

        private bool CanCancelJob(object parameter)
        {
            FileTransferJobModel job = parameter as FileTransferJobModel;
            return job != null && job.CanCancel && _session != null;
        }

        private void CancelJob(object parameter)
        {
            FileTransferJobModel job = parameter as FileTransferJobModel;
            if (job == null || _session == null || !job.CanCancel)
            {
                return;
            }
            // Managed deletions are cancelled locally without a bridge call. A local deletion also
            // cancels its pending scans and file operations.
            if (job.IsManagedRemoteDeletion)
            {
                _remoteDeletes.Cancel(job.Id);
                return;
            }
            if (job.IsManagedLocalDeletion)
            {
                _localDeletes.Cancel(job.Id);
                _localScans.Cancel(job.Id);
                _localFiles.Cancel(job.Id);
                return;
            }
            // When the bridge refuses the cancel, the job is left unchanged and only Status
            // reports it.
            if (_disposed || !IsConnected || !_bridge.CancelFileJob(_session.Id, job.Id))
            {
                Status = "Команда отмены не принята. Состояние задания сохранено.";
                return;
            }

            job.Status = "Отменено";
            job.CanCancel = false;
            job.CanResume = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private bool CanResumeJob(object parameter)
        {
            FileTransferJobModel job = parameter as FileTransferJobModel;
            return job != null && job.CanResume && _session != null;
        }

        /// <summary>
        /// Does not check job.CanResume, because LoadLastJob calls it directly for auto-start jobs
        /// whose CanResume is already false.
        /// </summary>
        private void ResumeJob(object parameter)
        {
            FileTransferJobModel job = parameter as FileTransferJobModel;
            if (_disposed || !IsConnected || job == null || _session == null)
            {
                return;
            }

            if (!_bridge.ResumeFileJob(_session.Id, job.Id, job.IsRemote))
            {
                Status = "Не удалось продолжить передачу. Состояние задания сохранено.";
                return;
            }

            job.CanResume = false;
            job.CanCancel = true;
            job.Status = "Продолжение...";
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// These overloads default the size to 0, isRemote to false and canCancel to false.
        /// </summary>
        private FileTransferJobModel AddJob(int id, string name, string direction, string from, string to)
        {
            return AddJob(id, name, direction, from, to, 0, false);
        }

        private FileTransferJobModel AddJob(int id, string name, string direction, string from, string to, ulong totalBytes)
        {
            return AddJob(id, name, direction, from, to, totalBytes, false);
        }

        private FileTransferJobModel AddJob(int id, string name, string direction, string from, string to, ulong totalBytes, bool isRemote)
        {
            return AddJob(id, name, direction, from, to, totalBytes, isRemote, false);
        }

        private FileTransferJobModel AddJob(int id, string name, string direction, string from, string to, ulong totalBytes, bool isRemote, bool canCancel)
        {
            FileTransferJobModel job = new FileTransferJobModel
            {
                Id = id,
                Name = name,
                Direction = direction,
                IsRemote = isRemote,
                TotalBytes = totalBytes,
                Status = from + " -> " + to,
                Progress = 0,
                CanCancel = canCancel
            };

            Jobs.Add(job);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            return job;
        }

        private void LoadLastJob(string json)
        {
            if (_session == null)
            {
                return;
            }

            // "count" serves as the restore key. Entries with a non-positive key, a blank path or
            // target, or a key already restored are skipped.
            int restoreIndex = JsonValueReader.GetInt(json, "count", 0);
            string path = JsonValueReader.GetString(json, "path");
            string to = JsonValueReader.GetString(json, "to");
            int fileNum = JsonValueReader.GetInt(json, "fileNum", 0);
            bool showHidden = JsonValueReader.GetBool(json, "showHidden");
            bool isRemote = JsonValueReader.GetBool(json, "isRemote");
            bool autoStart = JsonValueReader.GetBool(json, "autoStart");
            if (restoreIndex <= 0 || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(to) || _restoredFileJobs.Contains(restoreIndex))
            {
                return;
            }

            int id = _bridge.GetNextFileJobId(_session.Id);
            // The job is added only after the bridge accepts AddFileJob, so a refused restore
            // leaves no job.
            if (id == 0 || FindJob(id) != null || !_bridge.AddFileJob(_session.Id, id, 0, path, to, fileNum, showHidden, isRemote))
            {
                Status = "Не удалось восстановить задание передачи файлов.";
                return;
            }

            _restoredFileJobs.Add(restoreIndex);
            FileTransferJobModel job = AddJob(id, GetFileName(path), isRemote ? "На этот ПК" : "На удалённый", path, to, 0, isRemote, autoStart);
            // A restored job either waits for the user, with CanResume set, or runs at once, with
            // CanCancel set, through ResumeJob.
            job.CanResume = !autoStart;
            job.CanCancel = autoStart;
            job.Status = autoStart ? "Продолжение..." : "Можно продолжить";
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            if (autoStart)
            {
                ResumeJob(job);
            }
        }

        private void UpdateJobProgress(string json)
        {
            int id = JsonValueReader.GetInt(json, "id", 0);
            ulong finishedSize = JsonValueReader.GetUInt64(json, "finishedSize", 0);
            FileTransferJobModel job = FindJob(id);
            // Progress is ignored for failed jobs, managed deletions and queued local operations,
            // so it cannot overwrite their status.
            if (job == null || job.TransferFailed || job.IsManagedDeletion || job.IsManagedLocalOperation)
            {
                return;
            }

            job.FinishedBytes = finishedSize;
            if (job.TotalBytes > 0)
            {
                // With a known size, the percent is floored and capped; for example 500 of 2000
                // bytes gives 25.
                job.Progress = Math.Min(100, Math.Floor(finishedSize * 100.0 / job.TotalBytes));
                job.Status = "Передача: " + FormatSize(finishedSize) + " / " + FormatSize(job.TotalBytes);
            }
            else
            {
                // With an unknown size, the first event shows 5 and each later one adds 5, up to
                // 100.
                job.Progress = Math.Min(100, job.Progress <= 0 ? 5 : job.Progress + 5);
                job.Status = "Передача: " + FormatSize(finishedSize);
            }
        }

        private void UpdateJobDone(string json)
        {
            int doneId = JsonValueReader.GetInt(json, "id", 0);
            // A job already marked failed keeps its error even if a completion arrives afterwards.
            if (FindJob(doneId)?.TransferFailed ?? false) { return; }
            if (HandleDeletionStatus(json, null) || (FindJob(doneId)?.IsManagedDeletion ?? false) || (FindJob(doneId)?.IsManagedLocalOperation ?? false)) { return; }
            FileTransferJobModel job = FindJob(JsonValueReader.GetInt(json, "id", 0));
            if (job == null)
            {
                return;
            }

            job.Progress = 100;
            job.Status = "Готово";
            job.CanCancel = false;
            job.CanResume = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            // Both panes are re-read after a transfer, since either side may have gained a file.
            RefreshLocal();
            RefreshRemote();
        }

        private void UpdateJobError(string json)
        {
            int errorId = JsonValueReader.GetInt(json, "id", 0);
            if (HandleDeletionStatus(json, JsonValueReader.GetString(json, "error")) || (FindJob(errorId)?.IsManagedDeletion ?? false) || (FindJob(errorId)?.IsManagedLocalOperation ?? false)) { return; }
            FileTransferJobModel job = FindJob(JsonValueReader.GetInt(json, "id", 0));
            if (job == null)
            {
                return;
            }

            // TransferFailed makes later progress and completion events skip this job.
            job.TransferFailed = true;
            job.Status = "Ошибка: " + JsonValueReader.GetString(json, "error");
            job.CanCancel = false;
            job.CanResume = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }


        private void ApplyLocalDeletionListing(int id, string json, string error) {
            if (_disposed) return;
            // A failed scan is reported to the local driver as a status with file number -1.
            if (error != null) { _localDeletes.HandleStatus(id, -1, error); return; }
            _localDeletes.HandleListing(id, json);
        }

        private bool HandleDeletionStatus(string json, string error) {
            // Payloads flagged isLocalCompletion are claimed without being passed to the remote
            // driver. Otherwise the file number defaults to -1.
            if (JsonValueReader.GetBool(json, "isLocalCompletion")) return true;
            return _remoteDeletes.HandleStatus(JsonValueReader.GetInt(json, "id", 0), JsonValueReader.GetInt(json, "fileNum", -1), error);
        }


        private bool QueueLocalDeletion(int id, string path, int number, PinnedLocalFileSystem.Operation operation) {
            // The operation is queued under the driver's LogicalId for the job, but its result is
            // reported back with the original id and file number.
            return !_disposed && _localFiles.Start(_localDeletes.LogicalId(id), operation, path, null, error => ApplyLocalDeletionStatus(id, number, error));
        }
        private void ApplyLocalDeletionStatus(int id, int number, string error) {
            if (!_disposed) _localDeletes.HandleStatus(id, number, error);
        }
        private bool QueueLocalOperation(FileTransferJobModel job, PinnedLocalFileSystem.Operation operation, string path, string name) {
            // The flag is set before the queue starts, so listings, progress and completion events
            // for this id are ignored.
            job.IsManagedLocalOperation = true;
            return !_disposed && _localFiles.Start(job.Id, operation, path, name, error => _dispatcher.BeginInvoke((Action)(() => CompleteLocalOperation(job, error))));
        }
        private void CompleteLocalOperation(FileTransferJobModel job, string error) {
            // Skips the update when the job was removed or replaced in Jobs, for example by
            // "clear-all-jobs", since the id lookup no longer returns this instance.
            if (_disposed || !ReferenceEquals(FindJob(job.Id), job) || !job.IsManagedLocalOperation) return;
            job.Progress = error == null ? 100 : 0;
            job.Status = error == null ? "Готово" : "Ошибка: " + error;
            job.CanCancel = false; job.CanResume = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            ScheduleRefresh(false);
        }
        private void ReportRemoteDeletion(int id, int progress, string status, bool terminal) {
            if (_disposed) return;
            // Both deletion drivers call this, and calls made off the dispatcher thread are
            // re-posted there.
            if (!_dispatcher.CheckAccess()) {
                _dispatcher.BeginInvoke((Action)(() => ReportRemoteDeletion(id, progress, status, terminal)));
                return;
            }
            FileTransferJobModel job = FindJob(id);
            // After the first terminal report, later reports for the same id are ignored.
            if (job == null || job.RemoteDeletionFinished) return;
            if (terminal) job.RemoteDeletionFinished = true;
            job.Progress = progress; job.Status = status; job.CanCancel = !terminal; job.CanResume = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            // Only a terminal report refreshes the pane on the side where the deletion ran.
            if (terminal) ScheduleRefresh(job.IsRemote);
        }
        /// <summary>
        /// Linear search that returns the first job with the id, or null.
        /// </summary>
        private FileTransferJobModel FindJob(int id)
        {
            foreach (FileTransferJobModel job in Jobs)
            {
                if (job.Id == id)
                {
                    return job;
                }
            }

            return null;
        }

        /// <summary>
        /// Local operations also need a session, because their job ids come from the bridge; only
        /// remote operations need the connection.
        /// </summary>
        private bool CanModify(bool isRemote, out string error)
        {
            if (_session == null)
            {
                error = "Сессия передачи файлов ещё не запущена.";
                return false;
            }
            if (isRemote && !IsConnected)
            {
                error = "Удалённый ПК ещё не подключён.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private void MarkJobError(int id, string error)
        {
            FileTransferJobModel job = FindJob(id);
            if (job != null)
            {
                job.TransferFailed = true;
                job.Status = "Ошибка: " + error;
                job.CanCancel = false;
                job.CanResume = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Each call creates its own one-shot 700 ms timer that stops at its first tick, so several
        /// calls lead to several refreshes.
        /// </summary>
        private void ScheduleRefresh(bool isRemote)
        {
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(700);
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                if (isRemote)
                {
                    RefreshRemote();
                }
                else
                {
                    RefreshLocal();
                }
            };
            timer.Start();
        }

        private void ShowDialog(string type, string title, string text, bool retry)
        {
            DialogType = type;
            DialogTitle = title;
            DialogText = text;
            // The retry flag from the message is stored along with the other dialog fields.
            _dialogRetry = retry;
            IsDialogVisible = true;
        }

        private void HideDialog()
        {
            IsDialogVisible = false;
        }

        private void SaveState()
        {
            // Saved under RemoteId; the constructor loads it with the same key.
            _stateStore.Save(RemoteId, new DalraVio.Client.Wpf.Services.FileTransferStateStore.FileTransferState { LocalPath = LocalPath, RemotePath = RemotePath, LocalShowHidden = LocalShowHidden, RemoteShowHidden = RemoteShowHidden });
        }

        /// <summary>
        /// Examples: "C:\Data\x" gives "C:\Data", "C:\Data" gives "C:", "C:\" and "C:" give "/",
        /// and "/home" gives "/" because its only slash is at index 0.
        /// </summary>
        private static string ParentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path == "/")
            {
                return "/";
            }

            path = path.TrimEnd('\\', '/');
            if (path.Length <= 2 && path.EndsWith(":", StringComparison.Ordinal))
            {
                return "/";
            }

            int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            if (slash <= 0)
            {
                return "/";
            }

            return path.Substring(0, slash);
        }

        /// <summary>
        /// At the virtual root, a drive name such as "C:" becomes "C:\", and other names become
        /// "/name". A blank parent returns the name alone, and otherwise a backslash joins them.
        /// </summary>
        private static string CombinePath(string parent, string name)
        {
            if (string.IsNullOrWhiteSpace(parent) || parent == "/")
            {
                return !string.IsNullOrWhiteSpace(name) && name.Length == 2 && name[1] == ':' ? name + "\\" : (parent == "/" ? "/" + name : name);
            }

            if (parent.EndsWith("\\", StringComparison.Ordinal) || parent.EndsWith("/", StringComparison.Ordinal))
            {
                return parent + name;
            }

            return parent + "\\" + name;
        }

        private static string CombineChildPath(string parent, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return parent ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(parent) || parent == "/")
            {
                return CombinePath(parent, name);
            }
            // A slash is used only when the parent has forward slashes and no backslash. For
            // example, "/srv/data" with "a" gives "/srv/data/a", and "D:\x/y" with "a" gives
            // "D:\x/y\a".
            string separator = parent.IndexOf('/') >= 0 && parent.IndexOf('\\') < 0 ? "/" : "\\";
            if (parent.EndsWith("\\", StringComparison.Ordinal) || parent.EndsWith("/", StringComparison.Ordinal))
            {
                return parent + name;
            }
            return parent + separator + name;
        }

        private static ulong GetKnownTransferSize(FileEntryModel entry)
        {
            return entry == null || entry.IsDirectory ? 0UL : entry.Size;
        }

        /// <summary>
        /// Divides by 1024 up to TB. For example, 1536 gives "1.5 KB", 1023 gives "1023 B", and
        /// 2^50 gives "1024 TB". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatSize(ulong value)
        {
            double display = value;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int index = 0;
            while (display >= 1024 && index < units.Length - 1)
            {
                display = display / 1024;
                index++;
            }

            return index == 0 ? value.ToString() + " B" : display.ToString("0.##") + " " + units[index];
        }

        /// <summary>
        /// Trailing separators are ignored, so "C:\dir\" gives "dir" and "C:\a\b.txt" gives
        /// "b.txt". A path with no separator is returned whole.
        /// </summary>
        private static string GetFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            string trimmed = path.TrimEnd('\\', '/');
            int slash = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            return slash >= 0 && slash + 1 < trimmed.Length ? trimmed.Substring(slash + 1) : trimmed;
        }

        private static string NormalizePathInput(string path)
        {
            // Outer whitespace is trimmed before quotes, so a pasted, quoted "C:\Temp" becomes
            // C:\Temp; a blank result becomes "/".
            string trimmed = (path ?? string.Empty).Trim().Trim('"');
            return string.IsNullOrWhiteSpace(trimmed) ? "/" : trimmed;
        }

        private static bool TryNormalizeName(string name, out string normalizedName, out string error)
        {
            normalizedName = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                error = "Введите имя.";
                return false;
            }
            // Rejects either separator and NUL, so a name can only refer to a single entry inside
            // the current folder.
            if (normalizedName.IndexOf('\\') >= 0 || normalizedName.IndexOf('/') >= 0 || normalizedName.IndexOf('\0') >= 0)
            {
                error = "Имя не должно содержать путь.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static bool IsVirtualRoot(string path)
        {
            return string.IsNullOrWhiteSpace(path) || path == "/";
        }

        /// <summary>
        /// True for the virtual root and for bare drives: "C:\" and "C:" are true, "C:\x" is false.
        /// </summary>
        private static bool IsRootOrDrive(string path)
        {
            if (IsVirtualRoot(path))
            {
                return true;
            }

            string trimmed = path.TrimEnd('\\', '/');
            return trimmed.Length == 2 && trimmed[1] == ':';
        }

        /// <summary>
        /// Unknown values pass through unchanged, and null becomes an empty string.
        /// </summary>
        private static string Translate(string value)
        {
            switch (value)
            {
                case "Connecting...": return "Подключение...";
                case "Logging in...": return "Вход...";
                case "Password Required": return "Требуется пароль";
                case "Connection Error": return "Ошибка подключения";
                default: return value ?? string.Empty;
            }
        }
    }
}
