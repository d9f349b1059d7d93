// A stand-in for Discord's server: the REST calls and the gateway that the bot uses, on one address.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create();
app.Urls.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5005");
app.UseWebSockets();
WebSocket bot = null;
var botUser = new { id = "1", username = "Alice", bot = true };
var user = new { id = "2", username = "user" };
int count = 0;

void Send(WebSocket socket, int op, string t, object d)
{
    var data = JsonSerializer.SerializeToUtf8Bytes(new { op, t, d });
    lock (botUser)
    {
        socket.SendAsync(data, WebSocketMessageType.Text, true, default).Wait();
    }
}

object Message(object author, string content, bool tts) => new { id = (++count).ToString(), channel_id = "1234567890123456789", author, content, tts };

// Discord's endpoint also returns a shard count and session start limits and requires a bot token.
// This stub returns only a url that points back at itself.
app.MapGet("/api/v10/gateway/bot", (HttpContext context) => new { url = "ws://" + context.Request.Host });
app.MapPost("/api/v10/channels/{id}/messages", (JsonObject body) =>
{
    Console.WriteLine("bot: " + body["content"]);
    var message = Message(botUser, (string)body["content"], (bool?)body["tts"] ?? false);
    Send(bot, 0, "MESSAGE_CREATE", message);
    return message;
});
app.Map("/", async (HttpContext context) =>
{
    var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[4096];
    Send(socket, 10, null, new { heartbeat_interval = 40000 });
    while (socket.State == WebSocketState.Open)
    {
        var result = await socket.ReceiveAsync(buffer, default);
        var op = result.MessageType == WebSocketMessageType.Text ? (int)JsonNode.Parse(buffer.AsSpan(0, result.Count))["op"] : -1;
        if (op == 1)
        {
            Send(socket, 11, null, null);
        }
        // Any identify payload is accepted here without checking the token, and READY has no
        // session id, whereas Discord validates the token and sends one.
        if (op == 2)
        {
            bot = socket;
            Send(socket, 0, "READY", new { user = botUser, guilds = Array.Empty<object>(), private_channels = Array.Empty<object>() });
        }
    }
});
_ = Task.Run(() =>
{
    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
    {
        if (bot != null)
        {
            Send(bot, 0, "MESSAGE_CREATE", Message(user, line, false));
        }
    }
});
app.Run();
