/*
 * Sends lock-screen and Ctrl+Alt+Del requests as named keyboard packets through the send delegate
 * supplied at construction.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class SecurityKeyCommands
    {
        private readonly Func<ulong, string, bool> send;
        internal SecurityKeyCommands(Func<ulong,string,bool> send){this.send=send??throw new ArgumentNullException("send");}
        internal bool LockScreen(ulong sessionId){return Send(sessionId,KeyboardPacketBuilder.Named("LOCK_SCREEN",true,false,false,false,false,false,""));}
        internal bool CtrlAltDel(ulong sessionId,string peerPlatform)
        {
            // A missing platform counts as Windows. Any other platform gets VK_DELETE with three
            // other flags set instead of the CTRL_ALT_DEL name.
            bool windows=string.IsNullOrEmpty(peerPlatform)||peerPlatform=="Windows";
            return Send(sessionId,windows?KeyboardPacketBuilder.Named("CTRL_ALT_DEL",true,false,false,false,false,false,""):KeyboardPacketBuilder.Named("VK_DELETE",false,true,true,true,false,false,""));
        }
        /// <summary>
        /// A session id of 0 or a null packet returns false without calling send.
        /// </summary>
        private bool Send(ulong sessionId,string packet){return sessionId!=0&&packet!=null&&send(sessionId,packet);}
    }
}
