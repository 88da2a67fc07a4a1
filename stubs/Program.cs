// Stand-in for the hosts the agent talks to, all on one port of this machine:
// - the chat manager (the host program that starts the agent): websocket at "/", answers "init"
//   from manager.json, "rabbitMQBasicPublish" and "SessionExpired" with isError false, and hands the
//   agent any command posted to /manager/{cmd};
// - the marketplace chat: websocket at "/connect", frames pushed with /chat/push, each send of the
//   agent echoed back as the seller's frame, and the chat host's HTTP calls (/tc/v1/...);
// - the CRM back end: files at /file/{name}, uploads, campaign reports;
// - the bot engine at /bot: checks the credentials of bot.json and answers a text with a text.
// Every message it gets is printed as one line: "manager<", "publish>", "chat<", "report>", "bot>".
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string baseUrl = $"http://127.0.0.1:{port}/";
string here = AppContext.BaseDirectory;
var init = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "manager.json")));
init["Cfg"]["BaseUrl"] = baseUrl;
var bot = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "bot.json")));
string botToken = Guid.NewGuid().ToString("N");

WebSocket manager = null, chat = null;
long accountId = 0;
DateTime refuseUntil = DateTime.MinValue;
var chats = new ConcurrentDictionary<string, JsonObject>();
var files = new ConcurrentDictionary<string, byte[]>();
foreach (var f in Directory.GetFiles(Path.Combine(here, "files")))
    files[Path.GetFileName(f)] = File.ReadAllBytes(f);
var sendLock = new SemaphoreSlim(1);
var printLock = new object();

void Print(string prefix, string text)
{
    lock (printLock) Console.WriteLine($"{prefix} {text}");
}

async Task Send(WebSocket ws, string text)
{
    if (ws == null || ws.State != WebSocketState.Open)
        return;
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
    finally { sendLock.Release(); }
}

Task ToManager(string cmd, JsonNode data, long? to = null) =>
    Send(manager, new JsonObject { ["accountId"] = to ?? accountId, ["cmd"] = cmd, ["data"] = data }.ToJsonString());

async Task Receive(WebSocket ws, Func<string, Task> onText)
{
    var buffer = new byte[1 << 16];
    var message = new MemoryStream();
    while (ws.State == WebSocketState.Open)
    {
        WebSocketReceiveResult r;
        try { r = await ws.ReceiveAsync(buffer, default); }
        catch (WebSocketException) { break; }
        if (r.MessageType == WebSocketMessageType.Close)
        {
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            break;
        }
        message.Write(buffer, 0, r.Count);
        if (r.EndOfMessage)
        {
            await onText(Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
        }
    }
}

async Task OnManagerMessage(string text)
{
    Print("manager<", text);
    var msg = JsonNode.Parse(text);
    accountId = (long)msg["accountId"];
    switch ((string)msg["cmd"])
    {
        case "init":
            await ToManager("init", init.DeepClone());
            break;
        case "rabbitMQBasicPublish":
            Print("publish>", (string)msg["data"]["body"]);
            await ToManager("rabbitMQBasicPublish", new JsonObject { ["isError"] = false, ["errorMsg"] = "" });
            break;
        case "SessionExpired":
            await ToManager("SessionExpired", new JsonObject { ["isError"] = false, ["errorMsg"] = "" });
            break;
    }
}

string NowNano() => $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000000}";

// The chat answers each send of the seller with the same message as a code-103 frame from the
// seller, in the conversation it was sent to.
async Task OnChatMessage(string text)
{
    Print("chat<", text);
    var data = JsonNode.Parse(text)?["data"];
    if (data?["message_id"] == null || !chats.TryGetValue($"{data["message_id"]}", out var c))
        return;
    var echo = new JsonObject
    {
        ["msg_id"] = (long)data["message_id"],
        ["from_uid"] = (string)c["seller"],
        ["from_role"] = "Shop Owner",
        ["from"] = "Seller",
        ["from_user_name"] = "Seller",
        ["thumbnail"] = "",
        ["to_uid"] = (string)c["buyer"],
        ["start_time"] = (string)data["start_time"] ?? DateTime.UtcNow.ToString("o"),
        ["message"] = new JsonObject
        {
            ["original_reply"] = (string)data["message"] ?? "",
            ["timestamp_unix"] = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
            ["timestamp_unix_nano"] = NowNano(),
        },
    };
    if (data["file_path"] != null)
        echo["attachment"] = new JsonObject { ["attributes"] = new JsonObject { ["image_url"] = (string)data["file_path"] } };
    await Send(chat, new JsonObject { ["code"] = 103, ["data"] = echo }.ToJsonString());
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();
app.UseWebSockets();

app.Use(async (context, next) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        await next();
        return;
    }
    if (context.Request.Path == "/")
    {
        manager = await context.WebSockets.AcceptWebSocketAsync();
        Print("manager:", "agent connected");
        await Receive(manager, OnManagerMessage);
        Print("manager:", "agent disconnected");
    }
    else if (context.Request.Path == "/connect")
    {
        if (DateTime.UtcNow < refuseUntil)
        {
            Print("chat:", "connection refused");
            context.Response.StatusCode = 503;
            return;
        }
        chat = await context.WebSockets.AcceptWebSocketAsync();
        Print("chat:", $"agent connected, cookies: {context.Request.Headers.Cookie}");
        await Receive(chat, OnChatMessage);
        Print("chat:", "agent disconnected");
    }
    else
        context.Response.StatusCode = 404;
});

// Manager control: hands the agent a command, for the account it last heard from unless
// ?accountId= names another; a data value given as a JSON object or array is passed on as a JSON
// string, as the manager does.
app.MapPost("/manager/{cmd}", async (string cmd, long? accountId, HttpRequest request) =>
{
    var data = (JsonObject)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    foreach (var key in data.Select(p => p.Key).ToList())
        if (data[key] is JsonObject or JsonArray)
            data[key] = data[key].ToJsonString();
    await ToManager(cmd, data, accountId);
    return Results.Ok();
});

// Chat control: pushes a frame to the agent; a buyer's frame makes its chat known.
app.MapPost("/chat/push", async (HttpRequest request) =>
{
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    var data = text == "" ? null : JsonNode.Parse(text)["data"];
    if ((string)data?["from_role"] == "User")
        chats[$"{data["msg_id"]}"] = new JsonObject { ["buyer"] = $"{data["from_uid"]}", ["name"] = (string)data["from"], ["thumbnail"] = (string)data["thumbnail"], ["seller"] = $"{data["to_uid"]}" };
    await Send(chat, text);
    return Results.Ok();
});
app.MapPost("/chat/close", async () =>
{
    if (chat?.State == WebSocketState.Open)
        await chat.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "closed by the stand-in", default);
    return Results.Ok();
});
app.MapPost("/chat/refuse/{seconds:int}", (int seconds) =>
{
    refuseUntil = DateTime.UtcNow.AddSeconds(seconds);
    return Results.Ok();
});

// The chat host's HTTP calls.
app.MapGet("/tc/v1/info", (string msg_id) =>
{
    if (!chats.TryGetValue(msg_id, out var c))
        return Results.Json(new { data = (object)null });
    return Results.Json(new { data = new { id = long.Parse((string)c["buyer"]), name = (string)c["name"], avatar = (string)c["thumbnail"] } });
});
app.MapGet("/tc/v1/existing_chat", (long user_id, long shop_id) =>
{
    var found = chats.FirstOrDefault(c => (string)c.Value["buyer"] == $"{user_id}").Key;
    return Results.Json(new { data = new { msg_id = found == null ? 0 : long.Parse(found) } });
});
app.MapPost("/tc/v1/upload_secure", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files[0];
    var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    string name = $"{Guid.NewGuid():N}-{file.FileName}";
    files[name] = stream.ToArray();
    Print("upload>", $"{name} {stream.Length} bytes");
    return Results.Json(new { data = new { url_image = $"{baseUrl}file/{name}" }, server = "stand-in", status = "OK", success = 1 });
});

// The CRM back end.
app.MapGet("/file/{name}", (string name) =>
    files.TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "image/png") : Results.NotFound());
app.MapPost("/Inbox/UploadFile/ConvertBase64ToFile", async (HttpRequest request) =>
{
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    var bytes = Convert.FromBase64String((string)body["Base64"]);
    string name = $"{Guid.NewGuid():N}";
    files[name] = bytes;
    Print("upload>", $"{name} {bytes.Length} bytes {body["Mimetype"]}");
    return Results.Json(new { Filename = name, OriginalName = (string)body["FileName"], FileSize = bytes.Length });
});
app.MapPost("/Campaign/ReportBroadcastCampaign", async (HttpRequest request) =>
{
    Print("report>", await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Ok();
});

// The bot engine.
app.MapPost("/bot/login", async (HttpRequest request) =>
{
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    bool ok = (string)body["username"] == (string)bot["username"] && (string)body["password"] == (string)bot["password"];
    Print("bot>", $"login {body["username"]} {(ok ? "accepted" : "refused")}");
    return ok ? Results.Json(new { token = botToken }) : Results.Unauthorized();
});
app.MapPost("/bot/message", async (HttpRequest request) =>
{
    if (request.Headers.Authorization != $"Bearer {botToken}")
        return Results.Unauthorized();
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    Print("bot>", $"message {body.ToJsonString()}");
    return Results.Json(new[] { new { type = "text", text = $"You wrote: {body["text"]}" } });
});

Print("stand-in:", $"listening on {baseUrl}");
app.Run();
