/*
 * Nested helper types for the remote session window: a disposable holder for one cached remote
 * cursor and a plain property bag for message-box payloads. The cache entry keeps the image, the
 * local cursor and the memory stream passed with it, plus hotspot and pixel size, and releases the
 * cursor and stream together when disposed.
 */
using DalraVio.Client.Wpf.Infrastructure;
using DalraVio.Client.Wpf.Services;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow
    {
        /// <summary>
        /// Treats the local cursor and its stream as owned resources: once Dispose runs, the entry
        /// no longer exposes any of them.
        /// </summary>
        private sealed class RemoteCursorCacheEntry : IDisposable
        {
            public RemoteCursorCacheEntry(
                ImageSource image,
                Cursor localCursor,
                MemoryStream localCursorStream,
                double hotX,
                double hotY,
                int width,
                int height)
            {
                Image = image;
                LocalCursor = localCursor;
                LocalCursorStream = localCursorStream;
                HotX = hotX;
                HotY = hotY;
                Width = width;
                Height = height;
            }

            public ImageSource Image { get; private set; }
            public Cursor LocalCursor { get; private set; }
            public MemoryStream LocalCursorStream { get; private set; }
            public double HotX { get; private set; }
            public double HotY { get; private set; }
            public int Width { get; private set; }
            public int Height { get; private set; }

            public void Dispose()
            {
                // The references are captured before the properties are nulled, so a second
                // Dispose call finds nulls and does nothing.
                Cursor localCursor = LocalCursor;
                MemoryStream localCursorStream = LocalCursorStream;
                Image = null;
                LocalCursor = null;
                LocalCursorStream = null;
                try
                {
                    if (localCursor != null)
                    {
                        localCursor.Dispose();
                    }
                }
                finally
                {
                    // The stream is released in finally so it is still disposed when disposing the
                    // cursor throws.
                    if (localCursorStream != null) localCursorStream.Dispose();
                }
            }
        }

        /// <summary>
        /// A property bag with no logic; any field left unset stays null, and Retry defaults to
        /// false.
        /// </summary>
        private sealed class MsgBoxPayload
        {
            public string Type { get; set; }
            public string Title { get; set; }
            public string Text { get; set; }
            public string Link { get; set; }
            public bool Retry { get; set; }
        }
    }
}
