/*
 * Holds the agent's process-wide settings and the data shapes it exchanges with the manager and
 * the CRM. ChatM's static fields start null or default and are filled once the manager answers
 * "init". ApiHelper reads Cfg.BaseUrl and ApiSession from here, so its calls depend on init having
 * run first. The other classes are plain JSON shapes: accounts and saved sessions, the queue
 * message RabbitMsg with its campaign, result and contact parts, and the bot and API result
 * wrappers. IdGenerator2 hands out increasing ids, RandomGenerator random strings, and
 * GetSerilogsAgent builds a console logger for one channel and account.
 */
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// Settings the manager sends with its "init" answer. They are public static fields because
    /// the init handler sets each one by name through reflection.
    /// </summary>
    public static class ChatM
    {
        public static List<Account> Accounts;
        /// <summary>
        /// Created empty so Cfg.BaseUrl can be read before init. It is null then, and
        /// ApiHelper.PostAsync would build its URL from the path alone.
        /// </summary>
        public static Config Cfg = new Config();
        /// <summary>
        /// Stays null until assigned. ApiHelper.PostAsync reads its Cookie through ?., so a null
        /// session just sends no Cookie header.
        /// </summary>
        public static ApiSession ApiSession;
        public static string Queue_Web;
        public static int RabbitExpired;
        public static string PathSessions;
        public static User CurrentUser = new User();

        public class Config
        {
            public string BaseUrl { get; set; }
            public string Rabbit_Domain { get; set; }
        }

        public class User
        {
            public long TenantId { get; set; }
            public string Secret { get; set; }
        }

        /// <summary>
        /// Status of this agent as reported to the manager with "changeStatus".
        /// </summary>
        public class ObsalinAgent
        {
            public bool IsReady { get; set; }
            public bool IsExpired { get; set; }
        }

        /// <summary>
        /// A bot reply relayed by the CRM; payload keeps the raw JSON so each type reads its own keys.
        /// </summary>
        public class BotCloudWebhook
        {
            /// <summary>
            /// The tests feed the types text, choice, carousel, location and image; any other type,
            /// such as poll, is logged as not handled and nothing is sent.
            /// </summary>
            public string type { get; set; }
            public dynamic payload { get; set; }
        }

        /// <summary>
        /// Builds a new, separate logger on each call, writing Debug and above to the console only.
        /// The doubled braces escape the interpolated string, so Timestamp, Level, Message, NewLine
        /// and Exception stay Serilog placeholders while channel and accountName are fixed into the
        /// template. With "chat" and "Shop A", a line reads like "[14:05:09 INF] chat Shop A:
        /// text".
        /// </summary>
        public static ILogger GetSerilogsAgent(string channel, string accountName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console(outputTemplate: $"[{{Timestamp:HH:mm:ss}} {{Level:u3}}] {channel} {accountName}: {{Message:lj}}{{NewLine}}{{Exception}}")
                .CreateLogger();
        }
    }

    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long TenantId { get; set; }
        /// <summary>
        /// An int rather than a bool; the tests turn the bot on with 1 and off with 0, through
        /// updateBot.
        /// </summary>
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
        public string Channel { get; set; }
        public bool IsSample { get; set; }
        public bool IsDelete { get; set; }
        public bool IsError { get; set; }
        public bool DeleteBlock { get; set; }
        public bool AutoReply { get; set; }
        public bool ManualSku { get; set; }
        public int OrderListeningInterval { get; set; }
    }

    /// <summary>
    /// A saved login: data holds the marketplace session as JSON; IntervalMin and IntervalMax are
    /// the seconds between two campaign sends.
    /// </summary>
    public class ChatSessions
    {
        public Account account { get; set; }
        public string data { get; set; }
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }

    public class ApiSession
    {
        /// <summary>
        /// Only BaseUrl is set here; Cookie, the token fields and ResponseCookie stay null until
        /// assigned.
        /// </summary>
        public ApiSession(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        public string BaseUrl { get; set; }
        public bool SdhLogin { get; set; }
        public string Cookie { get; set; }
        public string csrfToken { get; set; }
        public string cvafName { get; set; }
        public string cvafValue { get; set; }
        public string cvanaName { get; set; }
        public string cvanaValue { get; set; }
        public List<System.Net.Cookie> ResponseCookie { get; set; }
    }

    /// <summary>
    /// A message of the CRM queue, in both directions.
    /// </summary>
    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
        public string Cmd { get; set; }
        public string Source { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string ToId { get; set; }
        public string CvrId { get; set; }
        public string ToName { get; set; }
        /// <summary>
        /// Data, Detail and Contact are separate parts of one message. The tests read the campaign
        /// or message id from Data.Id; the result id, Body, BodyType, Note and ProcessBy from
        /// Detail; and the buyer's name from Contact.Name.
        /// </summary>
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
        public DateTime Created { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string ChannelNm { get; set; }
        public string AccountIds { get; set; }
        public string ListIds { get; set; }
        public string Tags { get; set; }
        public string Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        public string Attachment { get; set; }
        public string DataExcel { get; set; }
        public string DataLookupBy { get; set; }
        public string ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string Subject { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public int Status { get; set; }
        public string Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Up { get; set; }
        public long ProcessBy { get; set; }
        public string Note { get; set; }
    }

    public class CampaignContact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    /// <summary>
    /// What a send leaves behind until the chat echoes the message: IdTo is the conversation,
    /// IdFrom the account.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public bool dariCRM { get; set; }
    }

    /// <summary>
    /// Result wrapper used instead of exceptions. Chatbot sets IsError with ErrMsg on failure and
    /// leaves Output at its default, so check IsError before reading Output.
    /// </summary>
    public class RsApi<T>
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public T Output { get; set; }
    }

    /// <summary>
    /// One answer of the bot engine: type "text" with text, or "image" with imageUrl.
    /// </summary>
    public class BotResponse
    {
        public string type { get; set; }
        public string text { get; set; }
        public string imageUrl { get; set; }
    }

    public static class IdGenerator2
    {
        /// <summary>
        /// Seeded once, at type initialization, with the current UTC tick count, so ids start from
        /// the clock rather than from zero.
        /// </summary>
        private static long lastId = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Interlocked.Increment makes each call return a distinct value, even across threads. The
        /// first call returns the seed plus one: a seed of 1000 gives 1001, then 1002.
        /// </summary>
        public static long NextId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }

    public class RandomGenerator
    {
        /// <summary>
        /// Picks each character independently from the 62 letters and digits, using the shared
        /// thread-safe Random. A length of 0 gives an empty string, and a negative length makes
        /// Enumerable.Range throw ArgumentOutOfRangeException.
        /// </summary>
        public string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
        }
    }
}
