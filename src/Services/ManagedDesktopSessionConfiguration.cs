/*
 * Holds the connect, video and receive callbacks, the login request, and the password and device
 * data a desktop session starts from. ManagedDesktopProfileBinding.BindAsync requires Profile and
 * fills SavedPassword, SavePassword and SaveTrustedDevice.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalraVio.Session;
using Hbb;

namespace DalraVio.Client.Wpf.Services
{
    internal sealed class ManagedDesktopSessionConfiguration
    {
        internal Func<CancellationToken, Task<PeerConnection>> Connect;
        internal LoginRequest Profile;
        internal string Password;
        internal byte[] SavedPassword;
        internal byte[] DeviceIdentity;
        internal Func<byte[], Task> SavePassword;
        internal Func<bool, Task> SaveTrustedDevice;
        internal Action<PeerInfo> SavePeerInformation;
        internal Func<VideoFrame, bool, CancellationToken, Task<bool>> Video;
        internal Func<Message, CancellationToken, Task> ReceiveOther;
    }
}
