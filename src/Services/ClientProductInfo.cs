using System.Reflection;

namespace DalraVio.Client.Wpf.Services
{
    internal static class ClientProductInfo
    {
        /// <summary>The product version of this build (major.minor.build).</summary>
        internal static string Version { get; } = typeof(ClientProductInfo).Assembly.GetName().Version.ToString(3);
    }
}
