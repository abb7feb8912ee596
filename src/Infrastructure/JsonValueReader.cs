using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalraVio.Client.Wpf.Infrastructure
{
    /// <summary>
    /// Reads single top-level fields of a JSON object text (bridge events, the update feed) without
    /// building a model. Nested values are skipped whole, so a nested key never shadows a top-level
    /// one. A missing key, a value of another JSON type or malformed text gives the default.
    /// </summary>
    internal static class JsonValueReader
    {
        public static string GetString(string json, string key)
        {
            int start = FindValue(json, key);
            return start >= 0 && json[start] == '"' ? ReadString(json, start, out _) : string.Empty;
        }

        public static bool GetBool(string json, string key)
        {
            int start = FindValue(json, key);
            return start >= 0 && string.CompareOrdinal(json, start, "true", 0, 4) == 0 && SkipValue(json, start) == start + 4;
        }

        public static int GetInt(string json, string key, int defaultValue = 0)
        {
            return int.TryParse(Literal(json, key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public static ulong GetUInt64(string json, string key, ulong defaultValue)
        {
            return ulong.TryParse(Literal(json, key), NumberStyles.None, CultureInfo.InvariantCulture, out ulong value) ? value : defaultValue;
        }

        /// <summary>
        /// The array's JSON text, or an empty string when the key is missing or not an array.
        /// </summary>
        public static string GetArray(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0 || json[start] != '[') return string.Empty;
            int end = SkipValue(json, start);
            return end < 0 ? string.Empty : json.Substring(start, end - start);
        }

        /// <summary>
        /// Yields the JSON text of each object element of an array text; other elements are passed
        /// over.
        /// </summary>
        public static IEnumerable<string> EnumerateObjects(string arrayJson)
        {
            int index = SkipSpace(arrayJson, 0);
            if (index < 0 || arrayJson[index] != '[') yield break;
            index = SkipSpace(arrayJson, index + 1);
            while (index >= 0 && arrayJson[index] != ']')
            {
                int end = SkipValue(arrayJson, index);
                if (end < 0) yield break;
                if (arrayJson[index] == '{') yield return arrayJson.Substring(index, end - index);
                index = SkipSpace(arrayJson, end);
                if (index >= 0 && arrayJson[index] == ',') index = SkipSpace(arrayJson, index + 1);
                else if (index < 0 || arrayJson[index] != ']') yield break;
            }
        }

        private static string? Literal(string json, string key)
        {
            int start = FindValue(json, key);
            if (start < 0 || json[start] == '"' || json[start] == '{' || json[start] == '[') return null;
            int end = SkipValue(json, start);
            return end < 0 ? null : json.Substring(start, end - start);
        }

        /// <summary>
        /// Index of the first character of the value of a top-level key, or -1.
        /// </summary>
        private static int FindValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || key == null) return -1;
            int index = SkipSpace(json, 0);
            if (index < 0 || json[index] != '{') return -1;
            index = SkipSpace(json, index + 1);
            while (index >= 0 && json[index] == '"')
            {
                string name = ReadString(json, index, out int afterName);
                int colon = afterName < 0 ? -1 : SkipSpace(json, afterName);
                if (colon < 0 || json[colon] != ':') return -1;
                int value = SkipSpace(json, colon + 1);
                if (value < 0) return -1;
                if (name == key) return value;
                int end = SkipValue(json, value);
                index = end < 0 ? -1 : SkipSpace(json, end);
                if (index < 0 || json[index] != ',') return -1;
                index = SkipSpace(json, index + 1);
            }
            return -1;
        }

        private static int SkipSpace(string json, int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index])) index++;
            return index < json.Length ? index : -1;
        }

        /// <summary>
        /// Index just past the value starting at start, or -1 when the text ends first.
        /// </summary>
        private static int SkipValue(string json, int start)
        {
            char first = json[start];
            if (first == '"') { ReadString(json, start, out int after); return after; }
            if (first != '{' && first != '[')
            {
                int end = start;
                while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']' && !char.IsWhiteSpace(json[end])) end++;
                return end;
            }
            int depth = 0;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"') { ReadString(json, i, out int after); if (after < 0) return -1; i = after - 1; }
                else if (c == '{' || c == '[') depth++;
                else if ((c == '}' || c == ']') && --depth == 0) return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Decodes the string literal at start; after is the index past its closing quote, or -1.
        /// </summary>
        private static string ReadString(string json, int start, out int after)
        {
            var text = new StringBuilder();
            for (int i = start + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '"') { after = i + 1; return text.ToString(); }
                if (c != '\\') { text.Append(c); continue; }
                if (++i >= json.Length) break;
                switch (json[i])
                {
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        if (i + 4 >= json.Length || !ushort.TryParse(json.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort code)) { after = -1; return string.Empty; }
                        text.Append((char)code); i += 4; break;
                    default: text.Append(json[i]); break;
                }
            }
            after = -1;
            return string.Empty;
        }
    }
}
