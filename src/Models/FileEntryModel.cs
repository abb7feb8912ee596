namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// A row of the local or remote file list. EntryType is the protocol's file type: 0 directory,
    /// 2 directory link, 3 drive, 4 file, 5 file link.
    /// </summary>
    public sealed class FileEntryModel
    {
        public string Name { get; set; }
        public int EntryType { get; set; }
        public bool IsHidden { get; set; }
        public ulong Size { get; set; }
        public ulong ModifiedTime { get; set; }
        public bool IsRemote { get; set; }
        public string ParentPath { get; set; }

        /// <summary>
        /// Directories, directory links and drives can be opened.
        /// </summary>
        public bool IsDirectory { get { return EntryType >= 0 && EntryType <= 3; } }

        /// <summary>
        /// ParentPath joined with Name by the separator the parent already uses; a drive name
        /// such as "C:" under an empty parent becomes "C:\".
        /// </summary>
        public string FullPath
        {
            get
            {
                string parent = ParentPath ?? string.Empty;
                string name = Name ?? string.Empty;
                if (parent.Length == 0) return name.Length == 2 && name[1] == ':' ? name + "\\" : name;
                if (parent.EndsWith("\\") || parent.EndsWith("/")) return parent + name;
                return parent + (parent.IndexOf('/') >= 0 && parent.IndexOf('\\') < 0 ? "/" : "\\") + name;
            }
        }
    }
}
