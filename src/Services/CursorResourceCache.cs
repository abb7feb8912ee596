using System;
using System.Collections.Generic;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// A bounded cache of decoded remote cursors keyed by cursor id. It owns its entries: a
    /// replaced, evicted or cleared entry is disposed, and a dispose failure goes to the callback
    /// instead of the caller. The least recently used entry is evicted first.
    /// </summary>
    internal sealed class CursorResourceCache<T> where T : class, IDisposable
    {
        internal const int Capacity = 64;
        private readonly Action<Exception> onReleaseError;
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, T>>> map =
            new Dictionary<string, LinkedListNode<KeyValuePair<string, T>>>(StringComparer.Ordinal);
        private readonly LinkedList<KeyValuePair<string, T>> order = new LinkedList<KeyValuePair<string, T>>();

        internal CursorResourceCache(Action<Exception> onReleaseError)
        {
            this.onReleaseError = onReleaseError ?? throw new ArgumentNullException(nameof(onReleaseError));
        }

        internal bool TryGetValue(string key, out T value)
        {
            if (key != null && map.TryGetValue(key, out var node))
            {
                order.Remove(node);
                order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            value = null!;
            return false;
        }

        /// <summary>
        /// Stores value under key; the entry it replaces is disposed unless it is the same object.
        /// </summary>
        internal void Replace(string key, T value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (map.TryGetValue(key, out var old))
            {
                order.Remove(old);
                map.Remove(key);
                if (!ReferenceEquals(old.Value.Value, value)) Release(old.Value.Value);
            }
            map[key] = order.AddFirst(new KeyValuePair<string, T>(key, value));
            while (order.Count > Capacity)
            {
                var last = order.Last;
                order.RemoveLast();
                map.Remove(last.Value.Key);
                Release(last.Value.Value);
            }
        }

        internal void Clear()
        {
            var entries = new List<KeyValuePair<string, T>>(order);
            order.Clear();
            map.Clear();
            foreach (var entry in entries) Release(entry.Value);
        }

        private void Release(T value)
        {
            try { value.Dispose(); }
            catch (Exception ex) { onReleaseError(ex); }
        }
    }
}
