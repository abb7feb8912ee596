/*
 * Builds Base64-encoded TerminalAction protobuf messages to open, resize or close a terminal or to
 * send it text input. Only Input validates its argument.
 */
using Google.Protobuf;
using Hbb;
using System;
using System.Text;

namespace DalraVio.Client.Wpf.Services
{
    internal static class TerminalPacketBuilder
    {
        internal const int MaximumInputBytes=1024*1024;
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        internal static string Open(int id,uint rows,uint cols)
        {
            return Encode(new TerminalAction{Open=new OpenTerminal{TerminalId=id,Rows=rows,Cols=cols}});
        }

        internal static string Resize(int id,uint rows,uint cols)
        {
            return Encode(new TerminalAction{Resize=new ResizeTerminal{TerminalId=id,Rows=rows,Cols=cols}});
        }

        internal static string Close(int id)
        {
            return Encode(new TerminalAction{Close=new CloseTerminal{TerminalId=id}});
        }

        internal static string Input(int id,string value)
        {
            // Empty text yields null. The char-length test rejects clearly oversized text before
            // UTF-8 bytes are counted, because UTF-8 never takes fewer bytes than chars.
            if(string.IsNullOrEmpty(value)||value.Length>MaximumInputBytes)return null;
            try
            {
                // The strict encoder throws on unpaired surrogates, so such input returns null
                // instead of being sent with replacement characters.
                if(Utf8.GetByteCount(value)>MaximumInputBytes)return null;
                return Encode(new TerminalAction{Data=new TerminalData{TerminalId=id,Data=ByteString.CopyFrom(Utf8.GetBytes(value)),Compressed=false}});
            }
            catch(EncoderFallbackException){return null;}
        }

        private static string Encode(TerminalAction action)
        {
            return Convert.ToBase64String(action.ToByteArray());
        }
    }
}
