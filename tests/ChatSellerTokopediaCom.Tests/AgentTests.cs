/*
 * Runs the built agent as a separate process against a local stub that plays the manager, the
 * marketplace chat, the CRM back end and the bot engine, then checks what reaches the stub. Each
 * test starts a fresh stub and calls StartAgent with its own account id. It drives the agent by
 * posting to the stub's control routes (chat/push, manager/{cmd}, chat/close, chat/refuse), then
 * waits on the stub's printed lines, the agent's log lines, frames sent to the chat (Sent) or
 * queue messages published (Published). Most tests first push a buyer frame, so the stub knows
 * conversation 9001 before anything needs to look it up.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChatSellerTokopediaCom.Tests
{
    /// <summary>
    /// Tests of the agent, each through the running agent against the stand-in. The seller
    /// of the sample session is user 555; buyer 777 (Budi) writes in conversation 9001.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// Builds a buyer frame from 777 to seller 555 in conversation 9001, with role "User" so
        /// the stub records the chat. fill can add attachment, invoice or reply fields.
        /// </summary>
        private static JObject BuyerText(string text, string nano, Action<JObject> fill = null) =>
            StandIn.Frame(9001, "777", "555", "User", text, nano, fill);

        /// <summary>
        /// Shapes a CRM queue message. Data.Id is the message or campaign id and Detail.Id the
        /// campaign result id. Detail.Note comes back in the Success record. A null cvrId makes the
        /// agent look up the conversation by ToId.
        /// </summary>
        private static JObject Crm(string source, string toId, string cvrId, long id, string body, string dataBody = null, string attachment = null, string note = null, long resultId = 0) => new JObject
        {
            ["Source"] = source,
            ["ToId"] = toId,
            ["CvrId"] = cvrId,
            ["ToName"] = "Budi",
            ["Data"] = new JObject { ["Id"] = id, ["Name"] = "Budi", ["Body"] = dataBody, ["Attachment"] = attachment, ["Tags"] = "", ["DataLookupBy"] = "0" },
            ["Detail"] = new JObject { ["Id"] = resultId, ["Body"] = body, ["ProcessBy"] = 101, ["Note"] = note },
        };

        [Fact]
        public void Start_JoinsManagerAndChat_AndWritesSessionFile()
        {
            using var s = new StandIn();
            var account = s.Account(2001);
            string sessionFile = "/tmp/ChatSellerTokopediaCom-2001.json";
            File.Delete(sessionFile);
            s.StartAgent(account);

            // The agent asks for init with null data, addressed to the account id it was started
            // with.
            s.WaitFor(s.StubLines, l => l == "manager< {\"accountId\":2001,\"cmd\":\"init\",\"data\":null}");
            s.WaitFor(s.StubLines, l => l.StartsWith("chat: agent connected"));
            s.WaitFor(s.AgentLines, l => l == "Getting info done. Starting...");
            // The expected text is the session round-tripped through ChatSessions, so property
            // order and defaults match the agent's own serialization of it.
            Assert.Equal(JsonConvert.SerializeObject(JsonConvert.DeserializeObject<ChatManagerShared.ChatSessions>(s.Session(account).ToString())), File.ReadAllText(sessionFile));
        }

        [Fact]
        public void Start_WithoutArguments_PrintsItsMessage()
        {
            var info = new ProcessStartInfo("dotnet", StandIn.AgentDll) { RedirectStandardOutput = true };
            using var agent = Process.Start(info);
            // ReadToEnd returns only when the agent closes its output, so this also waits for it
            // to finish without arguments.
            Assert.Equal("Agent SellerTokopediaCom don't have argument", agent.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void BuyerFrames_PublishContactOfEachKind()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2002));
            // Neither a frame of another code nor an empty frame publishes anything.
            s.Post("chat/push", new { code = 200, data = new { msg_id = 9001 } });
            s.Post("chat/push", "");
            // The encoded ampersand is expected back decoded in Detail.Body.
            s.Post("chat/push", BuyerText("Halo &amp; salam", "100"));
            s.Post("chat/push", BuyerText("", "101", d => d["attachment"] = new JObject { ["attributes"] = new JObject { ["image_url"] = "http://img/a.jpg" } }));
            s.Post("chat/push", BuyerText("", "102", d => { d["attachment"] = JObject.Parse("{\"attributes\":{\"product_id\":\"55\",\"product_profile\":{\"name\":\"Kaos\",\"image_url\":\"http://img/k.jpg\",\"url\":\"http://p/55\",\"price\":\"Rp50.000\",\"remaining_stock\":\"3\"}}}"); }));
            s.Post("chat/push", BuyerText("", "103", d => d["attachment"] = JObject.Parse("{\"attributes\":{\"sticker_profile\":{\"image_url\":\"http://img/s.gif\"}}}")));
            s.Post("chat/push", BuyerText("", "104", d => { d["attachment"] = JObject.Parse("{\"attributes\":{}}"); d["invoice_link"] = JObject.Parse("{\"attributes\":{\"title\":\"INV/1\",\"description\":\"Kaos\",\"image_url\":\"http://img/i.jpg\",\"total_amount\":\"Rp1.250.000\",\"code\":\"INV/1\",\"href_url\":\"http://inv/1\",\"status\":\"Dikirim\"}}"); }));
            // A reply frame: its BodyText adds the parent's reply_time_string to its own nano, and
            // its Status is 11 instead of 1.
            s.Post("chat/push", BuyerText("ini balasan", "105", d => d["parent_reply"] = new JObject { ["reply_time_string"] = "100" }));

            // Waits for the six Contact messages that come from the six buyer frames.
            var published = s.Published(m => (string)m["Cmd"] == "Contact", 6);
            Assert.All(published, m => Assert.Equal(("InboxCRM", "777", "555", "9001", "Budi"), ((string)m["Source"], (string)m["SenderId"], (string)m["ToId"], (string)m["CvrId"], (string)m["Contact"]["Name"])));
            Assert.Equal(new[] { "100", "101", "102", "103", "104", "105[-|<=IdAlias=>|-]100" }, published.Select(m => (string)m["Data"]["BodyText"]));
            // BodyType per kind: text 1, image 3, product 11, sticker 7, invoice 14, and the reply
            // text 1 again.
            Assert.Equal(new[] { 1, 3, 11, 7, 14, 1 }, published.Select(m => (int)m["Detail"]["BodyType"]));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 11 }, published.Select(m => (int)m["Detail"]["Status"]));
            Assert.Equal("Halo & salam", (string)published[0]["Detail"]["Body"]);
            Assert.Equal("http://img/a.jpg", (string)JObject.Parse((string)published[1]["Detail"]["Body"])["Filename"]);
            var product = JObject.Parse((string)published[2]["Detail"]["Body"]);
            Assert.Equal(("55", "Kaos", "Rp50.000", "3"), ((string)product["Id"], (string)product["Name"], (string)product["Price"], (string)product["Stock"]));
            Assert.Equal((string)published[2]["Detail"]["Body"], (string)published[2]["Data"]["BodyHtml"]);
            Assert.Equal("http://img/s.gif", (string)JObject.Parse((string)published[3]["Detail"]["Body"])["Filename"]);
            var invoice = JObject.Parse((string)published[4]["Detail"]["Body"]);
            // The invoice total keeps only its digits, so "Rp1.250.000" becomes "1250000", and
            // url_invoice is expected with a leading space.
            Assert.Equal(("INV/1", "1250000", " http://inv/1"), ((string)invoice["id_pesanan"], (string)invoice["total_harga"], (string)invoice["url_invoice"]));
            Assert.Equal("ini balasan", (string)published[5]["Detail"]["Body"]);
        }

        [Fact]
        public void SellerFrames_PublishAccountSuccess()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2003));
            s.Post("chat/push", BuyerText("Halo", "200"));
            // Waits until the buyer frame is published, so the conversation is known before the
            // seller frames arrive.
            s.Published(m => (string)m["Cmd"] == "Contact", 1);

            // Typed on the marketplace, to the buyer; then one the chat reports as sent to the seller
            // itself, whose buyer the chat host tells.
            s.Post("chat/push", StandIn.Frame(9001, "555", "777", "Shop Owner", "Siap kak", "201"));
            s.Post("chat/push", StandIn.Frame(9001, "555", "555", "Shop Owner", "Sudah dikirim", "202"));

            var published = s.Published(m => (string)m["Cmd"] == "Account", 2);
            Assert.All(published, m => Assert.Equal(("Success", "0", "555", "9001"), ((string)m["Source"], (string)m["Detail"]["Note"], (string)m["SenderId"], (string)m["CvrId"])));
            Assert.Equal(new[] { "Siap kak", "Sudah dikirim" }, published.Select(m => (string)m["Detail"]["Body"]));
            // The frame sent to the buyer carries no contact name. The frame addressed to the
            // seller itself gets its buyer, name and avatar (in Subject) from the chat host's info
            // call.
            Assert.Equal(("777", null), ((string)published[0]["ToId"], (string)published[0]["Contact"]["Name"]));
            Assert.Equal(("777", "Budi", "http://img/budi.png"), ((string)published[1]["ToId"], (string)published[1]["Contact"]["Name"], (string)published[1]["Detail"]["Subject"]));
        }

        [Fact]
        public void CrmReplies_SentToBuyer_OrReportedFailed()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2004));
            s.Post("chat/push", BuyerText("Halo", "300"));
            s.Published(m => (string)m["Cmd"] == "Contact", 1);

            // With a CvrId, the reply goes to that conversation, and Note "12" is echoed in its
            // Success record.
            s.Queue(Crm("InboxCRM", "777", "9001", 41, "Dengan conversation", note: "12"));
            s.Sent(f => (string)f["data"]["message"] == "Dengan conversation", 1);
            // Without a CvrId, ToId 777 is matched to conversation 9001 through existing_chat.
            s.Queue(Crm("InboxCRM", "777", null, 42, "Dengan user id"));
            s.Sent(f => (string)f["data"]["message"] == "Dengan user id", 1);
            // Buyer 888 has no chat, so existing_chat answers 0; the message yields no frame and a
            // Failed message instead.
            s.Queue(Crm("InboxCRM", "888", null, 43, "Tidak dikenal"));
            // With an attachment, the text is sent first and then the file, as file_path. Each
            // gets its own Success record, the file one with BodyType 3.
            s.Queue(Crm("InboxCRM", "777", "9001", 44, "Dengan lampiran", attachment: "[{\"Filename\":\"logo.png\",\"OriginalName\":\"logo.png\"}]"));

            // Four frames: the texts of 41, 42 and 44, then 44's file, in that order.
            var sent = s.Sent(f => true, 4);
            Assert.All(sent, f => Assert.Equal((103, 9001), ((int)f["code"], (int)f["data"]["message_id"])));
            Assert.Equal("Dengan lampiran", (string)sent[2]["data"]["message"]);
            Assert.StartsWith($"http://127.0.0.1:{s.Port}/file/", (string)sent[3]["data"]["file_path"]);

            var success = s.Published(m => (string)m["Source"] == "Success", 4);
            Assert.Equal(new[] { (41L, "12"), (42L, "0"), (44L, "0"), (44L, "0") }, success.Select(m => ((long)m["Data"]["Id"], (string)m["Detail"]["Note"])));
            Assert.Equal(3, (int)success[3]["Detail"]["BodyType"]);
            var failed = s.Published(m => (string)m["Source"] == "Failed", 1)[0];
            Assert.Equal(("888", "Tidak dikenal", "User Id or Shop Id not valid"), ((string)failed["ToId"], (string)failed["Detail"]["Body"], (string)failed["Detail"]["Subject"]));
        }

        [Fact]
        public void Campaign_SentToEachBuyerInTurn_UnknownReported()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2005));
            s.Post("chat/push", BuyerText("Halo", "400"));
            s.Post("chat/push", StandIn.Frame(9002, "778", "555", "User", "Hai", "401"));
            s.Published(m => (string)m["Cmd"] == "Contact", 2);

            s.Queue(Crm("Campaign", "777", null, 300, "Promo 12.12", resultId: 1));
            s.Queue(Crm("Campaign", "778", null, 300, "Promo 12.12", resultId: 2));
            // Buyer 999 has no chat, so this result is reported to the CRM as Failed instead of
            // being sent.
            s.Queue(Crm("Campaign", "999", null, 300, "Promo 12.12", resultId: 3));

            // Substring(8) drops the eight-character "report> " prefix, leaving the JSON the agent
            // posted.
            var report = JObject.Parse(s.WaitFor(s.StubLines, l => l.StartsWith("report> ")).Substring(8));
            Assert.Equal((300, 3, "Failed", "User Id or Shop Id not valid"), ((int)report["CampaignId"], (int)report["ResultId"], (string)report["Status"], (string)report["Note"]));
            var sent = s.Sent(f => (string)f["data"]["message"] == "Promo 12.12", 2);
            // Sorted because the assertion fixes which conversations got the campaign, not the
            // order.
            Assert.Equal(new[] { 9001, 9002 }, sent.Select(f => (int)f["data"]["message_id"]).Order());
            var success = s.Published(m => (string)m["Source"] == "Success", 2);
            Assert.Equal(new[] { ("777", 300L), ("778", 300L) }, success.Select(m => ((string)m["ToId"], (long)m["Data"]["Id"])).Order());
        }

        [Fact]
        public void BotCloudPayloads_RenderedAndSent()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2006));
            s.Post("chat/push", BuyerText("Halo", "500"));
            s.Published(m => (string)m["Cmd"] == "Contact", 1);
            var ask = Crm("BotpressCloud", "9001", null, 0, "");
            ask["Detail"]["ProcessBy"] = 2006;
            // Six payloads give five frames: poll is not a handled type, so it is logged and
            // nothing is sent for it.
            foreach (var payload in new[]
            {
                "{\"type\":\"text\",\"payload\":{\"text\":\"Halo kak\"}}",
                "{\"type\":\"choice\",\"payload\":{\"text\":\"Pilih\",\"options\":[{\"label\":\"Ya\",\"value\":\"ya\"},{\"label\":\"Tidak\",\"value\":\"tidak\"}]}}",
                "{\"type\":\"carousel\",\"payload\":{\"items\":[{\"title\":\"Kaos\",\"subtitle\":\"50rb\",\"imageUrl\":\"http://img/k.jpg\"},{\"title\":\"Topi\",\"subtitle\":\"20rb\",\"imageUrl\":\"http://img/t.jpg\"}]}}",
                "{\"type\":\"location\",\"payload\":{\"address\":\"Jl. A\",\"latitude\":-6.2,\"longitude\":106.8}}",
                "{\"type\":\"image\",\"payload\":{\"imageUrl\":\"http://127.0.0.1:" + s.Port + "/file/logo.png\"}}",
                "{\"type\":\"poll\",\"payload\":{}}",
            })
            {
                ask["Data"]["Body"] = payload;
                s.Queue(ask);
            }

            var sent = s.Sent(f => true, 5);
            // Every text is prefixed with the bot name. Choice options list each label with the
            // value to type, carousel items list title, subtitle and image, and location becomes a
            // map link built from latitude and longitude.
            Assert.Equal(new[]
            {
                "Asisten: Halo kak",
                "Asisten: Pilih\n- Ya\n    ketik \"ya\"\n- Tidak\n    ketik \"tidak\"",
                "Asisten: \n- Kaos\n50rb\nhttp://img/k.jpg\n\n- Topi\n20rb\nhttp://img/t.jpg\n",
                "Asisten: https://maps.google.com/maps?q=-6.2,106.8&z=20",
            }, sent.Take(4).Select(f => (string)f["data"]["message"]));
            // The image frame's file_path points under the stub's /file/ route.
            Assert.StartsWith($"http://127.0.0.1:{s.Port}/file/", (string)sent[4]["data"]["file_path"]);
            s.WaitFor(s.AgentLines, l => l.Contains("ProcessMessage -> BotpressCloud -> poll not found in case"));
        }

        [Fact]
        public void Chatbot_AnswersBuyerText()
        {
            using var s = new StandIn();
            // botActive 1 makes the agent log in to the bot engine at start; the engine answers
            // "You wrote: " plus the text.
            s.StartAgent(s.Account(2007, botActive: 1));
            s.Post("chat/push", BuyerText("ada stok?", "600"));

            var sent = s.Sent(f => true, 1)[0];
            Assert.Equal((9001, "You wrote: ada stok?"), ((int)sent["data"]["message_id"], (string)sent["data"]["message"]));
            // The bot's answer is recorded as an Account message with no SenderId, which tells it
            // apart from records of seller frames.
            var recorded = s.Published(m => (string)m["Cmd"] == "Account" && (string)m["SenderId"] == null, 1)[0];
            Assert.Equal(("Success", "9001", 1, "You wrote: ada stok?"), ((string)recorded["Source"], (string)recorded["CvrId"], (int)recorded["Detail"]["BodyType"], (string)recorded["Detail"]["Body"]));
        }

        [Fact]
        public void Chatbot_WrongCredentials_StartLogsError()
        {
            using var s = new StandIn();
            var account = s.Account(2008, botActive: 1);
            account["BotPassword"] = "wrong";
            s.StartAgent(account);
            // The stub refuses the login with 401, and BotInit's error message shows in the agent
            // log at error level.
            s.WaitFor(s.AgentLines, l => l.Contains("ERR") && l.Contains("Bot Asisten init failed: 401"));
        }

        [Fact]
        public void UpdateBot_TurnsAnswersOffAndOn()
        {
            using var s = new StandIn();
            var account = s.Account(2009, botActive: 1);
            s.StartAgent(account);

            account["BotActive"] = 0;
            s.Post("manager/updateBot", new { account });
            s.WaitFor(s.AgentLines, l => l.Contains("Successfully deactivated bot"));
            // With the bot off, the buyer frame still publishes its Contact but gets no answer.
            s.Post("chat/push", BuyerText("masih ada?", "700"));
            s.Published(m => (string)m["Cmd"] == "Contact", 1);

            account["BotActive"] = 1;
            s.Post("manager/updateBot", new { account });
            // Turning the bot back on logs in again before the next buyer frame.
            s.WaitFor(s.AgentLines, l => l.Contains("Bot Asisten ready"));
            s.Post("chat/push", BuyerText("halo bot", "701"));

            var sent = s.Sent(f => true, 1);
            Assert.Equal("You wrote: halo bot", (string)sent[0]["data"]["message"]);
            // After half a second there must still be only one frame: the message sent while the
            // bot was off is never answered late.
            Thread.Sleep(500);
            Assert.Single(s.Sent(f => true, 1));
        }

        [Fact]
        public void ManagerCommands_UpdateSessionAccountAndReplies()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2010));

            // A new session with another seller: frames to that seller are now the buyer's.
            var account = s.Account(2011);
            File.Delete("/tmp/ChatSellerTokopediaCom-2011.json");
            // The new session names seller 556, so the agent opens a second chat connection and
            // writes the session file for 2011.
            s.Post("manager/updateSession", new { session = s.Session(account, userId: 556) });
            s.WaitForAll(s.StubLines, l => l.StartsWith("chat: agent connected"), 2);
            Assert.True(File.Exists("/tmp/ChatSellerTokopediaCom-2011.json"));
            s.Post("chat/push", StandIn.Frame(9003, "777", "556", "User", "untuk toko baru", "800"));
            // A frame to 556 now counts as a buyer's frame to this shop.
            Assert.Equal("556", (string)s.Published(m => (string)m["Cmd"] == "Contact", 1)[0]["ToId"]);

            // Commands go to the account id the agent now has.
            s.Post("manager/rabbitMQBasicPublish", new { isError = true, errorMsg = "queue down" });
            s.WaitFor(s.AgentLines, l => l.Contains("ERR") && l.Contains("rabbitMQBasicPublish Error queue down"));
            s.Post("manager/updateAccount", new { account = s.Account(2012) });
            // After updateAccount, 2011 is no longer the agent's account, so this message is
            // ignored. Of the two for 2012, only the one with isError true is logged.
            s.Post("manager/SessionExpired?accountId=2011", new { isError = true, errorMsg = "old account" });
            s.Post("manager/SessionExpired?accountId=2012", new { isError = false, errorMsg = "no error" });
            s.Post("manager/SessionExpired?accountId=2012", new { isError = true, errorMsg = "no session" });
            s.WaitFor(s.AgentLines, l => l.Contains("ERR") && l.Contains("SessionExpired Error no session"));
            Assert.DoesNotContain(s.AgentLines.ToList(), l => l.Contains("old account") || l.Contains("no error"));
        }

        [Fact]
        public void ChatSocketDropped_Reconnects_ManagerDropped_Ends()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2013));

            // The first try, 15 seconds on, is refused; the second gets through.
            s.Post("chat/refuse/20");
            s.Post("chat/close");
            // Losing the chat socket is reported to the manager as a status with IsExpired true.
            s.WaitFor(s.StubLines, l => l.Contains("\"IsExpired\\\":true"));
            // 45 seconds covers the first retry at 15 seconds, which is refused inside the
            // 20-second window, and the second retry after it.
            s.WaitForAll(s.StubLines, l => l.StartsWith("chat: agent connected"), 2, seconds: 45);
            Assert.Single(s.StubLines.ToList(), l => l == "chat: connection refused");
            // WaitForAll needs two IsExpired false lines in all, counting any sent before the
            // drop.
            s.WaitForAll(s.StubLines, l => l.Contains("\"IsExpired\\\":false"), 2);
            s.WaitFor(s.AgentLines, l => l.Contains("Reconnecting 2/3"));

            // Killing the stub drops the manager link, and the agent must then exit within 15
            // seconds.
            s.Stub.Kill(true);
            Assert.True(s.Agent.WaitForExit(15000));
        }

        [Fact]
        public void ChatSocketRefused_TriesRunOut_ManagerToldSessionExpired()
        {
            using var s = new StandIn();
            s.StartAgent(s.Account(2014));

            // 120 seconds of refusal outlasts every retry.
            s.Post("chat/refuse/120");
            s.Post("chat/close");
            s.WaitFor(s.StubLines, l => l == "manager< {\"accountId\":2014,\"cmd\":\"SessionExpired\",\"data\":null}", seconds: 60);
            // Three refused tries, and only then the SessionExpired message with null data.
            Assert.Equal(3, s.StubLines.ToList().Count(l => l == "chat: connection refused"));
        }

        [Fact]
        public void GetDirectoryPath_FindsFolderAtOrAbove()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string start = Directory.CreateDirectory(Path.Combine(root, "ChatManager", "Agents", "bin")).FullName;
            try
            {
                // The search starts at the start folder itself and moves up, so "bin" returns
                // start and "ChatManager" returns its grandparent; a name found nowhere gives
                // null.
                Assert.Equal(Path.Combine(root, "ChatManager"), Program.GetDirectoryPath(start, "ChatManager"));
                Assert.Equal(start, Program.GetDirectoryPath(start, "bin"));
                Assert.Null(Program.GetDirectoryPath(start, "Sessions"));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
