// A stand-in for the relay server and the technician's console, not the real service: one host at a time on
// 127.0.0.1; each line typed is sent to the host as one message, "end" closes the session.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Relay en ws://127.0.0.1:{port}/");
var sending = new SemaphoreSlim(1, 1);
var chunk = new byte[65536];
var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
WebSocket? host = null;
var joined = false;
var frames = 0;

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (host is not { } current) Console.WriteLine("No hay ningún equipo conectado.");
        else if (line.Trim() == "end") await Send(current, null);
        else if (line.Trim().Length > 0)
        {
            joined |= TypeOf(line) == "connected";
            await Send(current, line);
        }
    }
});

while (true)
{
    var context = await listener.GetContextAsync();
    if (!context.Request.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        context.Response.Close();
        continue;
    }
    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    (host, joined) = (socket, false);
    // The code lasts 15 minutes: the session closes then unless a technician has joined.
    using var expiry = new Timer(_ => { if (!joined) _ = Send(socket, null); }, null, TimeSpan.FromMinutes(15), Timeout.InfiniteTimeSpan);
    try
    {
        while (await Receive(socket) is { } text)
        {
            var message = JsonNode.Parse(text)!;
            var type = (string?)message["type"];
            if (type == "frame")
            {
                var path = Path.GetFullPath($"frame-{++frames}.jpg");
                File.WriteAllBytes(path, Convert.FromBase64String((string)message["data"]!));
                message["data"] = path;
            }
            Console.WriteLine(message.ToJsonString(readable));
            if (type != "register") continue;
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            Console.WriteLine($"Equipo {message["name"]}: código {code}");
            await Send(socket, $$"""{"type":"registered","id":"{{code}}"}""");
        }
    }
    catch (WebSocketException) { }
    host = null;
    socket.Dispose();
    Console.WriteLine("Sesión terminada; esperando al siguiente equipo.");
}

// Sends one line as a text message, or closes the session when it is null; one send at a time.
async Task Send(WebSocket socket, string? line)
{
    await sending.WaitAsync();
    try
    {
        if (socket.State != WebSocketState.Open) return;
        if (line is null) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", default);
        else await socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, default);
    }
    catch (WebSocketException) { }
    finally { sending.Release(); }
}

async Task<string?> Receive(WebSocket socket)
{
    using var buffer = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(chunk, default);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        buffer.Write(chunk, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(buffer.ToArray());
}

static string? TypeOf(string json)
{
    try { return (string?)JsonNode.Parse(json)?["type"]; }
    catch (Exception) { return null; }
}
