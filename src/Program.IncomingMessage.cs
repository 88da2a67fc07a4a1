/*
 * Handles each frame from the chat websocket. It parses the JSON and acts only on code 103 chat
 * events. From the attachment it works out the message kind (text, image, product, sticker or
 * order), builds the payload for that kind and hands it to RabbitAccount or RabbitContact. A
 * message sent from currentUserId in a non-User role goes to RabbitAccount, enriched with a
 * matching pending entry from the shared ListPsnRbt when one exists; a User-role message addressed
 * to currentUserId goes to RabbitContact. It uses shared static state from Program (Cookie,
 * currentUserId, Account, ListPsnRbt), and any failure ends handling of that frame and is logged
 * with the Step reached.
 */
using System.Collections.Concurrent;
using System.Net;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Websocket.Client;
using System.Text;
using System.Web;

namespace ChatSellerTokopediaCom
{
    public partial class Program
    {
        /// <summary>
        /// Because this is async void, callers cannot await it or observe its exceptions. The
        /// single catch at the bottom is the only handler, so a frame that fails at any point is
        /// logged with its Step and dropped, and the shown code never retries it.
        /// </summary>
        private static async void PesanMasuk(ResponseMessage message)
        {
            // Step is bumped as parsing advances so the error log shows how far a bad frame got: 1
            // received, 2 parsed, 3 code 103 data read, 4 text decoded, 5 routing, 6 buyer-to-shop
            // branch.
            int Step = 0;
            try
            {
                Step = 1;
                    // The whole ResponseMessage is logged before any parsing, so frames that fail
                    // later can still be found in verbose logs.
                    Log.Verbose("Message received: {message}", message);
                string Msg = message.Text;
                // A null or empty Text ends handling here without any further logging.
                if (!string.IsNullOrEmpty(Msg))
                {
                        Step = 2;
                        dynamic JsonMsg;
                        // With no target type, DeserializeObject gives a JObject for an object
                        // frame. Member access below therefore resolves through Json.NET's dynamic
                        // support, where a missing property reads as null instead of throwing.
                        JsonMsg = JsonConvert.DeserializeObject(Msg);
                        
                        string code = JsonMsg.code;

                    // Only code "103" frames are processed; every other code falls through
                    // silently.
                    if (code == "103")
                    {
                        Step = 3;
                        // The fields read from data below are null when the frame omits them, and
                        // they stay null as strings.
                        dynamic JsonMsgData = JsonMsg.data;

                        string msg_id = JsonMsgData.msg_id; 

                        string Sender = JsonMsgData.from_uid;

                        string Role = JsonMsgData.from_role;

                        string senderName = JsonMsgData.from;

                        string thumbnail=JsonMsgData.thumbnail;

                        string source=JsonMsgData.source;

                            // This holds the image or sticker payload. It starts empty and is
                            // replaced by the upload result or by a small JSON object in the
                            // attachment blocks below.
                            string image_url_secure = "";

                            Produk produk = new Produk();

                                // Each attachment block below overwrites this default. When
                                // several keys are present, the last matching block wins, in the
                                // order gambar, produk, sticker, order.
                                string tipe = "text";
                            string mimetype = "";
                            // This stays empty unless one of the invoice blocks below runs, and it
                            // is the payload for the "order" type.
                            string invoiceMsg = "";

                            // A JObject copy of data, made by serializing and parsing again. It is
                            // used only for ContainsKey checks on top-level keys such as
                            // attachment and parent_reply.
                            JObject objekJson = JObject.Parse(JsonConvert.SerializeObject(JsonMsgData));

                        bool kunciAda = objekJson.ContainsKey("attachment");

                        if (kunciAda)
                        {
                                
                            dynamic attachment = JsonMsgData.attachment;

                            dynamic attributes = attachment.attributes;
                            // If attributes is absent or is not a JSON object, this assignment or
                            // the ContainsKey call after it throws, and the frame is dropped at
                            // Step 3.
                            JObject Jattributes = attachment.attributes;

                                bool tipeGambar = Jattributes.ContainsKey("image_url_secure");

                                if (tipeGambar)
                                {
                                    // Inside this block tipeGambar is true, so the secure URL is
                                    // the one taken.
                                    image_url_secure = (string)(tipeGambar ? attributes.image_url_secure : attributes.image_url);
                                    Uri? imageUri;
                                    if (!Uri.TryCreate(image_url_secure, UriKind.Absolute, out imageUri)
                                        || imageUri.Scheme != Uri.UriSchemeHttps
                                        || !string.Equals(imageUri.Host, "chat.tokopedia.com", StringComparison.OrdinalIgnoreCase))
                                    {
                                        throw new InvalidOperationException("Unexpected image location: " + image_url_secure);
                                    }
                                    // The request uses the shared static Cookie container, so
                                    // whatever cookies it holds are sent with the image download.
                                    // The Referer and Host headers are set to the seller chat page
                                    // and the image host.
                                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(imageUri);
                                    request.Method = "GET";
                                    request.CookieContainer = Cookie;
                                    request.Referer = "https://seller.tokopedia.com/chat";
                                    request.Headers.Add("Accept-Encoding", "gzip, deflate, br");
                                    // Because AutomaticDecompression is on, the stream read below
                                    // is already decoded, whichever encoding from the
                                    // Accept-Encoding list the server picks.
                                    request.AutomaticDecompression = DecompressionMethods.All;
                                    request.Host = "chat.tokopedia.com";

                                    // GetResponse blocks the calling thread until headers arrive
                                    // and throws a WebException for an error status, which ends
                                    // handling at Step 3.
                                    using (HttpWebResponse lxResponse = (HttpWebResponse)request.GetResponse())
                                    {
                                        using (BinaryReader reader = new BinaryReader(lxResponse.GetResponseStream()))
                                        {
                                            // The server's Content-Type is passed on as-is,
                                            // including any parameters such as a charset.
                                            mimetype = lxResponse.ContentType;
                                            // The read is capped at 1*1024*1024*10 = 10,485,760
                                            // bytes. A shorter body returns fewer bytes, and
                                            // anything past the cap is left unread.
                                            Byte[] lnByte = reader.ReadBytes(1 * 1024 * 1024 * 10);

                                            using (MemoryStream memoryStream = new MemoryStream(lnByte))
                                            {
                                                // Base64 grows the data by a third, so a
                                                // 3,000,000-byte image becomes a 4,000,000-character
                                                // string.
                                                string base64String = Convert.ToBase64String(memoryStream.ToArray());

                                                // The base64 body, its mimetype and the endpoint
                                                // path go to ApiHelper. The string it returns
                                                // replaces the chat URL in image_url_secure and
                                                // later goes out as the image payload, where the
                                                // routing below parses it as JSON and reads
                                                // Filename.
                                                image_url_secure = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimetype, base64String,"",true);

                                                tipe = "gambar";
                                            }
                                        }

                                    }

                                        

                                    tipe = "gambar";
                                }

                                // This block runs after the secure-URL block, so when attributes
                                // has both keys this JSON replaces the uploaded result. No
                                // download happens here: the raw image_url is sent as Filename
                                // inside an object whose OriginalName and FileSize are empty
                                // strings.
                                if (Jattributes.ContainsKey("image_url"))
                                {
                                        tipe = "gambar";
                                        var ImgContact = new Dictionary<string, object>();
                                    
                                        ImgContact.Add("Filename", attributes.image_url);

                                        ImgContact.Add("OriginalName", "");
                                        ImgContact.Add("FileSize", "");

                                        image_url_secure = JsonConvert.SerializeObject(ImgContact);

                                }

                            // A product attachment fills the Produk that is later serialized whole
                            // as the payload.
                            bool tipeProduk = Jattributes.ContainsKey("product_profile");

                                if (tipeProduk)
                                {
                                    // product_id is read from attributes itself, while name,
                                    // image, url, price and stock come from the nested
                                    // product_profile.
                                    produk.Id = attributes.product_id;
                                    produk.Name = attributes.product_profile.name;
                                    produk.Image = attributes.product_profile.image_url;
                                    produk.Url = attributes.product_profile.url;
                                    produk.Price = attributes.product_profile.price;
                                    produk.Stock = attributes.product_profile.remaining_stock;
                                    produk.Notes = null;
                                    tipe = "produk";
                                }
                                    
                                // Stickers get the same Filename/OriginalName/FileSize JSON as a
                                // plain image, so the routing below can log and forward both the
                                // same way.
                                bool tipeSticker = Jattributes.ContainsKey("sticker_profile");

                                    if (tipeSticker)
                                    {
                                        tipe = "sticker";
                                        var ImgContact = new Dictionary<string, object>();
                                        ImgContact.Add("Filename", attributes.sticker_profile.image_url);
                                        ImgContact.Add("OriginalName", "");
                                        ImgContact.Add("FileSize", "");

                                        image_url_secure = JsonConvert.SerializeObject(ImgContact);
                                    }

                                    // This check is on data, not on attributes, and it sits inside
                                    // the attachment block. A data-level invoice_link is therefore
                                    // only seen when the frame also has an attachment.
                                    bool tipeOrder = JsonMsgData.ContainsKey("invoice_link");
                            if (tipeOrder)
                            {
                                tipe = "order";
                                // Only invoice_link.attributes is read: title, description,
                                // image_url, total_amount, code, href_url and status.
                                var invoiceObj = JsonMsgData.invoice_link.attributes;

                                var ProductList = new List<Dictionary<string, object>>();

                                var obj = new Dictionary<string, object>();
                                // The items list always holds one entry with quantity 1, whatever
                                // the invoice covers.
                                obj.Add("Jumlah", 1);

                                // Nama joins title and description with one space. A null
                                // description leaves a trailing space, because string.Format
                                // writes null as empty.
                                obj.Add("Nama", invoiceObj.title + string.Format(" {0}", invoiceObj.description));
                                obj.Add("img", string.Format("{0}", invoiceObj.image_url));
                                // The price text loses "Rp" and every dot, so "Rp150.000" becomes
                                // "150000". Other characters stay, so "Rp 150.000" gives "
                                // 150000".
                                obj.Add("harga", string.Format("{0}", invoiceObj.total_amount).Replace("Rp", "").Replace(".", ""));

                                ProductList.Add(obj);

                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", string.Format("{0}", invoiceObj.image_url));

                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");

                                // The outer order object nests two already-serialized JSON
                                // strings, foto and items, so a reader has to parse those two
                                // fields a second time.
                                var OrderObjObsalin = new Dictionary<string, object>();
                                OrderObjObsalin.Add("foto", JsonConvert.SerializeObject(ImgContact));
                                OrderObjObsalin.Add("items", JsonConvert.SerializeObject(ProductList));
                                OrderObjObsalin.Add("nama_produk", invoiceObj.title + string.Format(" {0}", invoiceObj.description));
                                OrderObjObsalin.Add("id_pesanan", invoiceObj.code);
                                OrderObjObsalin.Add("total_harga", string.Format("{0}", invoiceObj.total_amount).Replace("Rp", "").Replace(".", ""));
                                OrderObjObsalin.Add("diskon", 0);
                                // The " {0}" format gives url_invoice a leading space, unlike the
                                // other string fields.
                                OrderObjObsalin.Add("url_invoice", string.Format(" {0}", invoiceObj.href_url));
                                OrderObjObsalin.Add("jumlah_produk", 1);
                                // Fixed values: diskon is the number 0, pajak is the string "0",
                                // and jumlah_produk is 1. In the serialized JSON, diskon is a
                                // number and pajak is a string.
                                OrderObjObsalin.Add("pajak", "0");
                                OrderObjObsalin.Add("status_order", invoiceObj.status);
                                OrderObjObsalin.Add("mata_uang", "Rp ");

                                invoiceMsg = JsonConvert.SerializeObject(OrderObjObsalin);
                            }

                            // This builds the same payload from attributes.invoice_link. It runs
                            // after the data-level block, so when both exist this one sets
                            // invoiceMsg. The two differ only in the order diskon, pajak and
                            // url_invoice are added, which changes key order in the JSON.
                            if (Jattributes.ContainsKey("invoice_link"))
                            {
                                tipe = "order";
                                var invoiceObj = attributes.invoice_link.attributes;

                                var ProductList = new List<Dictionary<string, object>>();

                                var obj = new Dictionary<string, object>();
                                obj.Add("Jumlah", 1);

                                obj.Add("Nama", invoiceObj.title + string.Format(" {0}", invoiceObj.description));
                                obj.Add("img", string.Format("{0}", invoiceObj.image_url));
                                obj.Add("harga", string.Format("{0}", invoiceObj.total_amount).Replace("Rp", "").Replace(".", ""));

                                ProductList.Add(obj);

                                var ImgContact = new Dictionary<string, object>();
                                ImgContact.Add("Filename", string.Format("{0}", invoiceObj.image_url));

                                ImgContact.Add("OriginalName", "");
                                ImgContact.Add("FileSize", "");

                                var OrderObjObsalin = new Dictionary<string, object>();
                                OrderObjObsalin.Add("foto", JsonConvert.SerializeObject(ImgContact));
                                OrderObjObsalin.Add("items", JsonConvert.SerializeObject(ProductList));
                                OrderObjObsalin.Add("nama_produk", invoiceObj.title + string.Format(" {0}", invoiceObj.description));
                                OrderObjObsalin.Add("id_pesanan", invoiceObj.code);
                                OrderObjObsalin.Add("total_harga", string.Format("{0}", invoiceObj.total_amount).Replace("Rp", "").Replace(".", ""));
                                OrderObjObsalin.Add("diskon", 0);
                                OrderObjObsalin.Add("pajak", "0");
                                OrderObjObsalin.Add("url_invoice", string.Format(" {0}", invoiceObj.href_url));
                                OrderObjObsalin.Add("jumlah_produk", 1);
                                OrderObjObsalin.Add("status_order", invoiceObj.status);
                                OrderObjObsalin.Add("mata_uang", "Rp ");

                                invoiceMsg = JsonConvert.SerializeObject(OrderObjObsalin);
                            }
                        }

                        string idReply = "";
                        // A reply carries its parent's reply_time_string. When present, it is
                        // appended to the type sent on, so a text reply goes out as "text|"
                        // followed by that string.
                        bool isReply = objekJson.ContainsKey("parent_reply");
                        if (isReply)
                        {
                            idReply = JsonMsgData.parent_reply.reply_time_string;
                        }

                        // When to_uid equals from_uid, Receiver becomes "0". The outgoing branch
                        // below treats "0" as a receiver that must be resolved from msg_id.
                        string Receiver = (string)(JsonMsgData.to_uid == Sender ? "0" : JsonMsgData.to_uid);
                        dynamic JsonMsgMessage = JsonMsgData.message;
                        // original_reply is the text payload. Each call below passes msg_id joined
                        // to timestamp_unix_nano with "|" as its message identifier.
                        string pesan = JsonMsgMessage.original_reply;
                        string timestamp_unix = JsonMsgMessage.timestamp_unix;
                        string timestamp_unix_nano = JsonMsgMessage.timestamp_unix_nano;

                        // original_reply arrives HTML-encoded; decoding it turns, for example,
                        // "&amp;" into "&" before forwarding.
                        pesan = HttpUtility.HtmlDecode(pesan);

                        Step = 4;
                        string? toName = null;
                        Step = 5;
                        // The outgoing branch handles a frame sent from currentUserId with a role
                        // other than "User". A frame matching neither this branch nor the User
                        // branch below is dropped without logging.
                        if (Sender == currentUserId && Role != "User")
                        {
                            // sender adalah obsalin
                            if (Receiver == "0")
                            {
                                if (JsonMsgData.from_role == "User")
                                {
                                    // msg_id is parsed as a long, so a non-numeric id throws and
                                    // drops the frame. A non-null lookup result replaces Receiver,
                                    // toName and thumbnail with its Id, Name and Image.
                                    var objext = await GetExtIdAsync(long.Parse(msg_id), false, Account);
                                    if (objext != null)
                                    {
                                        Receiver = objext["Id"];
                                        toName = objext["Name"];
                                        thumbnail = objext["Image"];
                                    }
                                }
                                else
                                {
                                    // This is the same lookup with the second argument true. When
                                    // the result is null, Receiver stays "0" and toName stays
                                    // null.
                                    var objext = await GetExtIdAsync(long.Parse(msg_id), true, Account);
                                    if (objext != null)
                                    {
                                        Receiver = objext["Id"];
                                        toName = objext["Name"];
                                        thumbnail = objext["Image"];
                                    }
                                }
                            }
                            string tglStart = JsonMsgData.start_time.ToString("yyyy-MM-ddTHH*mm*ss.fffZ").Replace("*", ":");


                            // The first pending entry whose IdTo equals msg_id and whose IdFrom
                            // equals this Account's Id as text supplies the agent id, message id
                            // and CRM flag for the forward.
                            ListRabbit rbts = ListPsnRbt.FirstOrDefault(x => x.IdTo == msg_id && x.IdFrom == $"{Account.Id}");
                            if (rbts != null)
                            {
                                if (tipe == "gambar")
                                {
                                        // Parsing image_url_secure only to log Filename means a
                                        // value that is not valid JSON throws here, before
                                        // anything is forwarded.
                                        dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                        Log.Debug(string.Format("Send to: {0} - Image [{1}]", toName, url.Filename));
                                    // tipe gambar
                                    if (idReply != "")
                                    {
                                        // With a reply, the type argument is "gambar|" plus the
                                        // parent reply time. The last argument interpolates
                                        // from_user_name, which becomes an empty string when null.
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, rbts.IdAgent, tipe + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, rbts.IdAgent, tipe, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "produk")
                                {
                                    Log.Debug($"Send to: {toName} - Product [{produk.Name}]");
                                    // tipe produk
                                    if (idReply != "")
                                    {
                                        // The whole Produk, including the null Notes, is
                                        // serialized as the payload.
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, rbts.IdAgent, tipe + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, rbts.IdAgent, tipe, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "sticker")
                                {
                                    // Stickers follow the same path as images: the JSON is parsed
                                    // for the log line and sent unchanged.
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                    Log.Debug(string.Format("Send to: {0} - Sticker [{1}]", toName, url.Filename));
                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, rbts.IdAgent, tipe + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, rbts.IdAgent, tipe, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "order")
                                {
                                    Log.Debug($"Send to: {toName} - Invoice from [{Receiver}]");
                                    if (idReply != "")
                                    {
                                        // For orders, the payload is the invoiceMsg JSON built
                                        // above. It is empty if a tipe of "order" was set but no
                                        // invoice block ran.
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, rbts.IdAgent, tipe + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, rbts.IdAgent, tipe, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else
                                {
                                    // The text is logged as a JSON string, so quotes and line
                                    // breaks appear escaped.
                                    Log.Debug("Send to: " + toName + " - " + JsonConvert.SerializeObject(pesan));
                                    // bukan produk / gambar
                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, rbts.IdAgent, tipe + "|" + idReply, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, rbts.IdAgent, tipe, rbts.IdPesan, rbts.dariCRM, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                // The entry is removed only after the forward returns, so each
                                // pending entry enriches one message. If RabbitAccount throws, the
                                // entry stays in ListPsnRbt.
                                ListPsnRbt.Remove(rbts);

                                
                            }
                            else
                            {
                                // Without a pending entry, the same calls go out with agent "0",
                                // message id 0 and the CRM flag false.
                                if (tipe == "gambar")
                                {
                                        // tipe gambar
                                        dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                        Log.Debug(string.Format("Send to: {0} - Image [{1}]", toName, url.Filename));

                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, "0", tipe + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, "0", tipe, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "sticker")
                                {
                                        dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                        Log.Debug(string.Format("Send to: {0} - Sticker [{1}]", toName, url.Filename));

                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, "0", tipe + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, "0", tipe, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "produk")
                                {
                                    Log.Debug($"Send to: {toName} - Product [{produk.Name}]");
                                    // tipe produk

                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, "0", tipe + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, "0", tipe, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else if (tipe == "order")
                                {
                                    // This logs the resolved Receiver id, or "0" if the lookup
                                    // found nothing.
                                    Log.Debug($"Send to: {toName} - Invoice from [{Receiver}]");
                                    // tipe order
                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, "0", tipe + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, "0", tipe, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                                else
                                {
                                    Log.Debug("Send to: " + toName + " - " + JsonConvert.SerializeObject(pesan));
                                    // bukan produk / gambar
                                    if (idReply != "")
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, "0", tipe + "|" + idReply, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                    else
                                    {
                                        await RabbitAccount(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, "0", tipe, 0, false, toName, thumbnail, $"{JsonMsgData.from_user_name}");
                                    }
                                }
                            }


                        }
                        else if (Receiver == currentUserId && Role == "User")
                        {
                                // dari user ke toko
                            Step = 6;
                            // The buyer-to-shop branch sends to RabbitContact with the frame's own
                            // sender name and thumbnail. There is no ListPsnRbt lookup and no
                            // receiver resolution, because Receiver already equals currentUserId
                            // here.
                            if (tipe == "gambar")
                            {
                                dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                Log.Debug(string.Format("From: {0} - Image [{1}]", senderName, url.Filename));
                                // tipe gambar
                                if (idReply != "")
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, senderName, thumbnail, tipe + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, senderName, thumbnail, tipe);
                                }
                            }
                            else if (tipe == "sticker")
                            {
                                    // As in the outgoing branch, invalid JSON in image_url_secure
                                    // throws here, before RabbitContact is called.
                                    dynamic url = JsonConvert.DeserializeObject(image_url_secure);

                                    Log.Debug(string.Format("From: {0} - Sticker [{1}]", senderName, url.Filename));
                                if (idReply != "")
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, senderName, thumbnail, tipe + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, image_url_secure, Account, senderName, thumbnail, tipe);
                                }
                            }
                            else if (tipe == "produk")
                            {
                                Log.Debug($"From: {senderName} - Product [{produk.Name}]");
                                // tipe produk
                                if (idReply != "")
                                {
                                    // The product payload is the same serialized Produk as in the
                                    // outgoing branch.
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, senderName, thumbnail, tipe + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, JsonConvert.SerializeObject(produk), Account, senderName, thumbnail, tipe);
                                }
                            }
                            else if (tipe == "order")
                            {
                                Log.Debug($"From: {senderName} - Product [{produk.Name}]");
                                // tipe order
                                if (idReply != "")
                                {
                                    // invoiceMsg is the payload, built from whichever invoice
                                    // block ran last.
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, senderName, thumbnail, tipe + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, invoiceMsg, Account, senderName, thumbnail, tipe);
                                }
                            }
                            else
                            {
                                // Unlike the outgoing branch, the incoming text is logged raw
                                // rather than JSON-escaped.
                                Log.Debug("From: " + senderName + " - " + pesan);
                                // bukan produk / gambar
                                if (idReply != "")
                                {
                                    // The message identifier and the type-with-reply scheme match
                                    // the outgoing calls, so downstream consumers can read both
                                    // paths the same way.
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, senderName, thumbnail, tipe + "|" + idReply);
                                }
                                else
                                {
                                    await RabbitContact(Sender, Receiver, msg_id + "|" + timestamp_unix_nano, pesan, Account, senderName, thumbnail, tipe);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Error($"PesanMasuk step {Step}: {ex.Message}"); }
        }
    }
}
