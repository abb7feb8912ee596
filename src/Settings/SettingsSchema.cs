namespace DalraVio.Settings
{
    /// <summary>
    /// The documents of one account's store: one each, plus one Peer document per peer ID.
    /// </summary>
    internal enum SettingsSchema
    {
        Identity,
        Connection,
        Local,
        UserDefault,
        Peer
    }
}
