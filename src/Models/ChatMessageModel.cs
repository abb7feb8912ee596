namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One line of the session chat.
    /// </summary>
    public sealed class ChatMessageModel
    {
        public bool IsLocal { get; set; }
        public string Author { get; set; }
        public string Text { get; set; }
    }
}
