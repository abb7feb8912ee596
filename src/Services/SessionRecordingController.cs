/*
 * Drives a recording lifecycle through callbacks. notify tells the remote side that recording
 * starts or stops, start and stop drive the local recorder, and changed reports the active flag
 * and any error text. Each start attempt and each stop bumps epoch, so an error callback from an
 * earlier attempt only reports a message and cannot stop a newer one. Ready must run once before
 * any start can succeed. After Close, Ready, SetPermission and Start do nothing.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class SessionRecordingController
    {
        private readonly System.Func<bool,bool> notify;
        private readonly Action<Action<string>> start;
        private readonly Action stop;
        private readonly Action<bool,string> changed;
        private readonly System.Func<bool> transportCurrent;
        private bool ready, permitted, closed, starting;
        private long epoch;
        internal bool Active{get;private set;}
        internal bool CanStart{get{return ready&&permitted&&!closed&&!starting&&!Active;}}
        internal SessionRecordingController(Func<bool,bool> notify,Action<Action<string>> start,Action stop,Action<bool,string> changed,bool permitted,Func<bool> transportCurrent)
        {
            this.notify=notify??throw new ArgumentNullException("notify");this.start=start??throw new ArgumentNullException("start");this.stop=stop??throw new ArgumentNullException("stop");this.changed=changed??throw new ArgumentNullException("changed");this.transportCurrent=transportCurrent??throw new ArgumentNullException("transportCurrent");this.permitted=permitted;
        }
        internal void Ready(bool autoStart)
        {
            if(ready||closed)return;ready=true;
            // Without auto-start, changed still fires so listeners learn that CanStart may now be
            // true.
            if(autoStart&&permitted)Start();else changed(Active,null);
        }
        internal void SetPermission(bool value)
        {
            if(closed)return;permitted=value;
            if(!value)Stop();else changed(Active,null);
        }
        internal bool Start()
        {
            if(Active)return true;if(!CanStart)return false;
            var current=++epoch;starting=true;
            try
            {
                if(!notify(true)){starting=false;changed(false,"Не удалось уведомить удалённую сторону о начале записи.");return false;}
                // notify and start may re-enter Stop, Close or Fail. If either did, epoch or the
                // flags have changed, and this attempt is abandoned without reporting success.
                if(epoch!=current||closed||!starting)return false;
                start(delegate(string error){Fail(current,error);});
                if(epoch!=current||closed||!starting)return false;
                starting=false;Active=true;changed(true,null);return true;
            }
            catch(Exception ex){Fail(current,ex.Message);return false;}
        }
        internal void Stop(){StopCore(null);}
        internal void Close(){if(closed)return;closed=true;StopCore(null);}
        private void Fail(long current,string error)
        {
            // An error for a stale epoch, or one arriving after closing or stopping, leaves the
            // state as it is and only adds a prefixed message.
            if(current!=epoch||closed||(!Active&&!starting)){if(!string.IsNullOrEmpty(error))changed(Active,"Завершение предыдущей записи: "+error);return;}
            StopCore(string.IsNullOrEmpty(error)?"Ошибка записи.":error);
        }
        private void StopCore(string error)
        {
            bool wasRunning=Active||starting;epoch++;Active=false;starting=false;
            if(wasRunning)
            {
                try{stop();}catch(Exception ex){error=Combine(error,ex.Message);}
                // After Close, the remote side is told only while transportCurrent reports true.
                // Failures from stop and notify are joined one per line instead of aborting.
                try{if(!closed||transportCurrent()){if(!notify(false))error=Combine(error,"Запись остановлена; уведомление удалённой стороны не отправлено.");}}
                catch(Exception ex){error=Combine(error,ex.Message);}
            }
            changed(false,error);
        }
        private static string Combine(string first,string second){return string.IsNullOrEmpty(first)?second:first+Environment.NewLine+second;}
    }
}
