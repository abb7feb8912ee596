/*
 * Builds Base64-encoded Misc protobuf messages for recording status, chat and marker events. Each
 * returns null instead of a packet when its input fails the checks.
 */
using Google.Protobuf;
using Hbb;
using System;
using System.Text;

namespace DalraVio.Client.Wpf.Services
{
    internal static class SessionMessageBuilder
    {
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
        internal const int MaximumChatBytes=1024*1024;
        internal static string RecordingStatus(bool start){return Encode(new Misc{ClientRecordStatus=start});}
        internal static string Chat(string text)
        {
            // UTF-8 never uses fewer bytes than there are UTF-16 chars, so text longer than the
            // byte limit in chars is rejected before bytes are counted. The strict encoder throws
            // on unpaired surrogates, which also yields null.
            if(text==null||text.Length>MaximumChatBytes||text.IndexOf('\0')>=0)return null;
            text=text.Trim();if(text.Length==0)return null;
            try{if(Utf8.GetByteCount(text)>MaximumChatBytes)return null;}
            catch(EncoderFallbackException){return null;}
            return Encode(new Misc{ChatMessage=new ChatMessage{Text=text}});
        }
        internal static string Marker(ulong strokeId,float x,float y,uint argb,float width,int action)
        {
            // The action must be 0 to 3 to map onto the enum. NaN or infinite coordinates and
            // width are refused, while strokeId and argb pass unchecked.
            if(action<0||action>3||!Finite(x)||!Finite(y)||!Finite(width))return null;
            return Encode(new Misc{AeroMarkerEvent=new AeroMarkerEvent{StrokeId=strokeId,X=x,Y=y,Argb=argb,Width=width,Action=(AeroMarkerAction)action}});
        }
        private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        private static string Encode(Misc packet){return Convert.ToBase64String(packet.ToByteArray());}
    }
}
