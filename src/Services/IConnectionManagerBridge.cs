/*
 * Declares calls into a connection manager. Start registers a callback that receives pairs of
 * strings. Most other operations take an integer connection id and report their outcome as a bool.
 */
using System;

namespace DalraVio.Client.Wpf.Services
{
    internal interface IConnectionManagerBridge
    {
        bool Start(Action<string, string> onEvent);
        bool RunNoUi();
        bool Authorize(int id);
        bool CanElevate();
        bool ElevatePortable(int id);
        bool AuthorizeAndElevatePortable(int id);
        bool Close(int id);
        bool Remove(int id);
        bool CheckClickTime(int id);
        bool SwitchPermission(int id, string name, bool enabled);
        bool SwitchBack(int id);
        bool HandleIncomingVoiceCall(int id, bool accept);
        bool CloseVoiceCall(int id);
        bool SendChat(int id, string text);
    }
}
