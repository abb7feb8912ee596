using DalraVio.Client.Wpf.Infrastructure;

namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One transfer, delete or rename job in the file transfer list.
    /// </summary>
    public sealed class FileTransferJobModel : ObservableObject
    {
        private string _status;
        private double _progress;
        private bool _canCancel;
        private bool _canResume;
        private ulong _finishedBytes;

        public int Id { get; set; }
        public string Name { get; set; }
        public string Direction { get; set; }
        public bool IsRemote { get; set; }
        public ulong TotalBytes { get; set; }
        public bool TransferFailed { get; set; }
        public bool IsManagedRemoteDeletion { get; set; }
        public bool IsManagedLocalDeletion { get; set; }
        public bool IsManagedLocalOperation { get; set; }
        /// <summary>
        /// Set once a managed deletion has reached its final state, so later replies are ignored.
        /// </summary>
        public bool RemoteDeletionFinished { get; set; }

        /// <summary>
        /// A recursive deletion run by this process (remote or local) rather than by the bridge.
        /// </summary>
        public bool IsManagedDeletion { get { return IsManagedRemoteDeletion || IsManagedLocalDeletion; } }

        public string Status { get { return _status; } set { SetProperty(ref _status, value); } }
        /// <summary>
        /// Percent, 0 to 100.
        /// </summary>
        public double Progress { get { return _progress; } set { SetProperty(ref _progress, value); } }
        public bool CanCancel { get { return _canCancel; } set { SetProperty(ref _canCancel, value); } }
        public bool CanResume { get { return _canResume; } set { SetProperty(ref _canResume, value); } }
        public ulong FinishedBytes { get { return _finishedBytes; } set { SetProperty(ref _finishedBytes, value); } }
    }
}
