/*
 * Caps the terminal text window at MaximumChars by keeping the newest text behind a fixed marker
 * line.
 */
namespace DalraVio.Client.Wpf.Services
{
    internal static class TerminalHistory
    {
        internal const int MaximumChars = 512 * 1024;
        internal const string Marker = "[Ранняя история терминала удалена из окна из-за ограничения размера.]\r\n";
        internal static string Trim(string current, string incoming)
        {
            current = current ?? string.Empty; incoming = incoming ?? string.Empty;
            int capacity = MaximumChars - Marker.Length;
            if (incoming.Length >= capacity) return Marker + Tail(incoming, capacity);
            // The result never exceeds MaximumChars. For example, with 1000 incoming chars,
            // current keeps only its last capacity minus 1000 chars. When incoming alone fills
            // capacity, only its own tail is kept.
            return Marker + Tail(current, capacity - incoming.Length) + incoming;
        }
        private static string Tail(string value, int count)
        {
            int start = System.Math.Max(0, value.Length - count);
            if (start > 0 && start < value.Length)
            {
                // Moving the cut one char forward keeps a surrogate pair or a CR LF pair from
                // being split. The tail may therefore be one char shorter than asked.
                if ((char.IsLowSurrogate(value[start]) && char.IsHighSurrogate(value[start - 1])) || (value[start] == '\n' && value[start - 1] == '\r')) start++;
            }
            return value.Substring(start);
        }
    }
}
