using System.Text;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Packets for the native file-job control call (dalravio_wpf_file_control_v1): a UTF-8 JSON object
/// {"version":1,"command":…} with the job's fields in the camelCase names of the file-job events.
/// A path the protocol cannot carry gives null, which the bridge refuses.
/// </summary>
internal static class FileTransferControl
{
    /// <summary>restored marks a job brought back from an earlier session ("add-job").</summary>
    internal static byte[]? Start(bool restored, int id, int fileType, string path, string to, int fileNum, bool includeHidden, bool isRemote)
    {
        if (RemoteFileActionBuilder.PathBytes(path) <= 0 || RemoteFileActionBuilder.PathBytes(to) <= 0) return null;
        return Packet(new { version = 1, command = restored ? "add-job" : "send-files", id, fileType, path, to, fileNum, includeHidden, isRemote });
    }

    internal static byte[] Cancel(int id) => Packet(new { version = 1, command = "cancel-job", id });

    internal static byte[] Resume(int id, bool isRemote) => Packet(new { version = 1, command = "resume-job", id, isRemote });

    internal static byte[] Confirm(int id, int fileNum, bool needOverride, bool remember, bool isUpload) =>
        Packet(new { version = 1, command = "confirm-override-file", id, fileNum, needOverride, remember, isUpload });

    private static byte[] Packet(object value) => Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
}
