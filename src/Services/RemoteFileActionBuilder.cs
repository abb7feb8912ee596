/*
 * Builds Google.Protobuf FileAction messages for remote file operations and returns their
 * serialized bytes as base64 text. Each builder first checks its path with Valid, which relies on
 * PathBytes, and returns null instead of a message when a check fails. Only the two read-directory
 * builders accept an empty or null path, which they send as empty; the others require non-empty
 * text. The directory deletion code also uses PathBytes to bound full paths.
 */
using System;
using System.Text;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services;

    internal static class RemoteFileActionBuilder
    {
        /// <summary>
        /// Limit on a path's UTF-8 size: 131,072 bytes.
        /// </summary>
        internal const int MaximumPathBytes = 128 * 1024;
        /// <summary>
        /// A throwing encoder: GetByteCount raises EncoderFallbackException on an unpaired
        /// surrogate, which PathBytes turns into -1.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static string ReadDirectory(string path, bool hidden)
        {
            // A null path passes as empty and is sent as an empty string.
            if (!Valid(path ?? "", true)) return null;
            return Encode(new FileAction { ReadDir = new ReadDir
                { Path = path ?? "", IncludeHidden = hidden } });
        }

        internal static string ReadEmptyDirectories(string path, bool hidden)
        {
            if (!Valid(path ?? "", true)) return null;
            return Encode(new FileAction { ReadEmptyDirs = new ReadEmptyDirs
                { Path = path ?? "", IncludeHidden = hidden } });
        }

        internal static string ReadAllFiles(int id, string path, bool hidden)
        {
            if (!Valid(path, false)) return null;
            return Encode(new FileAction {
                AllFiles = new ReadAllFiles { Id = id, Path = path, IncludeHidden = hidden } });
        }

        internal static string CreateDirectory(int id, string path)
        {
            if (!Valid(path, false)) return null;
            return Encode(new FileAction { Create = new FileDirCreate { Id = id, Path = path } });
        }

        internal static string RemoveDirectory(int id, string path)
        {
            if (!Valid(path, false)) return null;
            // Recursive must stay true: the official Sciter client sends true,
            // while current OSS treats false as emptiness-only Remove/Rmdir.
            return Encode(new FileAction { RemoveDir = new FileRemoveDir
                { Id = id, Path = path, Recursive = true } });
        }

        // fileNumber is the zero-based index of the file in the complete listing.
        // Sending it lets the client correlate each unordered file result precisely.
        internal static string RemoveFile(int id, string path, int fileNumber)
        {
            if (!Valid(path, false)) return null;
            return Encode(new FileAction { RemoveFile = new FileRemoveFile
                { Id = id, Path = path, FileNum = fileNumber } });
        }

        internal static string RenameFile(int id, string path, string newName)
        {
            // The new name must pass the same checks as the path.
            if (!Valid(path, false) || !Valid(newName, false)) return null;
            return Encode(new FileAction { Rename = new FileRename { Id = id, Path = path, NewName = newName } });
        }

        private static bool Valid(string value, bool allowEmpty)
        {
            return value != null && (allowEmpty || value.Length != 0) && PathBytes(value) >= 0;
        }

        /// <summary>
        /// Returns the UTF-8 byte count, or -1 for null, for text containing NUL, for text longer
        /// than the limit in characters (each char needs at least one byte, so it could not fit),
        /// for unencodable text, or for a byte count above the limit. Example: 'é' gives 2.
        /// </summary>
        internal static int PathBytes(string value)
        {
            if (value == null || value.Length > MaximumPathBytes || value.IndexOf('\0') >= 0) return -1;
            try
            {
                var encoded = Utf8.GetByteCount(value);
                return encoded <= MaximumPathBytes ? encoded : -1;
            }
            catch (EncoderFallbackException) { return -1; }
        }

        private static string Encode(FileAction action)
        {
            // ToByteArray serializes the message, and base64 lets the bytes travel as text.
            return Convert.ToBase64String(action.ToByteArray());
        }
    }
