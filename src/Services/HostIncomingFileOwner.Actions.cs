using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed partial class HostIncomingFileOwner
    {
        /// <summary>
        /// The peer's file-manager requests. Changes to the disk answer Done, listings answer Dir
        /// or EmptyDirs; a failed request answers Error under the request's id (0 for a plain
        /// directory read).
        /// </summary>
        private async Task HandleActionAsync(Hbb.FileAction action, CancellationToken token)
        {
            int id = 0;
            try
            {
                switch (action.UnionCase)
                {
                    case Hbb.FileAction.UnionOneofCase.ReadDir:
                        await Reply(new Hbb.FileResponse { Dir = ListDirectory(action.ReadDir.Path, action.ReadDir.IncludeHidden, 0) }, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.ReadEmptyDirs:
                        await Reply(new Hbb.FileResponse { EmptyDirs = ListEmpty(action.ReadEmptyDirs.Path, action.ReadEmptyDirs.IncludeHidden) }, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.AllFiles:
                        id = action.AllFiles.Id;
                        var directory = new Hbb.FileDirectory { Id = id, Path = RequirePath(action.AllFiles.Path) };
                        using (var listing = new TransferDiskJob(directory.Path, false, 0, false))
                        {
                            listing.Collect(action.AllFiles.IncludeHidden);
                            directory.Entries.Add(listing.Entries);
                        }
                        await Reply(new Hbb.FileResponse { Dir = directory }, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.Send:
                        id = action.Send.Id;
                        await StartSendAsync(action.Send, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.Receive:
                        id = action.Receive.Id;
                        await StartReceiveAsync(action.Receive, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.SendConfirm:
                        Confirm(action.SendConfirm);
                        return;
                    case Hbb.FileAction.UnionOneofCase.Cancel:
                        Cancel(action.Cancel.Id);
                        return;
                    case Hbb.FileAction.UnionOneofCase.Create:
                        id = action.Create.Id;
                        Directory.CreateDirectory(RequirePath(action.Create.Path));
                        break;
                    case Hbb.FileAction.UnionOneofCase.RemoveDir:
                        id = action.RemoveDir.Id;
                        Directory.Delete(RequirePath(action.RemoveDir.Path), action.RemoveDir.Recursive);
                        break;
                    case Hbb.FileAction.UnionOneofCase.RemoveFile:
                        id = action.RemoveFile.Id;
                        File.Delete(RequirePath(action.RemoveFile.Path));
                        await Reply(new Hbb.FileResponse { Done = new Hbb.FileTransferDone { Id = id, FileNum = action.RemoveFile.FileNum } }, token).ConfigureAwait(false);
                        return;
                    case Hbb.FileAction.UnionOneofCase.Rename:
                        id = action.Rename.Id;
                        string from = RequirePath(action.Rename.Path), name = action.Rename.NewName ?? "";
                        if (name.Length == 0 || name != Path.GetFileName(name)) throw new InvalidDataException("A plain new name is required.");
                        string to = Path.Combine(Path.GetDirectoryName(from) ?? from, name);
                        if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
                        break;
                    default:
                        return;
                }
                await Reply(new Hbb.FileResponse { Done = new Hbb.FileTransferDone { Id = id } }, token).ConfigureAwait(false);
            }
            catch (Exception error) when (!(error is OperationCanceledException))
            {
                await Reply(new Hbb.FileResponse { Error = new Hbb.FileTransferError { Id = id, Error = error.Message } }, token).ConfigureAwait(false);
            }
        }

        private Task Reply(Hbb.FileResponse response, CancellationToken token) => send(new Hbb.Message { FileResponse = response }, token);
    }
}
