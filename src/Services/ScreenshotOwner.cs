/*
 * Tracks one screenshot request at a time for a fixed generation. Begin issues a fresh random sid
 * and returns the Base64 protobuf request. Accept matches a JSON reply to that sid and stores
 * either an error text or validated PNG bytes. Take or Discard then hands off or drops the result
 * and clears the request. All state sits behind gate. After Dispose, Begin and Accept refuse and
 * IsCurrent is false.
 */
using Google.Protobuf;
using Hbb;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ScreenshotOwner : IDisposable
    {
        internal const int MaximumPngBytes = 64 * 1024 * 1024, MaximumJsonChars = 89486680;
        private readonly int generation; private string sid; private bool pending, disposed; private byte[] png;
        private readonly object gate = new object();
        internal ScreenshotOwner(int generation) { this.generation = generation; }
        internal string Begin(int display)
        {
            lock (gate)
            {
                if (disposed || display < 0) return null;
                // A new Begin replaces any earlier request, so a late reply that carries the old
                // sid no longer matches.
                sid = Guid.NewGuid().ToString("N"); pending = true; png = null;
                return Convert.ToBase64String(new ScreenshotRequest { Display = display, Sid = sid }.ToByteArray());
            }
        }
        internal bool Accept(int generation, string json, out string requestId, out string error)
        {
            requestId = null; error = null;
            lock(gate)
            {
                // A false result means the reply is ignored. That happens for a stale generation,
                // no pending request, null or oversized text, unparsable JSON or a sid mismatch.
                if(disposed||!pending||generation!=this.generation||json==null||json.Length>MaximumJsonChars)return false;
                Dictionary<string,object> reply;
                try{reply=new JavaScriptSerializer{MaxJsonLength=MaximumJsonChars,RecursionLimit=4}.Deserialize<Dictionary<string,object>>(json);}
                catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}
                object value;
                if(reply==null||!reply.TryGetValue("sid",out value)||!(value is string)||(string)value!=sid)return false;
                // Clearing pending here means each request is answered at most once. From this
                // point the method returns true even when it sets error.
                requestId=sid;pending=false;
                // A non-empty message takes priority over any data. A message longer than 4096
                // chars is replaced by a fixed text.
                if(reply.TryGetValue("message",out value)&&value is string&&((string)value).Length>0){error=((string)value).Length<=4096?(string)value:"Ошибка создания скриншота.";return true;}
                if(!reply.TryGetValue("data",out value)||!(value is string))error="Скриншот не содержит PNG.";
                else{byte[] bytes=null;try{bytes=Convert.FromBase64String((string)value);}catch(FormatException){}if(bytes==null||!ScreenshotPng.Valid(bytes))error="Повреждённый или слишком большой PNG скриншота.";else png=bytes;}
                return true;
            }
        }
        internal bool IsCurrent(string requestId){lock(gate)return !disposed&&sid!=null&&sid==requestId;}
        /// <summary>
        /// Hands the stored PNG to the caller and forgets the request, so IsCurrent turns false and
        /// a second Take returns null.
        /// </summary>
        internal byte[] Take(){lock(gate){byte[]result=png;png=null;sid=null;pending=false;return result;}}
        internal static string CopyPacket(byte[] png)
        {
            if(png==null||png.Length>MaximumPngBytes)return null;
            return Convert.ToBase64String(new MultiClipboards{Clipboards={new Clipboard{Format=ClipboardFormat.ImagePng,Content=ByteString.CopyFrom(png)}}}.ToByteArray());
        }
        internal static void SaveSnapshot(string path,byte[] png){if(png==null)throw new ArgumentNullException("png");File.WriteAllBytes(path,png);}
        internal void Discard() { lock(gate){png=null;sid=null;pending=false;} }
        public void Dispose() { lock(gate){disposed=true;png=null;sid=null;pending=false;} }
    }
}
