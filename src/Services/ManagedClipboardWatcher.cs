using System;
using System.Runtime.InteropServices;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Interop;
using System.Windows.Threading;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Sends local clipboard changes to the peer. A message-only window on the creating (UI)
    /// thread receives WM_CLIPBOARDUPDATE. Changes made by this program's own remote writes, and
    /// content equal to what was last sent, are not sent again.
    /// </summary>
    internal sealed class ManagedClipboardWatcher : IDisposable
    {
        private const int WmClipboardUpdate = 0x031D;
        private readonly Func<bool> enabled;
        private readonly Action<MultiClipboards> send;
        private readonly Action<Cliprdr> sendFiles;
        private readonly object gate = new object();
        private readonly HwndSource window;
        private uint ownSequence;
        private MultiClipboards? lastText;
        private Cliprdr? lastFiles;
        private bool disposed;

        internal ManagedClipboardWatcher(Func<bool> enabled, Action<MultiClipboards> send, Action<Cliprdr> sendFiles)
        {
            this.enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
            this.send = send ?? throw new ArgumentNullException(nameof(send));
            this.sendFiles = sendFiles ?? throw new ArgumentNullException(nameof(sendFiles));
            window = new HwndSource(new HwndSourceParameters("DalraVio clipboard watcher") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            window.AddHook(Hook);
            if (!AddClipboardFormatListener(window.Handle))
                WpfClientLog.Info("WPF clipboard watcher could not register: error " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// An empty packet marks the current clipboard as this program's own write (a remote
        /// update just applied); a non-empty one is content about to be sent.
        /// </summary>
        internal void RememberLocalWrite(MultiClipboards? packet)
        {
            lock (gate)
            {
                if (packet == null || packet.Clipboards.Count == 0)
                {
                    // The clipboard now holds the peer's content, so a later copy of what was last
                    // sent must go out again.
                    ownSequence = GetClipboardSequenceNumber();
                    lastText = null;
                    lastFiles = null;
                }
                else lastText = packet.Clone();
            }
        }

        internal void RememberLocalWrite(Cliprdr? files)
        {
            lock (gate) lastFiles = files?.Clone();
        }

        private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmClipboardUpdate)
            {
                handled = true;
                // Deferred so a remote write finishing on another thread can mark itself first.
                window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnClipboardChanged));
            }
            return IntPtr.Zero;
        }

        private void OnClipboardChanged()
        {
            try
            {
                lock (gate)
                {
                    if (disposed || GetClipboardSequenceNumber() == ownSequence) return;
                }
                if (!enabled()) return;
                if (Clipboard.ContainsFileDropList())
                {
                    var files = ManagedFileClipboard.Capture();
                    bool same;
                    lock (gate) same = files != null && files.Equals(lastFiles);
                    if (files != null && !same) sendFiles(files);
                    return;
                }
                if (!Clipboard.ContainsText()) return;
                var packet = ManagedClipboardReader.FromUnicodeText(Clipboard.GetText(TextDataFormat.UnicodeText));
                bool repeated;
                lock (gate) repeated = packet != null && packet.Equals(lastText);
                if (packet != null && !repeated) send(packet);
            }
            catch (Exception ex) when (ex is COMException || ex is ExternalException || ex is InvalidOperationException)
            {
                WpfClientLog.Info("WPF clipboard watcher could not read the clipboard: " + ex.Message);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
            }
            void close()
            {
                RemoveClipboardFormatListener(window.Handle);
                window.RemoveHook(Hook);
                window.Dispose();
            }
            if (window.Dispatcher.CheckAccess()) close();
            else window.Dispatcher.BeginInvoke(new Action(close));
        }

        [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    }
}
