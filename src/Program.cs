/*
 * Runs a chat agent process for one account, steered by a local manager over a WebSocket. Main
 * reads the account JSON, the session JSON and a port from its arguments; under a debugger it
 * builds them from saved session files. It stores them in static state and connects with
 * StartWebsocketAgent. That connection sends an init request, and the manager's replies go through
 * MsgWebsocketAgent, which copies the received settings into ChatM's static fields before calling
 * Start. The same handler later routes queued messages and session, account and bot updates,
 * replacing the shared static state, and losing the manager connection ends the process.
 */
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Websocket.Client;

namespace ChatSellerTokopediaCom
{
    public partial class Program
    {
        #region doubleProcess Class

        /// <summary>
        /// Current account for this process; it is replaced by updateAccount messages,
        /// UpdateSession and Stop, and its Id tags every outgoing agent message and filters
        /// incoming ones.
        /// </summary>
        public static Account Account;
        /// <summary>
        /// Chat connection that Stop disposes.
        /// </summary>
        public static IWebsocketClient client;
        /// <summary>
        /// Connection to the local manager. It is created in StartWebsocketAgent, so
        /// SendChangeStatus only works after that has run.
        /// </summary>
        public static WebsocketClient clientAgent;
        public static String currentUserId;

        #endregion doubleProcess Class

        /// <summary>
        /// Arguments are positional: [0] account JSON, [1] session JSON, [2] manager port. If fewer
        /// than three are given, only a message is printed and nothing starts.
        /// </summary>
        private static async Task Main(string[] args)
        {
            // The chat socket (and the chat host's HTTP calls) can be pointed at another address,
            // a stand-in on this machine, with TOKOPEDIA_CHAT_WS_URL.
            WsUrl = Environment.GetEnvironmentVariable("TOKOPEDIA_CHAT_WS_URL") ?? WsUrl;

            // With a debugger attached, arguments are rebuilt from session files so the agent can
            // start without the manager launching it.
            if (Debugger.IsAttached)
            {
                // Finds the root by walking from the base directory to a folder with that name,
                // then looks only at the top level of its Sessions folder.
                string pathRoot = GetDirectoryPath(AppDomain.CurrentDomain.BaseDirectory, "ObsalinChatManager");
                string[] files = Directory.GetFiles(pathRoot + "\\ObsalinChatManagerApp\\Sessions", "*ChatSellerTokopediaCom*.json", SearchOption.TopDirectoryOnly);

                if (files.Length > 0)
                {
                    try
                    {
                        ChatSessions sessionConfig = new ChatSessions();
                        int index = 0;

                        // With several matching files the user picks one by its printed index.
                        // Files that fail to parse are skipped without taking an index, so the
                        // numbers shown stay aligned with listSession.
                        if (files.Length > 1)
                        {
                            List<ChatSessions> listSession = new List<ChatSessions>();
                            Console.WriteLine("Avaible Session '{index}. {accountId}-{accountName}':\n");
                            foreach (string file in files)
                            {
                                try
                                {
                                    string jsonString = System.IO.File.ReadAllText(file);
                                    ChatSessions cSession = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                                    Console.WriteLine($"{index}. {cSession.account.Id}-{cSession.account.Name}");
                                    listSession.Add(cSession);
                                    index += 1;
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                            }
                            Console.WriteLine("\nPlease choose session to debugging. by inputing index:");
                            String selectedIndex = Console.ReadLine();
                            try
                            {
                                // A non-numeric or out-of-range entry, such as "5" when only
                                // indexes 0 and 1 were listed, throws and ends the process with
                                // exit code 0.
                                sessionConfig = listSession[Int32.Parse(selectedIndex)];
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Session json Index is invalid");
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            string jsonString = System.IO.File.ReadAllText(files[0]);
                            sessionConfig = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                        }

                        // Recreates the three positional arguments Main expects: the account on
                        // its own, the whole session, and the third value, which is parsed below
                        // as the port.
                        List<string> listConfig = new List<string>();
                        listConfig.Add(JsonConvert.SerializeObject(sessionConfig.account));
                        listConfig.Add(JsonConvert.SerializeObject(sessionConfig));
                        listConfig.Add("6431");
                        args = listConfig.ToArray();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Session Agent BlibliCom Error " + ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Agent SellerTokopediaCom BlibliCom not found");
                }
            }

            if (args.Length > 2)
            {
                try
                {
                    // The account is added to the shared ChatM.Accounts list, which is created on
                    // first use, so code reading that list sees this agent's account.
                    Account = JsonConvert.DeserializeObject<Account>(args[0]);

                    if (ChatM.Accounts == null)
                    {
                        ChatM.Accounts = new List<Account>();
                    }
                    ChatM.Accounts.Add(Account);

                    System.Console.Title = $"#{Account.TenantId} {System.Reflection.Assembly.GetExecutingAssembly().GetName()} - {Account.Id} - {Account.Name}";
                    Session = JsonConvert.DeserializeObject<ChatSessions>(args[1]);

                    // A port that is not numeric throws here and is reported by the catch below,
                    // so the agent never connects.
                    int port = Int32.Parse(args[2]);
                    await StartWebsocketAgent(port);
                    // Blocks the main thread so the process stays alive; all later work runs from
                    // the WebSocket subscriptions.
                    Console.ReadLine();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Agent SellerTokopediaCom error init " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Agent SellerTokopediaCom don't have argument");
            }
        }

        /// <summary>
        /// Tells the manager about an agent status change. The agent object is serialized to a JSON
        /// string inside the data dictionary, so the message payload holds a double-encoded value.
        /// </summary>
        public static void SendChangeStatus(ObsalinAgent agent)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("agent", JsonConvert.SerializeObject(agent));

            MessageAgent msgAgent = new MessageAgent();
            msgAgent.accountId = Account.Id;
            msgAgent.cmd = "changeStatus";
            msgAgent.data = data;
            clientAgent.Send(JsonConvert.SerializeObject(msgAgent));
        }

        public static async Task StartWebsocketAgent(int port)
        {
            // Step marks how far setup got for the error message. It stays 0 until the
            // subscriptions are set, so a failure while building the client reports step 0.
            int Step = 0;
            try
            {
                Console.WriteLine("Getting info from ChatManager...");
                // The manager is always reached on the loopback address; only the port varies.
                var url = new Uri($"ws://127.0.0.1:{port}");
                var cookieAgent = new CookieContainer();
                // The accountId cookie goes with the handshake, so the manager can tell which
                // account this connection belongs to.
                Cookie loginCookie = new Cookie("accountId", $"{Account.Id}", "/", "127.0.0.1");
                cookieAgent.Add(loginCookie);

                // Websocket.Client calls this factory to create the underlying socket, so every
                // socket it makes carries the cookie and a 5-second keep-alive.
                Func<ClientWebSocket> factory = new Func<ClientWebSocket>(() =>
                {
                    return new ClientWebSocket
                    {
                        Options =
                        {
                            KeepAliveInterval = TimeSpan.FromSeconds(5),
                            Cookies = cookieAgent
                        }
                    };
                });
                clientAgent = new WebsocketClient(url, factory);
                {
                    clientAgent.Name = "Agent";
                    // Reconnection and all reconnect timeouts are turned off, so the client never
                    // reconnects or drops an idle connection by itself.
                    clientAgent.IsReconnectionEnabled = false;
                    clientAgent.ReconnectTimeout = null;
                    clientAgent.LostReconnectTimeout = null;
                    clientAgent.ErrorReconnectTimeout = null;
                };

                // Websocket.Client raises ReconnectionHappened on the first connection too, so
                // this prints once after Start succeeds.
                var onConnect = clientAgent.ReconnectionHappened.Subscribe(info =>
                {
                    Console.WriteLine("\u001B[32mConnected to Agent Server");
                });
                Step = 7;
                // Any disconnection ends the whole process at once, so a manager that goes away
                // takes this agent down with it.
                var onDisconnect = clientAgent.DisconnectionHappened.Subscribe(async info =>
                {
                    Environment.Exit(0);

                    Console.WriteLine("Agent Disconnection happened, type: {0}, error: {1}",
                    info.Type, info.Exception?.Message);
                });
                Step = 8;
                // Each received frame is handled on the client's notification path through
                // MsgWebsocketAgent.
                var onMessage = clientAgent.MessageReceived.Subscribe(msg =>
                {
                    MsgWebsocketAgent(msg);
                });
                Step = 9;
                await clientAgent.Start();

                // Under a debugger the manager is sent the full account first, since no launcher
                // passed it.
                if (Debugger.IsAttached)
                {
                    Dictionary<string, object> dbgData = new Dictionary<string, object>();
                    dbgData.Add("Account", JsonConvert.SerializeObject(Account));
                    MessageAgent dbgMsg = new MessageAgent();
                    dbgMsg.accountId = Account.Id;
                    dbgMsg.cmd = "debug";
                    dbgMsg.data = dbgData;
                    clientAgent.Send(JsonConvert.SerializeObject(dbgMsg));
                }

                // The init request carries no data. The manager's reply, also with cmd "init", is
                // what triggers configuration and Start in MsgWebsocketAgent.
                MessageAgent initMsg = new MessageAgent();
                initMsg.accountId = Account.Id;
                initMsg.cmd = "init";
                initMsg.data = null;

                clientAgent.Send(JsonConvert.SerializeObject(initMsg));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"StartWebsocketAgent step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a public static field by name. The value goes through a JSON round trip so that
        /// loosely typed data, such as a parsed JSON object from a message, becomes the field's
        /// declared type. On failure a message is printed and the field keeps its old value.
        /// </summary>
        static void SetStaticField(Type type, string fieldName, object value)
        {
            if (type == null)
            {
                Console.WriteLine($"Class '{type}' not found.");
                return;
            }

            // Use Reflection to get the static field by name
            System.Reflection.FieldInfo fieldInfo = type.GetField(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (fieldInfo == null)
            {
                Console.WriteLine($"Field '{fieldName}' not found in class '{type}'.");
                return;
            }

            // Set the new value to the static field
            try
            {
                // Serialize the provided object into a JSON-formatted string
                string jsonString = JsonConvert.SerializeObject(value);

                // Deserialize the JSON-formatted string into the field's type
                object newValue = JsonConvert.DeserializeObject(jsonString, fieldInfo.FieldType);
                fieldInfo.SetValue(null, newValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting value for field '{fieldName}' in class '{type}': {ex.Message}");
            }
        }

        /// <summary>
        /// Dispatches manager messages by cmd. Frames with no text and messages for another account
        /// Id are ignored, and unknown commands fall through the switch unhandled.
        /// </summary>
        public static void MsgWebsocketAgent(ResponseMessage msg)
        {
            if (!String.IsNullOrEmpty(msg.Text))
            {
                MessageAgent msgAgent = JsonConvert.DeserializeObject<MessageAgent>(msg.Text);

                if (Account.Id == msgAgent.accountId)
                {
                    switch (msgAgent.cmd)
                    {
                        case "init":
                            if (msgAgent.data != null)
                            {
                                // Keys are applied in the dictionary's order. A Cfg key replaces
                                // ChatM.ApiSession with a new one built from Cfg.BaseUrl, so
                                // ApiSession values applied before it are lost, while those
                                // applied after it land on the new object.
                                msgAgent.data.Keys.ToList().ForEach(key => {

                                    if (key == "Cfg")
                                    {
                                        SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                        ChatM.ApiSession = new ApiSession(ChatM.Cfg.BaseUrl);
                                    }
                                    else if (key == "ApiSession")
                                    {
                                        // The ApiSession value is turned into a plain dictionary,
                                        // so only the listed properties are copied onto the
                                        // existing ChatM.ApiSession and the rest of that object
                                        // stays as it is. Null values are skipped.
                                        string apiSessionJson = JsonConvert.SerializeObject(msgAgent.data[key]);
                                        Dictionary<string, object> dicAS = JsonConvert.DeserializeObject<Dictionary<string, object>>(apiSessionJson);
                                        dicAS.Keys.ToList().ForEach(keyAS => {

                                            if (dicAS[keyAS] != null)
                                            {
                                                switch (keyAS)
                                                {
                                                    case "SdhLogin": ChatM.ApiSession.SdhLogin = (bool)dicAS[keyAS]; break;
                                                    case "Cookie": ChatM.ApiSession.Cookie = (string)dicAS[keyAS]; break;
                                                    case "csrfToken": ChatM.ApiSession.csrfToken = (string)dicAS[keyAS]; break;
                                                    case "cvafName": ChatM.ApiSession.cvafName = (string)dicAS[keyAS]; break;
                                                    case "cvafValue": ChatM.ApiSession.cvafValue = (string)dicAS[keyAS]; break;
                                                    case "cvanaName": ChatM.ApiSession.cvanaName = (string)dicAS[keyAS]; break;
                                                    case "cvanaValue": ChatM.ApiSession.cvanaValue = (string)dicAS[keyAS]; break;
                                                    case "ResponseCookie":
                                                        // With Newtonsoft, a nested array in a
                                                        // Dictionary<string, object> is held as a JSON token
                                                        // rather than a list, so it is serialized again and
                                                        // read back as a List<Cookie>.
                                                        string cookieJson = JsonConvert.SerializeObject(dicAS[keyAS]);
                                                        ChatM.ApiSession.ResponseCookie = JsonConvert.DeserializeObject<List<Cookie>>(cookieJson);
                                                        break;
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        SetStaticField(typeof(ChatM), key, msgAgent.data[key]);
                                    }
                                });
                            }
                            // Start is called after the init data is applied, whether or not any
                            // data came with it.
                            Console.WriteLine("Getting info done. Starting...");
                            Start();
                            break;
                        case "rabbitMQBasicPublish":
                            if (msgAgent.data != null)
                            {
                                // Only an explicit true isError is logged. A reply without the
                                // key, or with false, counts as success and does nothing.
                                if (msgAgent.data.ContainsKey("isError"))
                                {
                                    if ((bool)msgAgent.data["isError"])
                                    {
                                        Serilog.Log.Error($"rabbitMQBasicPublish Error {msgAgent.data["errorMsg"]}");
                                    }
                                }
                            }
                            break;
                        case "SessionExpired":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("isError"))
                                {
                                    if ((bool)msgAgent.data["isError"])
                                    {
                                        Serilog.Log.Error($"SessionExpired Error {msgAgent.data["errorMsg"]}");
                                    }
                                }
                            }
                            break;
                        case "rabbitMQMsgQueues":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("message"))
                                {
                                    // The queued message arrives as a JSON string inside the data
                                    // dictionary and has to be parsed a second time before
                                    // ProcessMessage gets it.
                                    var message = JsonConvert.DeserializeObject<RabbitMsg>((string)msgAgent.data["message"]);
                                    ProcessMessage(message);
                                }
                            }
                            break;

                        case "updateSession":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("session"))
                                {
                                    // Like the queue message, the session is a nested JSON string.
                                    // UpdateSession then replaces both Session and Account from
                                    // it.
                                    ChatSessions session = JsonConvert.DeserializeObject<ChatSessions>((string)msgAgent.data["session"]);
                                    UpdateSession(session);
                                }
                            }
                            break;

                        case "updateAccount":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("account"))
                                {
                                    // Replaces the whole account object without restarting or
                                    // changing the bot. Flags that need live effects go through
                                    // updateBot instead.
                                    Account = JsonConvert.DeserializeObject<Account>((string)msgAgent.data["account"]);
                                }
                            }
                            break;

                        case "updateBot":
                            if (msgAgent.data != null)
                            {
                                if (msgAgent.data.ContainsKey("account"))
                                {
                                    UpdateBot(JsonConvert.DeserializeObject<Account>((string)msgAgent.data["account"]));
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The given account becomes the current one before the chat client is disposed, so the log
        /// line names it. A null client is caught and logged with its step.
        /// </summary>
        public static void Stop(Account account)
        {
            int Step = 0;
            try
            {
                Account = account;
                Step = 1;
                client.Dispose();
                Step = 2;
                Console.WriteLine("Stop Account {0}", Account.Name);
            }
            catch (Exception e)
            {
                Log.Error($"Stop step {Step}: {e.Message}");
            }
        }

        /// <summary>
        /// async void: the handler that calls this returns right away, so the try block has to
        /// catch and log every failure.
        /// </summary>
        public static async void UpdateSession(ChatSessions session)
        {
            int Step = 0;
            try
            {
                // Session and Account are both replaced before anything restarts, so the restart
                // below reads the new values.
                Session = session;
                Account = session.account;
                Step = 1;
                Log.Information($"Updating Session...");
                Step = 2;
                // The running chat connection is stopped before Start runs, so only one connection
                // is open at a time.
                StopReconnectWebsocketClient();
                await Start();
            }
            catch (Exception ex)
            {
                Log.Error($"UpdateSession step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies bot settings onto the current account. A sample account whose DeleteBlock is
        /// false needs a full restart; otherwise only the listed flags are copied and work goes on.
        /// async void: the caller cannot await this or see its exceptions, so every failure is
        /// logged here. Enabling the bot always builds a new Chatbot; disabling clears both bot
        /// references.
        /// </summary>
        public static async void UpdateBot(Account account)
        {
            int Step = 0;
            try
            {
                // Example: if the incoming account is a sample with DeleteBlock false, restart is
                // set, IsSample, IsDelete and IsError are not copied, the flags below are still
                // applied, and the bot is rebuilt before the restart runs.
                Step = 1;
                bool restart = false;
                if (account.IsSample)
                {
                    if (account.DeleteBlock == false)
                    {
                        restart = true;
                    }
                    else
                    {
                        Account.IsSample = account.IsSample;
                        Account.IsDelete = account.IsDelete;
                        Account.IsError = account.IsError;
                    }
                }

                // Each compare-and-assign leaves the current flag equal to the incoming value, so
                // after these lines the five flags always match the update.
                if (Account.DeleteBlock != account.DeleteBlock)
                    Account.DeleteBlock = account.DeleteBlock;

                if (Account.AutoReply != account.AutoReply)
                    Account.AutoReply = account.AutoReply;

                if (Account.ManualSku != account.ManualSku)
                    Account.ManualSku = account.ManualSku;

                if (Account.OrderListeningInterval != account.OrderListeningInterval)
                    Account.OrderListeningInterval = account.OrderListeningInterval;

                if (Account.BotActive != account.BotActive)
                    Account.BotActive = account.BotActive;

                Step = 2;
                // The decision reads the merged BotActive, but the new Chatbot is built from the
                // incoming account's bot settings.
                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var InitBot = await Bot.BotInit();
                    ActiveBot = Bot;
                    // Incoming messages in Inbox are now handed to the new bot's BotProcess.
                    // Initialization errors are only logged, so the bot stays assigned even if
                    // BotInit reports an error.
                    Inbox.botProcess = ActiveBot.BotProcess;
                    if (InitBot.IsError) Log.Error("{0}", InitBot.ErrMsg); else Log.Debug("{0}", InitBot.Output);
                }
                else
                {
                    Bot = null; ActiveBot = null;
                    Log.Debug("Successfully deactivated bot");
                }

                // The restart comes last, so the bot set up above is already in place when Start
                // runs again.
                if (restart)
                {
                    Log.Error($"Restarting...");
                    StopReconnectWebsocketClient();
                    await Start();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"UpdateBot step {Step}: {ex.Message}");
            }
        }
    }
}
