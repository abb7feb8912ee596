using System;
using System.Globalization;
using System.Threading;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// Applies remote clipboard packets ("round:base64" payloads) one at a time, in arrival order,
    /// off the event thread. The clipboard keeps only the newest content, so a packet still waiting
    /// when a newer one arrives is dropped instead of being written and overwritten.
    /// </summary>
    internal sealed class ClipboardInbox
    {
        /// <summary>
        /// 64 MiB plus 64 KiB of packet after base64 growth, plus the round prefix.
        /// </summary>
        internal const int MaximumPayloadChars = (64 * 1024 * 1024 + 64 * 1024) / 3 * 4 + 4 + 16;
        internal static readonly ClipboardInbox Shared = new ClipboardInbox();

        private sealed class Item
        {
            internal uint Round;
            internal string Packet = string.Empty;
            internal Func<bool>? StillCurrent;
            internal Func<uint, string, int> Apply = null!;
            internal Action<string>? Fail;
        }

        private readonly object gate = new object();
        private Item? pending;
        private bool draining;

        /// <summary>
        /// Returns false only when the payload is over the size limit. Malformed payloads and
        /// failed writes are reported through fail; stillCurrent is asked again right before the
        /// write, and a stale packet is dropped silently.
        /// </summary>
        internal bool Submit(string payload, Func<bool>? stillCurrent, Func<uint, string, int> apply, Action<string>? fail)
        {
            if (payload == null || payload.Length > MaximumPayloadChars) return false;
            var colon = payload.IndexOf(':');
            if (colon <= 0 || colon == payload.Length - 1
                || !uint.TryParse(payload.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var round) || round == 0)
            {
                fail?.Invoke("Clipboard update rejected: malformed packet.");
                return true;
            }
            var item = new Item { Round = round, Packet = payload.Substring(colon + 1), StillCurrent = stillCurrent, Apply = apply, Fail = fail };
            lock (gate)
            {
                pending = item;
                if (draining) return true;
                draining = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Drain());
            return true;
        }

        private void Drain()
        {
            while (true)
            {
                Item? item;
                lock (gate)
                {
                    item = pending;
                    pending = null;
                    if (item == null) { draining = false; return; }
                }
                try
                {
                    if (item.StillCurrent != null && !item.StillCurrent()) continue;
                    if (item.Apply(item.Round, item.Packet) < 0) item.Fail?.Invoke("Clipboard update failed.");
                }
                catch (Exception ex)
                {
                    WpfClientLog.Error("WPF remote clipboard apply failed.", ex);
                    item.Fail?.Invoke("Clipboard update failed: " + ex.Message);
                }
            }
        }
    }
}
