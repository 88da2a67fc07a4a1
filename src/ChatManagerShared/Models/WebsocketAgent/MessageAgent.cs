namespace ChatManagerShared.Models.WebsocketAgent
{
    /// <summary>
    /// One message on the manager link, in both directions.
    /// </summary>
    public class MessageAgent
    {
        public long accountId { get; set; }
        public string cmd { get; set; }
        public Dictionary<string, object> data { get; set; }
    }
}
