using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// A local folder as a folder-files listing: {"id","path","is_local":true,"only_count":false,
/// "num_entries","entries":[{"name","entry_type","is_hidden","size","modified_time"}]}, the keys
/// the file manager reads for remote listings. Entry types are the protocol's: 0 folder, 2 folder
/// link, 3 drive, 4 file, 5 file link; modified_time is in Unix seconds. A failure gives
/// {"error":text}.
/// </summary>
internal static class LocalDirectoryReader
{
    /// <summary>"/" or a blank path lists the drives (as "C:") under the empty path.</summary>
    internal static string Read(string path, bool includeHidden)
    {
        try
        {
            var entries = new List<Dictionary<string, object>>();
            if (string.IsNullOrWhiteSpace(path) || path == "/")
            {
                foreach (string drive in Environment.GetLogicalDrives())
                    entries.Add(new Dictionary<string, object> { ["name"] = drive.TrimEnd('\\'), ["entry_type"] = 3, ["is_hidden"] = false, ["size"] = 0UL, ["modified_time"] = 0UL });
                return Listing(0, string.Empty, entries);
            }
            foreach (FileSystemInfo item in new DirectoryInfo(path).EnumerateFileSystemInfos())
                if (includeHidden || (item.Attributes & FileAttributes.Hidden) == 0) entries.Add(Entry(item, item.Name));
            return Listing(0, path, entries);
        }
        catch (Exception ex) when (PinnedLocalFileSystem.IsFileError(ex))
        {
            return new JavaScriptSerializer().Serialize(new { error = ex.Message });
        }
    }

    internal static Dictionary<string, object> Entry(FileSystemInfo item, string name)
    {
        bool link = (item.Attributes & FileAttributes.ReparsePoint) != 0;
        return new Dictionary<string, object>
        {
            ["name"] = name,
            ["entry_type"] = item is DirectoryInfo ? (link ? 2 : 0) : (link ? 5 : 4),
            ["is_hidden"] = (item.Attributes & FileAttributes.Hidden) != 0,
            ["size"] = item is FileInfo file ? (ulong)file.Length : 0UL,
            ["modified_time"] = (ulong)Math.Max(0L, new DateTimeOffset(item.LastWriteTimeUtc).ToUnixTimeSeconds())
        };
    }

    internal static string Listing(int id, string path, List<Dictionary<string, object>> entries)
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(
            new { id, path, is_local = true, only_count = false, num_entries = entries.Count, entries });
    }
}
