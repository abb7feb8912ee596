/*
 * Exposes the local host's id, temporary password and network state, and an action that rotates
 * the password.
 */
namespace DalraVio.Client.Wpf.Services
{
    internal enum LocalHostNetworkState { Starting = 0, Connected = 1, Failed = 2, Stopped = 3 }

    internal interface ILocalHostState
    {
        string LocalId { get; }
        string TemporaryPassword { get; }
        LocalHostNetworkState NetworkState { get; }
        void RotateTemporaryPassword();
    }
}
