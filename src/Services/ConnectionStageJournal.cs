using DalraVio.Session;

namespace DalraVio.Client.Wpf.Services
{
    /// <summary>Stage traces of connection steps, written to the client log.</summary>
    internal static class ConnectionStageJournal
    {
        internal static SessionStageTrace Create(string name) => new SessionStageTrace(name, WpfClientLog.Info);
    }
}
