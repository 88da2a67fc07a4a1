/*
 * Wraps a bot engine's HTTP API and feeds buyer messages through it. Chatbot.BotInit logs in and
 * keeps the returned bearer token in the instance, and every later Post, BotProcess included,
 * carries that token, so BotInit has to succeed first. Both methods report failure in RsApi rather
 * than throwing. AxInbox only holds delegates: its AddMessage asks botProcess for replies, then
 * for each reply calls sendMessage and rabbitAccountBOT in that order, logging the step it reached
 * when something fails.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// The account's own chatbot: a bot engine at BotEndpoint, logged in with the account's bot
    /// credentials, that answers a buyer's message with a list of replies.
    /// </summary>
    public class Chatbot
    {
        /// <summary>
        /// One HttpClient is shared by every bot, so connections are reused instead of opened per
        /// request.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private readonly string name, engine, endpoint, botChannel, username, password, options, channel;
        private string token;

        public Chatbot(string name, string engine, string endpoint, string botChannel, string username, string password, string options, string channel)
        {
            this.name = name;
            this.engine = engine;
            // Trailing slashes are dropped so that Post's "{endpoint}/{path}" has exactly one
            // slash: an endpoint ending ".../bot/" becomes ".../bot", then ".../bot/login".
            this.endpoint = endpoint?.TrimEnd('/');
            this.botChannel = botChannel;
            this.username = username;
            this.password = password;
            this.options = options;
            this.channel = channel;
        }

        private async Task<HttpResponseMessage> Post(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/{path}");
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // No Authorization header is sent until BotInit succeeds. A failed BotInit leaves any
            // earlier token in place.
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await http.SendAsync(request);
        }

        public async Task<RsApi<string>> BotInit()
        {
            var result = new RsApi<string>();
            try
            {
                var response = await Post("login", new { username, password, engine, channel = botChannel, options });
                var text = await response.Content.ReadAsStringAsync();
                // The body is read before the status check so that a failure message can include
                // it; a refused login gives "Bot Asisten init failed: 401" followed by the body.
                if (!response.IsSuccessStatusCode)
                {
                    result.IsError = true;
                    result.ErrMsg = $"Bot {name} init failed: {(int)response.StatusCode} {text}";
                    return result;
                }
                // Expects a JSON object with a token key. A body that is not JSON throws here and
                // ends in the catch below as an init error.
                token = JsonConvert.DeserializeAnonymousType(text, new { token = "" }).token;
                result.Output = $"Bot {name} ready on {engine} ({channel})";
            }
            catch (Exception ex)
            {
                result.IsError = true;
                result.ErrMsg = $"Bot {name} init failed: {ex.Message}";
            }
            return result;
        }

        public async Task<RsApi<List<BotResponse>>> BotProcess(string cvrId, string sender, string body, string type)
        {
            var result = new RsApi<List<BotResponse>>();
            try
            {
                var response = await Post("message", new { conversationId = cvrId, sender, type, text = body, channel = botChannel });
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    result.IsError = true;
                    result.ErrMsg = $"Bot {name}: {(int)response.StatusCode} {text}";
                    return result;
                }
                // The engine must answer with a JSON array of replies, each with type and text or
                // imageUrl.
                result.Output = JsonConvert.DeserializeObject<List<BotResponse>>(text);
            }
            catch (Exception ex)
            {
                result.IsError = true;
                result.ErrMsg = $"Bot {name}: {ex.Message}";
            }
            return result;
        }
    }

    /// <summary>
    /// Hands each buyer message to the bot, sends every answer back to the buyer and records it
    /// in the CRM.
    /// </summary>
    public class AxInbox
    {
        private readonly Account account;
        /// <summary>
        /// All three delegates must be assigned before AddMessage runs. An unassigned one throws
        /// NullReferenceException, which AddMessage catches and logs with the step it reached.
        /// </summary>
        public Func<string, string, string, Task> sendMessage;
        public Func<string, dynamic, Account, string, string, Task<RsApi<List<BotResponse>>>> rabbitAccountBOT;
        public Func<string, string, string, string, Task<RsApi<List<BotResponse>>>> botProcess;

        public AxInbox(Account account)
        {
            this.account = account;
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors; every exception is caught and
        /// logged here instead.
        /// </summary>
        public async void AddMessage(string cvrId, string sender, string body, string type)
        {
            int Step = 0;
            try
            {
                Step = 1;
                var answer = await botProcess(cvrId, sender, body, type);
                Step = 2;
                if (answer.IsError)
                {
                    Log.Error($"AddMessage step {Step}: {answer.ErrMsg}");
                    return;
                }
                foreach (var reply in answer.Output)
                {
                    Step = 3;
                    // An image reply sends its imageUrl; any other type, text or unknown, sends
                    // its text.
                    string content = reply.type == "image" ? reply.imageUrl : reply.text;
                    await sendMessage(cvrId, reply.type, content);
                    Step = 4;
                    // Runs only after the send to the buyer has returned, so a send that throws is
                    // logged at step 3 and never recorded.
                    await rabbitAccountBOT(cvrId, content, account, reply.type, content);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"AddMessage step {Step}: {ex.Message}");
            }
        }
    }
}
