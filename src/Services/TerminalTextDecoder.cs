/*
 * Turns a stream of terminal output byte arrays into text. One UTF-8 decoder is kept across calls,
 * so a character split over two arrays is decoded once both parts have arrived.
 */
using System;
using System.Text;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class TerminalTextDecoder
    {
        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
        internal string Decode(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (bytes.Length > TerminalOutputDecoder.MaximumOutputBytes) throw new ArgumentException("Terminal output too large.");
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            int count = decoder.GetChars(bytes, 0, bytes.Length, chars, 0, false);
            return new string(chars, 0, count);
        }
        internal string Finish()
        {
            // Flushing emits any incomplete trailing sequence as replacement text under the
            // default UTF8 fallback. The decoder is then reset for the next stream.
            var chars=new char[4];int count=decoder.GetChars(new byte[0],0,0,chars,0,true);decoder.Reset();
            return new string(chars,0,count);
        }
        internal void Reset(){decoder.Reset();}
    }
}
