using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Writes a peer's clipboard packet (base64 MultiClipboards) into the local clipboard on the UI
    /// thread. Results: 1 written, 0 nothing to write or no longer current, -1 bad packet or the
    /// clipboard stayed locked.
    /// </summary>
    internal static class ManagedClipboardWriter
    {
        internal static int ApplyNormalized(string? normalized, bool textOnly, Func<bool>? stillCurrent)
        {
            MultiClipboards packet;
            try
            {
                packet = MultiClipboards.Parser.ParseFrom(Convert.FromBase64String(normalized ?? string.Empty));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidProtocolBufferException)
            {
                WpfClientLog.Info("WPF remote clipboard packet is malformed: " + ex.Message);
                return -1;
            }
            string? text = null;
            byte[]? png = null;
            foreach (var item in packet.Clipboards)
            {
                if (item.Format == ClipboardFormat.Text && text == null) text = item.Content.ToStringUtf8();
                else if (item.Format == ClipboardFormat.ImagePng && !textOnly && png == null) png = item.Content.ToByteArray();
            }
            if (text == null && png == null) return 0;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted) return 0;
            return dispatcher.CheckAccess()
                ? Write(text, png, stillCurrent)
                : dispatcher.Invoke(new Func<int>(() => Write(text, png, stillCurrent)), DispatcherPriority.Send);
        }

        private static int Write(string? text, byte[]? png, Func<bool>? stillCurrent)
        {
            if (stillCurrent != null && !stillCurrent()) return 0;
            var data = new DataObject();
            if (text != null) data.SetText(text, TextDataFormat.UnicodeText);
            if (png != null)
            {
                try
                {
                    data.SetImage(BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
                    data.SetData("PNG", new MemoryStream(png));
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is FileFormatException || ex is ArgumentException)
                {
                    WpfClientLog.Info("WPF remote clipboard image is not a valid PNG: " + ex.Message);
                    if (text == null) return -1;
                }
            }
            // Another process may hold the clipboard open: 8 tries, 40 ms apart.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true);
                    return 1;
                }
                catch (COMException)
                {
                    Thread.Sleep(40);
                }
            }
            WpfClientLog.Info("WPF remote clipboard write failed: the clipboard stayed locked.");
            return -1;
        }
    }
}
