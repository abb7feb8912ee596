using System;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>
    /// The bridge of a connection-manager window without a host runtime: nothing starts and every
    /// action fails.
    /// </summary>
    internal sealed class UnavailableConnectionManagerBridge : IConnectionManagerBridge
    {
        public bool Start(Action<string, string> onEvent) => false;
        public bool RunNoUi() => false;
        public bool Authorize(int id) => false;
        public bool CanElevate() => false;
        public bool ElevatePortable(int id) => false;
        public bool AuthorizeAndElevatePortable(int id) => false;
        public bool Close(int id) => false;
        public bool Remove(int id) => false;
        public bool CheckClickTime(int id) => false;
        public bool SwitchPermission(int id, string name, bool enabled) => false;
        public bool SwitchBack(int id) => false;
        public bool HandleIncomingVoiceCall(int id, bool accept) => false;
        public bool CloseVoiceCall(int id) => false;
        public bool SendChat(int id, string text) => false;
    }
}
