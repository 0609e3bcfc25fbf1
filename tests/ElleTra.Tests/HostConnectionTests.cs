using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Xunit;

namespace ElleTra.Tests;

/// <summary>Plays the relay and the technician on 127.0.0.1 against a HostConnection built as HostWindow builds it.</summary>
public sealed class HostConnectionTests : IDisposable
{
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);
    readonly HttpListener listener = new();
    readonly Channel<string> events = Channel.CreateUnbounded<string>();
    readonly Uri server;
    readonly HostConnection host;
    WebSocket relay = null!;
    Task run = Task.CompletedTask;
    bool control = true, reject;
    int availableChecks;

    public HostConnectionTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        server = new Uri($"ws://127.0.0.1:{port}/");
        host = new HostConnection(false, "", "secreto", "EQUIPO-1",
            _ => Task.FromResult(new byte[] { 1, 2, 3 }),
            input => Log("apply " + input.X),
            () => Log("release"),
            () => control,
            () => ++availableChecks > 1,
            message => { if (reject) throw new InvalidDataException(); Log(JsonSerializer.Serialize(message, Message.Json)); },
            null,
            null,
            text => Log("chat " + text),
            () => Log("opened"),
            () => ([new MonitorInfo(0, "Pantalla 1", 1920, 1080, 0, 0, true), new MonitorInfo(1, "Pantalla 2", 1280, 1024, 1920, 0, false)], 1),
            index => Log("select " + index));
    }

    public void Dispose() { host.Dispose(); listener.Close(); }

    Task Log(string line) { events.Writer.TryWrite(line); return Task.CompletedTask; }

    Task<string> Next() => events.Reader.ReadAsync().AsTask().WaitAsync(Limit);

    async Task<JsonElement> Connect()
    {
        run = host.Run(server);
        relay = (await (await listener.GetContextAsync().WaitAsync(Limit)).AcceptWebSocketAsync(null)).WebSocket;
        return await Receive();
    }

    async Task Technician(string json) => await relay.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);

    async Task<JsonElement> Receive()
    {
        var stream = new MemoryStream();
        var chunk = new byte[4096];
        WebSocketReceiveResult result;
        do
        {
            result = await relay.ReceiveAsync(chunk, default).WaitAsync(Limit);
            stream.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(stream.ToArray()).RootElement;
    }

    [Fact]
    public async Task Registers_and_passes_the_code_and_errors_to_the_window()
    {
        var register = await Connect();
        Assert.Equal("""{"type":"register","unattended":false,"password":"","secret":"secreto","name":"EQUIPO-1"}""", register.GetRawText());
        await Technician("""{"type":"registered","id":"482719"}""");
        Assert.Equal("""{"type":"registered","id":"482719"}""", await Next());
        await Technician("""{"type":"error","text":"Sin servicio"}""");
        Assert.Equal("""{"type":"error","text":"Sin servicio"}""", await Next());
    }

    [Fact]
    public async Task Connected_passes_name_and_control_and_monitor_selects_and_answers()
    {
        control = false;
        await Connect();
        await Technician("""{"type":"connected","name":"Ana"}""");
        Assert.Equal("""{"type":"connected","name":"Ana","control":false}""", await Next());
        var monitors = await Receive();
        Assert.Equal("monitors", monitors.GetProperty("type").GetString());
        Assert.Equal(1, monitors.GetProperty("index").GetInt32());
        Assert.Equal(1920, monitors.GetProperty("monitors")[1].GetProperty("x").GetInt32());
        await Technician("""{"type":"monitor","index":0}""");
        Assert.Equal("select 0", await Next());
        Assert.Equal("monitors", (await Receive()).GetProperty("type").GetString());
    }

    [Fact]
    public async Task Capture_waits_for_the_input_desktop_then_sends_the_frame()
    {
        await Connect();
        await Technician("""{"type":"capture"}""");
        Assert.Equal("""{"type":"frame","data":"AQID"}""", (await Receive()).GetRawText());
        Assert.Equal(2, availableChecks);
    }

    [Fact]
    public async Task Input_is_applied_only_while_a_technician_is_in_and_control_is_allowed()
    {
        await Connect();
        await Technician("""{"type":"input","x":0.1,"y":0.5}""");
        await Technician("""{"type":"connected","name":"Ana"}""");
        Assert.StartsWith("{\"type\":\"connected\"", await Next());
        await Technician("""{"type":"input","x":0.2,"y":0.5}""");
        Assert.Equal("apply 0.2", await Next());
        control = false;
        await Technician("""{"type":"input","x":0.3,"y":0.5,"button":"left","down":true}""");
        await Technician("""{"type":"monitor","index":1}""");
        Assert.Equal("select 1", await Next());
        Assert.False(host.CanApplyInput);
    }

    [Fact]
    public async Task Chat_goes_both_ways_once_a_technician_is_in_and_empty_lines_are_dropped()
    {
        await Connect();
        Assert.False(await host.SendChat("Hola"));
        Assert.Null(Chat.Clean("   "));
        await Technician("""{"type":"connected","name":"Ana"}""");
        await Next();
        await Receive();
        await Technician("""{"type":"chat","text":"  Buenas  "}""");
        Assert.Equal("opened", await Next());
        Assert.Equal("chat Buenas", await Next());
        await Technician("""{"type":"chat","text":"  "}""");
        await Technician("""{"type":"chat"}""");
        Assert.Equal(["opened", "opened"], [await Next(), await Next()]);
        Assert.True(await host.SendChat("Hola"));
        Assert.Equal("""{"type":"chat","text":"Hola"}""", (await Receive()).GetRawText());
    }

    [Fact]
    public async Task The_relay_closing_ends_Run_after_release()
    {
        await Connect();
        await relay.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default).WaitAsync(Limit);
        await run.WaitAsync(Limit);
        Assert.Equal("release", await Next());
    }

    [Fact]
    public async Task End_closes_the_socket_and_stops_Run()
    {
        await Connect();
        await Technician("""{"type":"connected","name":"Ana"}""");
        await Receive();
        host.End();
        await Assert.ThrowsAnyAsync<Exception>(() => run.WaitAsync(Limit));
        await Assert.ThrowsAnyAsync<WebSocketException>(Receive);
        Assert.False(await host.SendChat("Hola"));
        Assert.False(host.CanApplyInput);
    }

    [Fact]
    public async Task A_code_the_window_rejects_ends_Run_with_its_throw()
    {
        reject = true;
        await Connect();
        await Technician("""{"type":"registered","id":"12"}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => run.WaitAsync(Limit));
    }

    [Fact]
    public async Task A_refused_connection_ends_Run_with_a_throw()
    {
        listener.Close();
        await Assert.ThrowsAnyAsync<WebSocketException>(() => host.Run(server).WaitAsync(Limit));
    }
}
