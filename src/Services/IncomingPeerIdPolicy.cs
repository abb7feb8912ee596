/*
 * Holds settings handed over by Bind and checks a peer ID against their "whitelist" option; until
 * Bind is called, every peer is allowed.
 */
using DalraVio.Authentication;

namespace DalraVio.Client.Wpf.Services
{
    internal static class IncomingPeerIdPolicy
    {
        private static IClientSettingsFacade settings;

        internal static void Bind(IClientSettingsFacade value)
        {
            settings = value;
        }

        internal static bool Allows(string peerId)
        {
            IClientSettingsFacade current = settings;
            return current == null || TrustedPeerIds.Allows(current.GetOption("whitelist"), peerId);
        }
    }
}
