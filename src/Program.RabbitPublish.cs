/*
 * Builds chat events for the Tokopedia.com channel as RabbitMsg envelopes and publishes them as
 * JSON to the queue named ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain. Each publishing method
 * fills three parts: a Campaign under Data, a CampaignResult under Detail and a CampaignContact
 * under Contact. RabbitContact sends Cmd "Contact" with Source "InboxCRM". RabbitAccount and
 * RabbitAccountBOT send Cmd "Account" with Source "Success", and RabbitAccountFailed sends it with
 * Source "Failed". Every call creates its own RabbitMQAgent, passing the class-level clientAgent
 * and Account members and a per-queue message TTL argument. The static fields hold shared process
 * state: the bot, inbox and session objects, websocket connection settings and reconnect counters.
 * The two time helpers convert between DateTime and nanoseconds since the Unix epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ChatManagerShared;
using ChatManagerShared.Helpers;
using Websocket.Client;
using static ChatManagerShared.ChatM;
using Account = ChatManagerShared.Account;
using Campaign = ChatManagerShared.Campaign;
using CampaignContact = ChatManagerShared.CampaignContact;
using CampaignResult = ChatManagerShared.CampaignResult;
using Helpers = ChatManagerShared.Helpers;
using Newtonsoft.Json;
using Serilog;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Globalization;

namespace ChatSellerTokopediaCom
{
    public partial class Program
    {
        /// <summary>
        /// Written into every envelope as Data.ChannelId, so consumers of the queue can tell this
        /// channel's events apart.
        /// </summary>
        public static int ToolId = 1562;
        public static TokopediaOutbox Outbox = null;
        /// <summary>
        /// Only checked against null here: RabbitContact adds messages to Inbox while Bot is set.
        /// </summary>
        public static Chatbot Bot = null;
        public static Chatbot ActiveBot = null;
        public static AxInbox Inbox = null;
        public static ChatSessions Session = new ChatSessions();
        /// <summary>
        /// Starts unsignalled, so any thread that waits on it blocks until something calls Set.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        public static CookieContainer Cookie = new CookieContainer();
        /// <summary>
        /// Websocket endpoint that the chat connection uses; the Cookie container above holds the
        /// cookies kept for the session.
        /// </summary>
        public static string WsUrl = "wss://chat.tokopedia.com/connect";

        public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        /// <summary>
        /// Starts true, so code that reads it treats the session as expired until something sets it
        /// to false.
        /// </summary>
        public static bool IsExpired = true;

        /// <summary>
        /// Newtonsoft.Json target for a message frame shaped as {"code": ..., "data": {...}}; the
        /// JsonProperty attributes map those snake_case keys onto these properties.
        /// </summary>
        private class MessageData
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public Data Data { get; set; }
        }

        private class Data
        {
            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("from")]
            public string From { get; set; }

            [JsonProperty("from_user_name")]
            public string FromUserName { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            /// <summary>
            /// A message that quotes an earlier one carries it here, deserialized into the same
            /// AttachmentData shape used for attachments.
            /// </summary>
            [JsonProperty("parent_reply")]
            public AttachmentData ParentReply { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("local_id")]
            public string LocalId { get; set; }
        }
        /// <summary>
        /// Shape of an attachment or quoted message. ReplyTime is numeric and ReplyTimeString holds
        /// the same field as text.
        /// </summary>
        public class AttachmentData
        {
            [JsonProperty("attachment_id")]
            public long AttachmentId { get; set; }

            [JsonProperty("attachment_type")]
            public int AttachmentType { get; set; }

            [JsonProperty("main_text")]
            public string MainText { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("reply_time")]
            public long ReplyTime { get; set; }

            [JsonProperty("reply_time_string")]
            public string ReplyTimeString { get; set; }

            [JsonProperty("sender_id")]
            public long SenderId { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }
        }


        /// <summary>
        /// Same {"code", "data"} envelope as MessageData, but for file messages whose payload is
        /// FileData.
        /// </summary>
        public class FileMessage
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public FileData Data { get; set; }
        }

        public class FileData
        {
            [JsonProperty("attachment_type")]
            public int AttachmentType { get; set; }

            [JsonProperty("file_path")]
            public string FilePath { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            /// <summary>
            /// Typed as object so that any JSON value, whether null, an object or an array,
            /// deserializes here without failing.
            /// </summary>
            [JsonProperty("parent_reply")]
            public object ParentReply { get; set; }
        }

        /// <summary>
        /// Publishes an incoming chat message as a "Contact" event. cvrId must have the form
        /// "conversation|alias". tipePesan may have the form "type|replyRef". Step records the
        /// stage last reached, so each log line points at the block that threw. The inner catch
        /// only logs, so the publish at the end still runs with whatever parts had been filled in
        /// before the failure.
        /// </summary>
        public async static Task RabbitContact(string from, string to, string cvrId, string message, Account account, string partnerName, string ContactImg, string tipePesan)
        {
            int Step = 0;
            try
            {
                Step = 1;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                // x-message-ttl is the RabbitMQ queue argument that sets message lifetime in
                // milliseconds. The value comes from ChatM.RabbitExpired, and every method in this
                // class passes the same argument.
                argm.Add("x-message-ttl", ChatM.RabbitExpired);

                Helpers.RabbitMQAgent rabbit;
                // Account in this argument list is the class-level member, not the lowercase
                // account parameter. The queue name is built here and again in the BasicPublish
                // call below, so the two must be changed together.
                rabbit = new Helpers.RabbitMQAgent(
                    clientAgent,
                    Account,
                    ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                    true,
                    false,
                    false, argm);

                Step = 5;
                var rabbitMsg = new RabbitMsg();
                Campaign LstData = new Campaign();
                CampaignResult LstDetail = new CampaignResult();
                CampaignContact LstContact = new CampaignContact();
                var isReply = "";
                try
                {
                    Step = 6;
                    LstData.Id = 0;
                    LstData.Name = null;
                    LstData.Desc = "";
                    LstData.Status = 0;
                    LstData.Start = DateTime.Now.ToUniversalTime();
                    LstData.End = DateTime.Now.ToUniversalTime();
                    LstData.ChannelId = ToolId;
                    LstData.ChannelNm = "Tokopedia.com";
                    LstData.AccountIds = "0";
                    LstData.ListIds = "0";
                    LstData.Tags = "";
                    LstData.Subject = "";
                    LstData.ShortLink = 0;
                    LstData.BodyType = 0;
                    LstData.Body = "";
                    // Example: "gambar|998" sets isReply to "998" and tipePesan to "gambar". Any
                    // third segment after another '|' is dropped.
                    if (tipePesan.Contains("|"))
                    {
                        isReply = tipePesan.Split('|')[1];
                        tipePesan = tipePesan.Split('|')[0];
                    }
                    // The split needs a '|' in cvrId. Without one, index 1 throws
                    // IndexOutOfRangeException and the inner catch logs step 6. Example: "c1|1700"
                    // gives idAlias "1700" and cvrId "c1".
                    var idAlias = cvrId.Split('|')[1];
                    cvrId = cvrId.Split('|')[0];
                    // The literal separator lets a consumer split BodyText back into alias and
                    // reply reference. Example: "1700[-|<=IdAlias=>|-]998". Without a reply
                    // reference, BodyText is only the alias.
                    LstData.BodyText = isReply != "" ? idAlias + "[-|<=IdAlias=>|-]" + isReply : idAlias;
                    LstData.BodyHtml = "";
                    LstData.Attachment = "[]";
                    LstData.DataExcel = null;
                    LstData.DataLookupBy = null;
                    LstData.ColumnExcel = "";

                    //SISANYA
                    Step = 7;
                    LstDetail.Id = 0;
                    LstDetail.CampaignId = 0;
                    LstDetail.ContactId = 0;
                    LstDetail.Subject = ContactImg;
                    // Maps the message type to a numeric body type: gambar gives 3, produk gives
                    // 11, order gives 14, sticker gives 7, and any other value, including an empty
                    // string, gives 1.
                    LstDetail.BodyType = tipePesan == "gambar" ? 3 : tipePesan == "produk" ? 11 : tipePesan == "order" ? 14  : tipePesan == "sticker" ? 7 : 1;
                    // For product (11) and order (14) messages, the payload is also copied into
                    // Data.BodyHtml, while Detail.Body receives it for every type.
                    if(LstDetail.BodyType == 11 || LstDetail.BodyType == 14)
                    {
                        LstData.BodyHtml = message;
                    }
                    LstDetail.Body = message;
                    // Status 11 marks a reply, meaning tipePesan carried a reference after '|'. A
                    // plain message gets 1.
                    LstDetail.Status = isReply != "" ? 11 : 1;
                    LstDetail.Tags = "";
                    LstDetail.IsRead = 0;
                    LstDetail.ReadDate = null;
                    LstDetail.Created = DateTime.Now.ToUniversalTime();
                    LstDetail.Sent = null;
                    LstDetail.Up = DateTime.Now.ToUniversalTime();
                    LstDetail.ProcessBy = account.Id;
                    LstDetail.Note = null;
                    Step = 8;
                    LstContact.Id = 0;
                    LstContact.Name = partnerName;
                    LstContact.Phone = null;
                    LstContact.Email = null;
                    LstContact.ExtId = null;
                    LstContact.Username = null;
                    LstContact.AccesHash = null;

                    Step = 9;
                    // Each envelope gets a fresh Id from IdGenerator2. TenantId and Secret come
                    // from CurrentUser, so CurrentUser must be set before any publish.
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = CurrentUser.TenantId;
                    rabbitMsg.Secret = CurrentUser.Secret;
                    rabbitMsg.Cmd = "Contact";
                    rabbitMsg.Source = "InboxCRM";
                    rabbitMsg.SenderId = from;
                    rabbitMsg.SenderName = null;
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = "";
                    rabbitMsg.Data = LstData;
                    rabbitMsg.Detail = LstDetail;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = LstContact;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"RabbitContact step {Step}: {ex.Message}");
                    Log.Error($"RabbitContact step {Step}: {ex.Message}");
                }
                Step = 98;
                // The message is echoed into the inbox only when a bot object exists and this
                // account has BotActive equal to 1. SenderName is always null here, because it was
                // set to null while building the envelope.
                if (Bot != null && account.BotActive == 1)
                {
                    // An empty or missing Body falls back to LstData.Body.
                    Inbox.AddMessage(cvrId, rabbitMsg.SenderName, LstDetail.Body != null && LstDetail.Body != "" ? LstDetail.Body : LstData.Body, "text");
                }

                Step = 99;
                // The exchange is the empty string and the routing key is the queue name, so the
                // message goes straight to that queue. An exception here is caught by the outer
                // catch and logged with step 99.
                rabbit.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitContact step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Publishes a bot-generated reply as an "Account"/"Success" event for conversation `to`.
        /// TipeMsg "image" gives body type 3, and any other value gives 1. The method always
        /// returns an empty RsApi, whether or not publishing succeeded.
        /// </summary>
        public async static Task<RsApi<List<BotResponse>>> RabbitAccountBOT(string to, dynamic msg, Account account, string TipeMsg = "text",string urlFile = "https://assets.example/Inbox/img/product-not-found.png")
        {
            int Step = 0;
            try
            {
                Step = 4;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);

                Helpers.RabbitMQAgent rabbit;
                rabbit = new Helpers.RabbitMQAgent(
                    clientAgent,
                    Account,
                    ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                    true,
                    false,
                    false, argm);

                Step = 5;
                var rabbitMsg = new RabbitMsg();
                Campaign LstData = new Campaign();
                CampaignResult LstDetail = new CampaignResult();
                CampaignContact LstContact = new CampaignContact();
                // Unlike the other publishers, this one skips BasicPublish when building the
                // envelope fails, so no partly filled message is sent.
                var LolosTryCatch = true;
                try
                {
                    Step = 6;
                    LstData.Id = 0;
                    LstData.Name = null;
                    LstData.Desc = null;
                    LstData.Status = 0;
                    LstData.Start = DateTime.Now.ToUniversalTime();
                    LstData.End = DateTime.Now.ToUniversalTime();
                    LstData.ChannelId = ToolId;
                    LstData.ChannelNm = "Tokopedia.com";
                    LstData.AccountIds = "0";
                    LstData.ListIds = "0";
                    LstData.Tags = "";
                    LstData.Subject = "";
                    LstData.ShortLink = 0;
                    LstData.BodyType = 0;
                    LstData.Body = "";
                    // No conversation alias exists for bot replies, so a random 10-character
                    // string fills BodyText instead.
                    var idAlias = (new RandomGenerator().RandomString(10)) ?? "";
                    LstData.BodyText = idAlias;
                    LstData.BodyHtml = "";
                    LstData.Attachment = "[]";
                    LstData.DataExcel = null;
                    LstData.DataLookupBy = null;
                    LstData.ColumnExcel = "";

                    Step = 7;
                    LstDetail.Id = 0;
                    LstDetail.CampaignId = 0;
                    LstDetail.ContactId = 0;
                    LstDetail.Subject = "";
                    LstDetail.BodyType = TipeMsg == "image" ? 3 : 1;

                    // In the text case, msg is assigned dynamically. A value that cannot bind to
                    // Body's type throws at runtime, the catch clears LolosTryCatch, and nothing
                    // is published.
                    if(LstDetail.BodyType == 1)
                        LstDetail.Body = msg;
                    else if (LstDetail.BodyType == 3)
                    {
                        // For images the body becomes JSON, for example
                        // {"Filename":"<msg>","OriginalName":"","FileSize":""}, with msg taken as
                        // the file name.
                        var ImgContact = new Dictionary<string, object>();
                        ImgContact.Add("Filename", msg);
                        ImgContact.Add("OriginalName", "");
                        ImgContact.Add("FileSize", "");
                        LstDetail.Body = JsonConvert.SerializeObject(ImgContact);
                    }

                    LstDetail.Status = 1;
                    LstDetail.Tags = "";
                    LstDetail.IsRead = 0;
                    LstDetail.ReadDate = null;
                    LstDetail.Created = DateTime.Now.ToUniversalTime();
                    LstDetail.Sent = null;
                    LstDetail.Up = DateTime.Now.ToUniversalTime();
                    LstDetail.ProcessBy = account.Id;
                    // Note is "0" for bot replies, where RabbitAccount stores an agent id or null.
                    LstDetail.Note ="0";
                    Step = 8;
                    LstContact.Id = 0;
                    LstContact.Name = null;
                    LstContact.Phone = null;
                    LstContact.Email = null;
                    LstContact.ExtId = null;
                    LstContact.Username = null;
                    LstContact.AccesHash = null;

                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = CurrentUser.TenantId;
                    rabbitMsg.Secret = CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Success";
                    rabbitMsg.SenderName = null;
                    rabbitMsg.ToId = null;
                    // Only CvrId identifies the conversation. SenderId is left unset and ToId is
                    // null, unlike the other "Account" events.
                    rabbitMsg.CvrId = to;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = LstData;
                    rabbitMsg.Detail = LstDetail;
                    rabbitMsg.Contact = LstContact;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                }
                catch (Exception ex)
                {
                    LolosTryCatch = false;
                    Log.Error($"RabbitAccountCRM step {Step}: {ex.Message}");
                }
                Step = 99;
                if (LolosTryCatch)
                    rabbit.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccountCRM step {Step}: {ex.Message}");
            }

            return new RsApi<List<BotResponse>>();
        }

        /// <summary>
        /// Publishes an outgoing message as an "Account"/"Success" event. It parses cvrId and
        /// tipePesan the same way RabbitContact does, and in addition the alias must be a decimal
        /// count of nanoseconds, because the envelope's Created time is derived from it. The outer
        /// catch logs failures, and the publish still runs after an inner failure.
        /// </summary>
        public async static Task RabbitAccount(string from, string to, string cvrId, string message, Account account, string AgentId, string tipePesan, long msgId, bool dariCRM, string toName = null, string thumbnail = "", string from_user_name = "")
        {
            int Step = 0;
            try
            {
                Step = 1;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);

                Helpers.RabbitMQAgent rabbit;
                rabbit = new Helpers.RabbitMQAgent(
                    clientAgent,
                    Account,
                    ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                    true,
                    false,
                    false, argm);

                Step = 5;
                var rabbitMsg = new RabbitMsg();
                Campaign LstData = new Campaign();
                CampaignResult LstDetail = new CampaignResult();
                CampaignContact LstContact = new CampaignContact();
                var isReply = "";
                try
                {
                    Step = 6;
                    // The platform message id is carried as Data.Id; RabbitContact uses 0 there.
                    LstData.Id = msgId;
                    LstData.Name = null;
                    LstData.Desc = "";
                    LstData.Status = 0;
                    LstData.Start = DateTime.Now.ToUniversalTime();
                    LstData.End = DateTime.Now.ToUniversalTime();
                    LstData.ChannelId = ToolId;
                    // ChannelNm holds the sender's display name here, not the fixed channel name
                    // used by the other publishers.
                    LstData.ChannelNm = from_user_name;
                    LstData.AccountIds = "0";
                    LstData.ListIds = "0";
                    LstData.Tags = "";
                    LstData.Subject = "";
                    LstData.ShortLink = 0;
                    LstData.BodyType = 0;
                    LstData.Body = "";
                    if (tipePesan.Contains("|"))
                    {
                        isReply = tipePesan.Split('|')[1];
                        tipePesan = tipePesan.Split('|')[0];
                    }
                    // Example: cvrId "c1|1700000000000000000" gives idAlias "1700000000000000000",
                    // which is later parsed as nanoseconds, and cvrId "c1".
                    var idAlias = cvrId.Split('|')[1];
                    cvrId = cvrId.Split('|')[0];
                    LstData.BodyText = isReply != "" ? idAlias + "[-|<=IdAlias=>|-]" + isReply : idAlias;
                    LstData.BodyHtml = "";
                    LstData.Attachment = "[]";
                    LstData.DataExcel = null;
                    LstData.DataLookupBy = null;
                    LstData.ColumnExcel = "";

                    //SISANYA
                    Step = 7;
                    LstDetail.Id = 0;
                    LstDetail.CampaignId = 0;
                    LstDetail.ContactId = 0;
                    LstDetail.Subject = thumbnail;
                    LstDetail.BodyType = tipePesan == "gambar" ? 3 : tipePesan == "produk" ? 11 : tipePesan == "order" ? 14 : tipePesan == "sticker" ? 7 : 1;
                    if (LstDetail.BodyType == 11 || LstDetail.BodyType == 14)
                    {
                        LstData.BodyHtml = message;
                    }
                    LstDetail.Body = message;
                    LstDetail.Status = isReply != "" ? 11 : 1;
                    LstDetail.Tags = "";
                    LstDetail.IsRead = 0;
                    LstDetail.ReadDate = null;
                    LstDetail.Created = DateTime.Now.ToUniversalTime();
                    LstDetail.Sent = null;
                    LstDetail.Up = DateTime.Now.ToUniversalTime();
                    LstDetail.ProcessBy = account.Id;
                    // A null, empty or "00" AgentId all leave Note null. Any other value is stored
                    // as the handling agent.
                    LstDetail.Note = AgentId == "00" ? null : AgentId == "" ? null : AgentId;
                    Step = 8;
                    LstContact.Id = 0;
                    LstContact.Name = toName;
                    LstContact.Phone = null;
                    LstContact.Email = null;
                    LstContact.ExtId = null;
                    LstContact.Username = null;
                    LstContact.AccesHash = null;

                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = CurrentUser.TenantId;
                    rabbitMsg.Secret = CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Success";
                    rabbitMsg.SenderId = from;
                    rabbitMsg.SenderName = "";
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = LstData;
                    rabbitMsg.Detail = LstDetail;
                    // Created reflects the message's own timestamp, not the publish time. Example:
                    // alias "1000000000" gives 1970-01-01 00:00:01 UTC. A non-numeric alias throws
                    // FormatException, and Contact, set on the next line, then stays unset.
                    rabbitMsg.Created =  NanosecondsToDateTime(Int64.Parse(idAlias));
                    rabbitMsg.Contact = LstContact;
                }
                catch (Exception ex)
                {
                    Log.Error($"RabbitAccount step {Step}: {ex.Message}");
                }

                Step = 99;
                rabbit.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccount step {Step}: {ex.Message}");
            }

        }

        /// <summary>
        /// Publishes an "Account"/"Failed" event for a message that could not be delivered. It
        /// takes an accountId instead of an Account object, and cvrId is used as given without
        /// splitting.
        /// </summary>
        public async static Task RabbitAccountFailed(string to, string cvrId, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            int Step = 0;
            try
            {
                Step = 4;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);

                Helpers.RabbitMQAgent rabbit;
                rabbit = new Helpers.RabbitMQAgent(
                    clientAgent,
                    Account,
                    ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain,
                    true,
                    false,
                    false, argm);

                Step = 5;
                var rabbitMsg = new RabbitMsg();
                Campaign LstData = new Campaign();
                CampaignResult LstDetail = new CampaignResult();
                CampaignContact LstContact = new CampaignContact();
                try
                {
                    Step = 6;
                    LstData.Id = msgId;
                    LstData.Name = null;
                    LstData.Desc = "";
                    LstData.Status = 0;
                    LstData.Start = DateTime.Now.ToUniversalTime();
                    LstData.End = DateTime.Now.ToUniversalTime();
                    LstData.ChannelId = ToolId;
                    LstData.ChannelNm = "Tokopedia.com";
                    LstData.AccountIds = "0";
                    LstData.ListIds = "0";
                    LstData.Tags = "";
                    LstData.Subject = "";
                    LstData.ShortLink = 0;
                    LstData.BodyType = 0;
                    LstData.Body = "";
                    LstData.BodyText = "";
                    LstData.BodyHtml = "";
                    LstData.Attachment = "[]";
                    LstData.DataExcel = null;
                    LstData.DataLookupBy = null;
                    LstData.ColumnExcel = "";

                    Step = 7;
                    LstDetail.Id = 0;
                    LstDetail.CampaignId = 0;
                    LstDetail.ContactId = 0;
                    // The failure reason is carried in Detail.Subject. In the other publishers
                    // that field holds an image or thumbnail.
                    LstDetail.Subject = errorMsg;
                    // tipeText true gives body type 1 (text), and false gives 3 (image). No other
                    // types are reported here.
                    LstDetail.BodyType = tipeText ? 1 : 3;
                    LstDetail.Body = message;
                    LstDetail.Status = 1;
                    LstDetail.Tags = "";
                    LstDetail.IsRead = 0;
                    LstDetail.ReadDate = null;
                    LstDetail.Created = DateTime.Now.ToUniversalTime();
                    LstDetail.Sent = null;
                    LstDetail.Up = DateTime.Now.ToUniversalTime();
                    LstDetail.ProcessBy = accountId;
                    LstDetail.Note = null;
                    Step = 8;
                    LstContact.Id = 0;
                    LstContact.Name = null;
                    LstContact.Phone = null;
                    LstContact.Email = null;
                    LstContact.ExtId = null;
                    LstContact.Username = null;
                    LstContact.AccesHash = null;

                    Step = 9;
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = CurrentUser.TenantId;
                    rabbitMsg.Secret = CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Failed";
                    rabbitMsg.SenderId = null;
                    rabbitMsg.SenderName = "";
                    rabbitMsg.ToId = to;
                    rabbitMsg.CvrId = cvrId;
                    rabbitMsg.ToName = null;
                    rabbitMsg.Data = LstData;
                    rabbitMsg.Detail = LstDetail;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = LstContact;
                }
                catch (Exception ex)
                {
                    Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
                }

                Step = 99;
                rabbit.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Converts nanoseconds since 1970-01-01 UTC into a DateTime with Kind Utc.
        /// </summary>
        static DateTime NanosecondsToDateTime(long nanoseconds)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // One tick is 100 ns, and integer division drops the remainder. Example: 1,550 ns
            // gives 15 ticks, so the last 50 ns are lost.
            long ticks = nanoseconds / 100;
            return epoch.AddTicks(ticks);
        }

        /// <summary>
        /// Converts a date-time string to nanoseconds since the Unix epoch, at 100 ns precision. A
        /// null or unparsable string throws from DateTime.Parse.
        /// </summary>
        static long DatetimeToNanoseconds(string dateTimeString)
        {
            DateTime dateTime = DateTime.Parse(dateTimeString, null, System.Globalization.DateTimeStyles.RoundtripKind);
            // Whole seconds are scaled by 10^9, and the sub-second ticks by 100. Example:
            // "1970-01-01T00:00:01.5Z" gives 1,000,000,000 + 5,000,000 × 100 = 1,500,000,000.
            // Strings without an offset are parsed as Unspecified, and the cast to DateTimeOffset
            // then applies the local offset.
            long nanoseconds = ((DateTimeOffset)dateTime).ToUnixTimeSeconds() * 1000000000 + (dateTime.Ticks % TimeSpan.TicksPerSecond) * 100;
            return nanoseconds;
        }

        /// <summary>
        /// Reconnect settings and state shared by the connection code. MaxReconnected caps the
        /// attempts counted in CountReconnected.
        /// </summary>
        private static int TimeReconnected = 15;
        private static int MaxReconnected = 3;    // maximum reconnected
        private static int CountReconnected = 0;   // count reconnected attempts
        /// <summary>
        /// Starts false; the name indicates it guards against a second reconnect starting while one
        /// is already in progress.
        /// </summary>
        private static bool IsRunningReconnect = false;

        /// <summary>
        /// Starts true, so the connection is treated as up until something clears it.
        /// </summary>
        private static bool IsConnected = true;
        /// <summary>
        /// A single shared token source, created once with the class. Once it has been cancelled it
        /// stays cancelled, so code that reuses it needs a new instance.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSourceReconnect = new CancellationTokenSource();
    }
}
