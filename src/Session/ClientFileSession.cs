using System;
using System.Threading;
using System.Threading.Tasks;
using Hbb;

namespace DalraVio.Session
{
    /// <summary>
    /// A file-manager session: a <see cref="ClientSession"/> whose file traffic goes to a
    /// <see cref="FileTransferSession"/>. When the link ends, the commands are stopped and the
    /// unfinished jobs handed to <c>saveJobs</c> for a later resume.
    /// </summary>
    internal sealed class ClientFileSession : IDisposable
    {
        private readonly ClientSession session;
        private readonly FileTransferSession files;
        private readonly Func<TransferResumeInfo[], Task> saveJobs;
        private readonly Func<Task> stopCommands;

        internal ClientFileSession(PeerConnection transport, LoginRequest profile, Action<TransferEvent> onTransfer,
            Func<TransferResumeInfo[], Task> saveJobs, Func<Task> stopCommands)
        {
            session = new ClientSession(transport, profile);
            files = new FileTransferSession(session.SendAsync, onTransfer,
                () => session.State == ClientSessionState.Authorized && session.IsPermissionEnabled(PermissionInfo.Types.Permission.File));
            this.saveJobs = saveJobs ?? throw new ArgumentNullException(nameof(saveJobs));
            this.stopCommands = stopCommands ?? throw new ArgumentNullException(nameof(stopCommands));
        }

        internal async Task RunAsync(Func<Message, Task> receive, CancellationToken token)
        {
            using (var pump = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task uploads = files.RunAsync(pump.Token);
                try
                {
                    await session.RunAsync(async message =>
                    {
                        if (!await files.ReceiveAsync(message, token).ConfigureAwait(false)) await receive(message).ConfigureAwait(false);
                    }, token).ConfigureAwait(false);
                }
                finally
                {
                    pump.Cancel();
                    await uploads.ConfigureAwait(false);
                    await stopCommands().ConfigureAwait(false);
                    await saveJobs(files.PendingJobs()).ConfigureAwait(false);
                }
            }
        }

        internal Task LoginAsync(string password, byte[] savedDigest, OSLogin osLogin, CancellationToken token)
            => session.LoginAsync(password, savedDigest, osLogin, token);

        internal Task SendTwoFactorAsync(string code, byte[] deviceIdentity, CancellationToken token)
            => session.SendTwoFactorAsync(code, deviceIdentity, token);

        internal Task SendDirectoryActionAsync(FileAction action, CancellationToken token)
            => session.SendAsync(new Message { FileAction = action }, token);

        internal Task StartTransferAsync(int id, string localPath, string remotePath, bool upload, bool includeHidden, bool peerWindows,
            int fileNumber, bool restored, CancellationToken token)
            => files.StartAsync(id, localPath, remotePath, upload, includeHidden, peerWindows, fileNumber, restored, token);

        internal Task ResumeTransferAsync(int id, bool peerWindows, CancellationToken token) => files.ResumeAsync(id, peerWindows, token);

        internal Task CancelTransferAsync(int id, CancellationToken token) => files.CancelAsync(id, token);

        internal Task ConfirmTransferAsync(int id, int fileNumber, bool overwrite, bool remember, CancellationToken token)
            => files.ConfirmAsync(id, fileNumber, overwrite, remember, token);

        public void Dispose()
        {
            session.Dispose();
            files.Dispose();
        }
    }
}
