/*
 * Talks to the chat host for one seller session. Its HTTP helpers look up a chat's buyer and an
 * existing conversation, and its send methods push frames over the shared socket `client`. Every
 * HTTP call goes through ChatHttp, which reuses the shared `Cookie` container. Every address is
 * built from ChatHost, which derives the HTTP origin from WsUrl. Each send records an entry in
 * ListPsnRbt before its frame goes out, and sendMessage routes a chatbot answer to the image or
 * the text path. The classes after Program are the JSON shapes of the host's HTTP answers and
 * socket messages.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RabbitMQ.Client;
using Serilog;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Websocket.Client;

namespace ChatSellerTokopediaCom
{
    public partial class Program
    {
        /// <summary>
        /// The folder called name at or above path, or null when there is none.
        /// </summary>
        public static string GetDirectoryPath(string path, string name)
        {
            // Walks upward one parent at a time, testing path's own folder first and stopping
            // after the root, whose Parent is null. The match is exact and case-sensitive: from
            // a/src/bin, asking for "src" returns the full path of a/src, while "Src" returns
            // null.
            for (var dir = new DirectoryInfo(path); dir != null; dir = dir.Parent)
            {
                if (dir.Name == name)
                    return dir.FullName;
            }
            return null;
        }

        /// <summary>
        /// The chat's HTTP host: the host of WsUrl, over https for wss and http for ws.
        /// </summary>
        private static string ChatHost
        {
            get
            {
                // Recomputed on every access, so a change to WsUrl takes effect at once, and a
                // WsUrl that is not an absolute URI throws here for every caller.
                var uri = new Uri(WsUrl);
                // Authority keeps the host and any non-default port, and the trailing slash lets
                // callers append paths such as tc/v1/info directly.
                return $"{(uri.Scheme == "wss" ? "https" : "http")}://{uri.Authority}/";
            }
        }

        /// <summary>
        /// An HTTP client for the chat host carrying the session's cookies.
        /// </summary>
        private static HttpClient ChatHttp()
        {
            // Each call builds a fresh handler and client but shares the one Cookie container, so
            // cookies set by any response are sent on later requests too. Callers dispose the
            // client with `using`, and that also disposes this handler.
            var http = new HttpClient(new HttpClientHandler { CookieContainer = Cookie });
            http.DefaultRequestHeaders.Referrer = new Uri("https://seller.tokopedia.com/chat");
            return http;
        }

        /// <summary>
        /// The buyer of the chat msgId as "Id", "Name" and "Image", or null when the chat host has no
        /// answer.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetExtIdAsync(long msgId, bool isSeller, Account account)
        {
            // Step records the last stage reached, so the logged error tells a failed request (1)
            // apart from a failed parse (2); the other methods use the same pattern.
            int Step = 0;
            try
            {
                Step = 1;
                using var http = ChatHttp();
                // The bool is interpolated as "True" or "False". GetStringAsync throws on a
                // non-success status, which lands in the catch and yields null.
                var json = await http.GetStringAsync($"{ChatHost}tc/v1/info?msg_id={msgId}&is_seller={isSeller}");
                Step = 2;
                // A body of JSON null, or one without data, leaves user null, which is reported
                // the same as no chat.
                var user = JsonConvert.DeserializeObject<RsChat<TokopediaSessionUser>>(json)?.data;
                if (user == null)
                    return null;
                // The id is turned into text, while Name and Image are null when the answer omits
                // them.
                return new Dictionary<string, string> { { "Id", $"{user.id}" }, { "Name", user.name }, { "Image", user.avatar } };
            }
            catch (Exception ex)
            {
                // Network and JSON failures alike are logged and swallowed, so a caller cannot
                // tell a failure from an empty answer.
                Log.Error($"GetExtIdAsync step {Step}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The conversation of this shop with a buyer (userId) or a shop (shopId), or null when there
        /// is none.
        /// </summary>
        public static async Task<string> GetConversationIdAsync(long userId, long shopId)
        {
            int Step = 0;
            try
            {
                Step = 1;
                using var http = ChatHttp();
                var json = await http.GetStringAsync($"{ChatHost}tc/v1/existing_chat?user_id={userId}&shop_id={shopId}");
                Step = 2;
                // A missing body, missing data or missing msg_id all collapse to 0, and 0 is
                // treated as having no conversation.
                long msgId = JsonConvert.DeserializeObject<RsChat<TokopediaChatId>>(json)?.data?.msg_id ?? 0;
                return msgId == 0 ? null : $"{msgId}";
            }
            catch (Exception ex)
            {
                Log.Error($"GetConversationIdAsync step {Step}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends a text to the conversation cvr on the chat socket and leaves the entry that the
        /// chat's echo of it is matched with.
        /// </summary>
        public static void SendMessageText(long cvr, string text, long campaignId, long resultId, long processBy, string agent, long msgId, string name, string toId, string tags, bool lookup)
        {
            int Step = 0;
            try
            {
                Step = 1;
                // The entry is added before the frame is sent, so it is already in ListPsnRbt when
                // the echo can arrive.
                ListPsnRbt.Add(new ListRabbit { IdTo = $"{cvr}", IdFrom = $"{Account.Id}", IdAgent = agent, IdPesan = msgId, dariCRM = true });
                Step = 2;
                // The start time is the UTC clock in ISO 8601 with milliseconds and a literal Z.
                // Code 103 is also the code of image frames.
                var frame = new MessageData { Code = 103, Data = new Data { MessageId = cvr, Message = text, StartTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") } };
                client.Send(JsonConvert.SerializeObject(frame));
                Log.Debug($"Send text to {cvr}: {text}");
            }
            catch (Exception ex)
            {
                Log.Error($"SendMessageText step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads the image at url to the chat host, then sends it with its caption to the
        /// conversation cvr on the chat socket.
        /// </summary>
        public static async Task SendMessageImage(long cvr, string url, string caption, long campaignId, long resultId, long processBy, string agent, long msgId)
        {
            int Step = 0;
            try
            {
                Step = 1;
                using var http = ChatHttp();
                // The image is fetched through the same cookie-bearing client, and a non-success
                // status throws at step 1.
                byte[] image = await http.GetByteArrayAsync(url);
                Step = 2;
                var form = new MultipartFormDataContent();
                // The part's file name is the last segment of the url's path without its query, so
                // a url ending in img/a.jpg?x=1 uploads as a.jpg.
                form.Add(new ByteArrayContent(image), "file", Path.GetFileName(new Uri(url).LocalPath));
                // The response body is read whatever the HTTP status; success is judged only from
                // the body's success field below.
                var response = await http.PostAsync($"{ChatHost}tc/v1/upload_secure", form);
                var upload = JsonConvert.DeserializeObject<TokopediaRsUploadImage>(await response.Content.ReadAsStringAsync());
                Step = 3;
                // An empty body (upload null) or any success other than 1 throws into the catch,
                // so no entry is added and no frame is sent.
                if (upload?.success != 1)
                    throw new InvalidOperationException($"upload of {url} failed: {upload?.status}");
                // The entry is added only after a good upload, and before the frame, as in
                // SendMessageText.
                ListPsnRbt.Add(new ListRabbit { IdTo = $"{cvr}", IdFrom = $"{Account.Id}", IdAgent = agent, IdPesan = msgId, dariCRM = true });
                Step = 4;
                // The frame carries the host's uploaded url_image, not the source url, with the
                // caption as its message text.
                var frame = new FileMessage { Code = 103, Data = new FileData { AttachmentType = 2, FilePath = upload.data.url_image, Message = caption, MessageId = cvr, StartTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") } };
                client.Send(JsonConvert.SerializeObject(frame));
                Log.Debug($"Send image to {cvr}: {upload.data.url_image}");
            }
            catch (Exception ex)
            {
                Log.Error($"SendMessageImage step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends one answer of the chatbot to the conversation cvrId: an image by its url, anything
        /// else as text.
        /// </summary>
        public static async Task sendMessage(string cvrId, string type, string content)
        {
            // The type test is exact and case-sensitive, so "Image" goes out as text. A
            // non-numeric cvrId makes long.Parse throw here, outside the send methods' own catch
            // blocks, so the exception reaches the caller.
            if (type == "image")
                await SendMessageImage(long.Parse(cvrId), content, "", 0, 0, Account.Id, "0", 0);
            else
                SendMessageText(long.Parse(cvrId), content, 0, 0, Account.Id, "0", 0, null, null, null, false);
        }
    }

    /// <summary>
    /// Envelope of the chat host's HTTP answers.
    /// </summary>
    public class RsChat<T>
    {
        /// <summary>
        /// Only data is read; Json.NET skips other keys of the envelope by default.
        /// </summary>
        public T data { get; set; }
    }

    public class TokopediaChatId
    {
        public long msg_id { get; set; }
    }

    public class TokopediaChatLogin
    {
        public string token { get; set; }
        public string account_id { get; set; }
        public string app_id { get; set; }
    }

    public class TokopediaSession
    {
        public long UserId { get; set; }
        public string Cookie { get; set; }
    }

    /// <summary>
    /// Json.NET matches keys case-insensitively by default, so avatar_Hash and shop_Id still bind
    /// to lower-case keys.
    /// </summary>
    public class TokopediaSessionUser
    {
        public long id { get; set; }
        public string uid { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string avatar { get; set; }
        public string avatar_Hash { get; set; }
        public string locale { get; set; }
        public long shop_Id { get; set; }
        public string country { get; set; }
        public string status { get; set; }
        public bool is_seller { get; set; }
    }

    public class TokopediaWsMessage
    {
        /// <summary>
        /// message_content is kept as a string, not as an object.
        /// </summary>
        public bool ack { get; set; }
        public string message_content { get; set; }
        public string message_id { get; set; }
        public string message_type { get; set; }
        public string request_id { get; set; }
    }

    public class TokopediaWsMessageContent
    {
        public string id { get; set; }
        public long shop_id { get; set; }
        public string request_id { get; set; }
        public long from_id { get; set; }
        public long to_id { get; set; }
        public long from_shop_id { get; set; }
        public long to_shop_id { get; set; }
        public string from_user_name { get; set; }
        public string to_user_name { get; set; }
        public long seller_uid { get; set; }
        public string type { get; set; }
        public int chat_type_int { get; set; }
        public TokopediaWsMsgContent content { get; set; }
        public string conversation_id { get; set; }
        public string source_type { get; set; }
        public long created_timestamp { get; set; }
        public string country { get; set; }
        public string created_at { get; set; }
        public int message_option { get; set; }
        public string crm_activity_id { get; set; }
        public long stored_time { get; set; }
        public bool send_by_yourself { get; set; }
        public bool warning { get; set; }
        public string business_tag { get; set; }
        public int entry_point { get; set; }
        public string faq_session_id { get; set; }
        /// <summary>
        /// A quoted message has the same shape as the message that quotes it, so it can nest its
        /// own quoted_msg.
        /// </summary>
        public TokopediaWsMessageContent quoted_msg { get; set; }
        public int biz_id { get; set; }
        public TokopediaWsMessageBotInfo chat_bot_info { get; set; }
        public string raw_content { get; set; }
        public TokopediaWsMessageLabelInfo label_info { get; set; }
    }

    public class TokopediaWsMsgContent
    {
        /// <summary>
        /// One class covers every kind of content; keys absent from a message keep their defaults
        /// (null, 0 or false), so a text message leaves the image, video, product and sticker
        /// fields empty.
        /// </summary>
        public string text { get; set; }

        //image
        public string url { get; set; }
        public string thumb_url { get; set; }
        public long thumb_height { get; set; }
        public long thumb_width { get; set; }
        public long file_server_id { get; set; }
        public bool unknown_qr_code { get; set; }

        //video
        public string vid { get; set; }
        public string video_url { get; set; }
        public long duration_seconds { get; set; }

        //product
        public long product_id { get; set; }
        public long shop_id { get; set; }
        public string product_name { get; set; }

        //sticker
        public string sticker_id { get; set; }
        public string sticker_name { get; set; }
        public string sticker_package_id { get; set; }
    }

    public class TokopediaWsMessageBotInfo
    {
        public bool triggerd_by_server { get; set; }
    }

    public class TokopediaWsMessageLabelInfo
    {
        public int label_type { get; set; }
    }

    public class TokopediaMsgText
    {
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaMsgContentText content { get; set; }
        public long shop_id { get; set; }
        public TokopediaMsgSendOption chat_send_option { get; set; }
        public string entry_point { get; set; }
        public string device_id { get; set; }
        public string source { get; set; }
        public TokopediaMsgPolicy re_policy { get; set; }
    }

    public class TokopediaMsgContentText
    {
        public string text { get; set; }
    }

    public class TokopediaMsgImage
    {
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaMsgContentImage content { get; set; }
        public long shop_id { get; set; }
        public TokopediaMsgSendOption chat_send_option { get; set; }
        public string entry_point { get; set; }
        public string device_id { get; set; }
        public string source { get; set; }
        public TokopediaMsgPolicy re_policy { get; set; }
    }

    public class Produk
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        public string Price { get; set; }
        public string Stock { get; set; }
        public string Notes { get; set; }
    }

    public class TokopediaMsgContentImage
    {
        public int width { get; set; }
        public int height { get; set; }
        public string url_hash { get; set; }
        public string url { get; set; }
        public string thumb_url { get; set; }
        public int thumb_width { get; set; }
        public int thumb_height { get; set; }
        public int file_server_id { get; set; }
    }

    public class TokopediaMsgSendOption
    {
        public bool force_send_cancel_order_warning { get; set; }
        public bool comply_cancel_order_warning { get; set; }
    }

    public class TokopediaMsgPolicy
    {
        public string dfp_access_f { get; set; }
    }

    public class TokopediaRsSendText
    {
        public string id { get; set; }
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaRsSendTextContent content { get; set; }
        public string conversation_id { get; set; }
        public long created_timestamp { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// Typed as object, so Json.NET binds whatever JSON arrives here without a fixed shape.
        /// </summary>
        public object source_content { get; set; }
        public string source_type { get; set; }
        public int message_option { get; set; }
        public int to_id_status { get; set; }
    }
    public class TokopediaRsSendTextContent
    {
        public string text { get; set; }
        public object vid { get; set; }
    }

    public class TokopediaRsUploadImageData
    {
        public string url_image { get; set; }
    }

    public class TokopediaRsUploadImage
    {
        public TokopediaRsUploadImageData data { get; set; }
        public string server { get; set; }
        /// <summary>
        /// Nullable, so a JSON null here does not fail deserialization the way it would for a plain
        /// double.
        /// </summary>
        public double? server_process_time { get; set; }
        public string status { get; set; }
        /// <summary>
        /// SendMessageImage treats only the value 1 as a successful upload; with no success key it
        /// stays 0 and counts as a failure.
        /// </summary>
        public int success { get; set; }
    }

    public class TokopediaRsSendImage
    {
        public string id { get; set; }
        public string request_id { get; set; }
        public long to_id { get; set; }
        public string type { get; set; }
        public TokopediaRsSendImageContent content { get; set; }
        public string conversation_id { get; set; }
        public long created_timestamp { get; set; }
        public string created_at { get; set; }
        public object source_content { get; set; }
        public string source_type { get; set; }
        public int message_option { get; set; }
        public int to_id_status { get; set; }
    }

    public class TokopediaRsSendImageContent
    {
        public string url { get; set; }
        public string thumb_url { get; set; }
        public int thumb_width { get; set; }
        public int thumb_height { get; set; }
        /// <summary>
        /// Also typed as object, so any JSON value for vid is accepted.
        /// </summary>
        public object vid { get; set; }
    }
}
