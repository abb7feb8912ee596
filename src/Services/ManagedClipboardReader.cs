using Google.Protobuf;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>Turns local clipboard content into the MultiClipboards wire packet.</summary>
    internal static class ManagedClipboardReader
    {
        /// <summary>Returns null for empty text, which has nothing to send.</summary>
        internal static MultiClipboards? FromUnicodeText(string? text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            return new MultiClipboards { Clipboards = { new Clipboard { Format = ClipboardFormat.Text, Content = ByteString.CopyFromUtf8(text) } } };
        }
    }
}
