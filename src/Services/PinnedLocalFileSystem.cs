using System;
using System.IO;
using System.Security;

namespace DalraVio.Client.Wpf.Services;

/// <summary>
/// Local file-manager changes that never act through a link. Right before each change every folder
/// between the drive root and the target must be a real folder (no symlink, junction or other
/// reparse point), so a folder swapped for a link after a listing cannot send a delete or rename
/// elsewhere. A link that is itself the target is removed or renamed as the link.
/// </summary>
internal static class PinnedLocalFileSystem
{
    internal enum Operation { RemoveFile, RemoveEmptyTree, CreateDirectory, Rename }

    /// <summary>
    /// Runs one operation; a refusal or failure throws (see IsFileError). Rename takes the new bare
    /// name in newName; RemoveEmptyTree removes a folder whose subtree holds only empty real
    /// folders.
    /// </summary>
    internal static void Apply(Operation operation, string path, string? newName)
    {
        string full = RequireRealParents(path);
        switch (operation)
        {
            case Operation.RemoveFile:
                FileAttributes attributes = File.GetAttributes(full);
                if ((attributes & FileAttributes.Directory) == 0) File.Delete(full);
                else if ((attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(full);
                else throw new IOException("Это папка, а не файл: " + full);
                break;
            case Operation.RemoveEmptyTree:
                RemoveTree(new DirectoryInfo(full));
                break;
            case Operation.CreateDirectory:
                if (File.Exists(full) || Directory.Exists(full)) throw new IOException("Уже существует: " + full);
                Directory.CreateDirectory(full);
                break;
            case Operation.Rename:
                if (string.IsNullOrEmpty(newName) || newName != Path.GetFileName(newName) || newName == "." || newName == "..")
                    throw new ArgumentException("Имя не должно содержать путь.");
                string target = Path.Combine(Path.GetDirectoryName(full), newName);
                bool caseOnly = string.Equals(full, target, StringComparison.OrdinalIgnoreCase);
                if (!caseOnly && (File.Exists(target) || Directory.Exists(target))) throw new IOException("Уже существует: " + target);
                if ((File.GetAttributes(full) & FileAttributes.Directory) == 0) { File.Move(full, target); break; }
                // Directory.Move refuses a change of letter case only, so that goes through a
                // temporary name.
                if (caseOnly) { string temporary = target + "." + Guid.NewGuid().ToString("N"); Directory.Move(full, temporary); full = temporary; }
                Directory.Move(full, target);
                break;
        }
    }

    /// <summary>
    /// The full path without trailing separators, once each folder above it (the root excepted)
    /// exists and is no link. The root itself is refused.
    /// </summary>
    internal static string RequireRealParents(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        if (full.Length > root.Length) full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (full.Length <= root.Length) throw new IOException("Корень диска изменять нельзя.");
        for (DirectoryInfo? folder = new DirectoryInfo(full).Parent; folder?.Parent != null; folder = folder.Parent)
        {
            if (!folder.Exists) throw new DirectoryNotFoundException("Папка не найдена: " + folder.FullName);
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Путь проходит через ссылку: " + folder.FullName);
        }
        return full;
    }

    /// <summary>
    /// The exceptions a file-system call gives for a bad path, a refusal or a failed change.
    /// </summary>
    internal static bool IsFileError(Exception exception)
    {
        return exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException ||
            exception is NotSupportedException || exception is SecurityException;
    }

    private static void RemoveTree(DirectoryInfo folder)
    {
        if ((folder.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            throw new IOException("Не папка или ссылка: " + folder.FullName);
        foreach (DirectoryInfo child in folder.GetDirectories()) RemoveTree(child);
        folder.Delete(false);
    }
}
