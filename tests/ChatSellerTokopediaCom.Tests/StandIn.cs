/*
 * Launches the stubs' server and the agent as dotnet child processes that share one loopback port,
 * gathers each one's stdout into a line list, and polls those lists for expected output. The
 * constructor starts the stub and blocks until it reports listening, so StartAgent can only follow
 * it; the agent gets account, session and port as arguments. Tests drive the stub over HTTP
 * through Post and Queue, and read what the agent published or sent by parsing prefixed stub
 * lines. Dispose kills both process trees.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatSellerTokopediaCom.Tests
{
    /// <summary>
    /// Runs the stand-in of stubs/ and the agent as the manager runs it (a child process with the
    /// three arguments and stdin kept open), and reads what each prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Walks up from the test output directory to the first ancestor that contains a stubs
        /// folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The parent of the output folder names the build configuration: for
        /// .../bin/Debug/net10.0/ the trailing slash is trimmed, the parent is Debug, so the stub
        /// and agent are taken from their Debug builds too.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
        public static readonly string AgentDll = Path.Combine(Root, "src/bin", Configuration, "net10.0/ChatSellerTokopediaCom.dll");
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Each instance picks its own port, and every URL below is built from it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly List<string> StubLines = new List<string>();
        public readonly List<string> AgentLines = new List<string>();
        public Process Stub, Agent;

        public StandIn()
        {
            Stub = Run(Path.Combine(Root, "stubs/bin", Configuration, "net10.0/Stubs.dll"), StubLines, $"{Port}");
            WaitFor(StubLines, l => l.StartsWith("stand-in: listening"));
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose an unused port, which is read back and
            // released for the stub to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process Run(string dll, List<string> lines, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            info.ArgumentList.Add(dll);
            foreach (var a in args)
                info.ArgumentList.Add(a);
            info.Environment["TOKOPEDIA_CHAT_WS_URL"] = $"ws://127.0.0.1:{Port}/connect";
            var process = new Process { StartInfo = info };
            // The callback runs on a reader thread while WaitForAll reads the same list, hence the
            // lock; null data marks the end of the stream and is not stored.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// The sample account of stubs/ with the given id, its bot engine on this stand-in.
        /// </summary>
        public JObject Account(long id, int botActive = 0)
        {
            // The sample file is read fresh on each call, so changes never carry over between
            // accounts.
            var account = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs/account.json")));
            account["Id"] = id;
            account["BotActive"] = botActive;
            account["BotEndpoint"] = $"http://127.0.0.1:{Port}/bot";
            return account;
        }

        public JObject Session(JObject account, long userId = 555)
        {
            var session = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs/session.json")));
            session["account"] = account;
            // data holds serialized JSON text rather than a nested object; with the default userId
            // the cookie ends in tuid=555.
            session["data"] = JsonConvert.SerializeObject(new { UserId = userId, Cookie = "_SID_Tokopedia_=sid; tuid=" + userId });
            return session;
        }

        /// <summary>
        /// Starts the agent and waits until it has joined the chat socket.
        /// </summary>
        public void StartAgent(JObject account)
        {
            Agent = Run(AgentDll, AgentLines, account.ToString(Formatting.None), Session(account).ToString(Formatting.None), $"{Port}");
            // The agent's own output is not watched: the stub prints what it receives, and the key
            // sits inside an escaped JSON string, hence the backslash before the quote.
            WaitFor(StubLines, l => l.Contains("\"IsExpired\\\":false"));
        }

        public string WaitFor(List<string> lines, Func<string, bool> match, int seconds = 15)
        {
            // Lines printed before this call count too, so this returns the earliest match ever
            // seen.
            return WaitForAll(lines, match, 1, seconds)[0];
        }

        /// <summary>
        /// Waits for count lines that match and returns them, in the order they came.
        /// </summary>
        public List<string> WaitForAll(List<string> lines, Func<string, bool> match, int count, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                List<string> found;
                // The whole list is rescanned on each pass, and every match is returned, which may
                // be more than count.
                lock (lines) found = lines.Where(match).ToList();
                if (found.Count >= count)
                    return found;
                if (DateTime.UtcNow > until)
                    throw new TimeoutException($"{found.Count} of {count} lines; printed:\n{string.Join("\n", Snapshot(StubLines))}\n--- agent:\n{string.Join("\n", Snapshot(AgentLines))}");
                Thread.Sleep(100);
            }
        }

        private static List<string> Snapshot(List<string> lines)
        {
            lock (lines) return lines.ToList();
        }

        /// <summary>
        /// The CRM messages published so far that match.
        /// </summary>
        public List<JObject> Published(Func<JObject, bool> match, int count, int seconds = 15)
        {
            // "publish> " is nine characters, so the rest of the line is the JSON message; it is
            // parsed once to match and again to return.
            return WaitForAll(StubLines, l => l.StartsWith("publish> ") && match(JObject.Parse(l.Substring(9))), count, seconds)
                .Select(l => JObject.Parse(l.Substring(9))).ToList();
        }

        /// <summary>
        /// The frames the agent sent on the chat socket that match.
        /// </summary>
        public List<JObject> Sent(Func<JObject, bool> match, int count, int seconds = 15)
        {
            // "chat< " is six characters.
            return WaitForAll(StubLines, l => l.StartsWith("chat< ") && match(JObject.Parse(l.Substring(6))), count, seconds)
                .Select(l => JObject.Parse(l.Substring(6))).ToList();
        }

        public void Post(string path, object body = null)
        {
            // A string body is sent as is, null becomes an empty object, and anything else is
            // serialized; a non-success status throws.
            string text = body as string ?? JsonConvert.SerializeObject(body ?? new { });
            http.PostAsync($"http://127.0.0.1:{Port}/{path}", new StringContent(text, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// A code-103 chat frame in the conversation msgId; fill adds the kind's own keys.
        /// </summary>
        public static JObject Frame(long msgId, string fromUid, string toUid, string role, string text, string nano, Action<JObject> fill = null)
        {
            var data = new JObject
            {
                ["msg_id"] = msgId,
                ["from_uid"] = fromUid,
                ["from_role"] = role,
                ["from"] = role == "User" ? "Budi" : "Seller",
                ["from_user_name"] = role == "User" ? "Budi" : "Seller",
                ["thumbnail"] = role == "User" ? "http://img/budi.png" : "",
                ["to_uid"] = toUid,
                ["start_time"] = "2026-12-14T10:00:00.000Z",
                ["message"] = new JObject { ["original_reply"] = text, ["timestamp_unix"] = "1765706400", ["timestamp_unix_nano"] = nano },
            };
            // fill runs after the common keys, so it can also overwrite them.
            fill?.Invoke(data);
            return new JObject { ["code"] = 103, ["data"] = data };
        }

        /// <summary>
        /// A queue message of the CRM as the manager hands it on.
        /// </summary>
        public void Queue(object message)
        {
            // The manager's form wraps the queue message under a message key.
            Post("manager/rabbitMQMsgQueues", new { message });
        }

        public void Dispose()
        {
            foreach (var p in new[] { Agent, Stub })
            {
                // Agent is null until StartAgent runs; errors are ignored since a process may exit
                // between the check and the kill.
                try { if (p != null && !p.HasExited) p.Kill(true); } catch (Exception) { }
            }
        }
    }
}
