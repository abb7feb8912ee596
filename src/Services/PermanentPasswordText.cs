namespace DalraVio.Client.Wpf.Services
{
    internal static class PermanentPasswordText
    {
        /// <summary>
        /// A permanent password must hold at least one character that is not white space.
        /// </summary>
        internal static bool IsValid(string? password) => !string.IsNullOrWhiteSpace(password);
    }
}
