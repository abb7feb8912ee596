using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// The file manager's last folders and show-hidden switches per peer id, kept for this user as one
/// JSON object {peerId: state} in %LocalAppData%\DalraVio\file-transfer-state.json. A missing or
/// unreadable file reads as default state; a failed save is logged.
/// </summary>
internal sealed class FileTransferStateStore
{
    private static readonly object Sync = new object();
    private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraVio", "file-transfer-state.json");

    internal sealed class FileTransferState
    {
        public string? LocalPath { get; set; }
        public string? RemotePath { get; set; }
        public bool LocalShowHidden { get; set; }
        public bool RemoteShowHidden { get; set; }
    }

    internal FileTransferState Load(string remoteId)
    {
        lock (Sync) return ReadAll().TryGetValue(remoteId ?? string.Empty, out FileTransferState? state) && state != null ? state : new FileTransferState();
    }

    internal void Save(string remoteId, FileTransferState state)
    {
        lock (Sync)
        {
            try
            {
                Dictionary<string, FileTransferState> all = ReadAll();
                all[remoteId ?? string.Empty] = state;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(all));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                WpfClientLog.Info("WPF file-transfer state could not be saved: " + ex.Message);
            }
        }
    }

    private Dictionary<string, FileTransferState> ReadAll()
    {
        try
        {
            if (File.Exists(path)) return new JavaScriptSerializer().Deserialize<Dictionary<string, FileTransferState>>(File.ReadAllText(path)) ?? new Dictionary<string, FileTransferState>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
        {
            WpfClientLog.Info("WPF file-transfer state could not be read: " + ex.Message);
        }
        return new Dictionary<string, FileTransferState>();
    }
}
