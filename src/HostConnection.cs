using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

namespace ElleTra;

#pragma warning disable CS9113 // The window passes null for the two reserved callbacks; nothing uses them.
public sealed class HostConnection(bool unattended, string password, string secret, string name,
    Func<CancellationToken, Task<byte[]>> capture, Func<Message, Task> apply, Func<Task> release, Func<bool> control,
    Func<bool> available, Action<Message> changed, Action? reserved1, Action? reserved2, Action<string> chat,
    Action chatOpened, Func<(MonitorInfo[], int)> monitors, Action<int> selectMonitor) : IDisposable
#pragma warning restore CS9113
{
    // A UAC prompt closes itself after about two minutes, so the wait for the input desktop gives up a little later.
    static readonly TimeSpan SecureDesktopLimit = TimeSpan.FromMinutes(2.5);
    readonly ClientWebSocket socket = new();
    readonly CancellationTokenSource stop = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly byte[] chunk = new byte[16384];
    volatile bool connected, ended;

    public bool CanApplyInput => connected && !ended && control();

    public async Task Run(Uri? server)
    {
        server ??= new Uri(JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))).RootElement.GetProperty("Server").GetString()!);
        await socket.ConnectAsync(server, stop.Token);
        await Send(new("register") { Unattended = unattended, Password = password, Secret = secret, Name = name });
        while (await Receive() is { } message)
        {
            switch (message.Type)
            {
                case "registered" or "error": changed(message); break;
                case "connected": connected = true; changed(message with { Control = control() }); await SendMonitors(); break;
                case "capture": await Capture(); break;
                case "input": if (CanApplyInput) await apply(message); break;
                case "monitor": selectMonitor(message.Index ?? -1); await SendMonitors(); break;
                case "chat": chatOpened(); if (Chat.Clean(message.Text) is { } text) chat(text); break;
            }
        }
        await release();
    }

    public async Task<bool> SendChat(string text)
    {
        if (!connected || ended) return false;
        try { await Send(new("chat") { Text = text }); return true; }
        catch (Exception) { return false; }
    }

    public void End() { ended = true; stop.Cancel(); socket.Abort(); }

    public void Dispose() { End(); socket.Dispose(); }

    async Task Capture()
    {
        var waiting = Stopwatch.StartNew();
        while (!available())
        {
            if (waiting.Elapsed > SecureDesktopLimit) throw new OperationCanceledException();
            await Task.Delay(500, stop.Token);
        }
        await Send(new("frame") { Data = await capture(stop.Token) });
    }

    Task SendMonitors()
    {
        var (list, index) = monitors();
        return Send(new("monitors") { Monitors = list, Index = index });
    }

    /// <summary>Sends one message, or the closing handshake when it is null; one send at a time.</summary>
    async Task Send(Message? message)
    {
        await sending.WaitAsync(stop.Token);
        try
        {
            if (message is null) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stop.Token);
            else await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Message.Json), WebSocketMessageType.Text, true, stop.Token);
        }
        finally { sending.Release(); }
    }

    /// <summary>The next whole message, or null once the relay has closed.</summary>
    async Task<Message?> Receive()
    {
        using var buffer = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(chunk, stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await Send(null);
                return null;
            }
            buffer.Write(chunk, 0, result.Count);
            if (result.EndOfMessage) return JsonSerializer.Deserialize<Message>(buffer.ToArray(), Message.Json);
        }
    }
}
