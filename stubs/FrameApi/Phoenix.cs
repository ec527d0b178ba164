// Stand-in for the Frame metadata websocket (a Phoenix channel server, protocol vsn 2.0.0) that FileSystemDataGateway's
// MetadataStreaming talks to: phx_join on "mounted_storage:<projectId>", assets_updated pushes, drain/bridge.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace FrameApiStandIn;

public sealed class PhoenixHub(string topic)
{
    private sealed class Socket(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public Channel<string> Out { get; } = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        public ConcurrentDictionary<string, bool> Topics { get; } = new();
        public volatile bool Drained;
    }

    private readonly ConcurrentDictionary<Socket, bool> _sockets = new();

    public string Topic { get; } = topic;
    public int JoinedCount => _sockets.Keys.Count(s => s.Topics.ContainsKey(Topic));

    private static string Frame(string? joinRef, string? msgRef, string topic, string ev, object payload) =>
        JsonSerializer.Serialize(new object?[] { joinRef, msgRef, topic, ev, payload });

    /// <summary>Pushes an event to every socket joined to the topic.</summary>
    public void Broadcast(string ev, object payload)
    {
        var frame = Frame(null, null, Topic, ev, payload);
        foreach (var s in _sockets.Keys.Where(s => s.Topics.ContainsKey(Topic))) s.Out.Writer.TryWrite(frame);
    }

    public void AssetUpdated(string id, string? parentId) => Broadcast("assets_updated", new { id, parent_id = parentId ?? "" });

    /// <summary>Asks every joined socket to move to a new one (the client answers with a new socket and "bridge").</summary>
    public int Drain()
    {
        var joined = _sockets.Keys.Where(s => s.Topics.ContainsKey(Topic)).ToList();
        foreach (var s in joined)
        {
            s.Drained = true;
            s.Out.Writer.TryWrite(Frame(null, null, Topic, "drain", new { }));
        }
        return joined.Count;
    }

    private const string CloseMarker = "\0close";

    public async Task RunAsync(WebSocket ws, CancellationToken stopping)
    {
        var socket = new Socket(ws);
        _sockets[socket] = true;
        // One sender per socket keeps frames in order; a server stop sends Close through it too.
        var pump = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in socket.Out.Reader.ReadAllAsync())
                    if (frame == CloseMarker) await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "server stopping", CancellationToken.None);
                    else await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        });
        using var onStop = stopping.Register(() => socket.Out.Writer.TryWrite(CloseMarker));
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (ws.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text) Handle(socket, Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            _sockets.TryRemove(socket, out _);
            socket.Out.Writer.TryComplete();
            await pump;
            if (ws.State == WebSocketState.CloseReceived)
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (WebSocketException) { }
        }
    }

    private void Handle(Socket socket, string text)
    {
        JsonElement[] m;
        try { m = JsonSerializer.Deserialize<JsonElement[]>(text) ?? []; }
        catch (JsonException) { return; }
        if (m.Length != 5 || m[2].ValueKind != JsonValueKind.String || m[3].ValueKind != JsonValueKind.String) return;
        string? Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        var (joinRef, msgRef, topic, ev, payload) = (Str(m[0]), Str(m[1]), m[2].GetString()!, m[3].GetString()!, m[4]);
        // FileSystemDataGateway sends its join payload as the JSON string "{}": accept a string holding JSON as well as an object.
        if (payload.ValueKind == JsonValueKind.String)
            try { payload = JsonSerializer.Deserialize<JsonElement>(payload.GetString()!); } catch (JsonException) { }
        void Reply(string status, object response) =>
            socket.Out.Writer.TryWrite(Frame(joinRef, msgRef, topic, "phx_reply", new { status, response }));

        // Events other than these are dropped with no reply, and joins are tracked by topic only,
        // never by join ref, so a second join of the same topic on one socket just replies ok
        // again, whereas a Phoenix server closes the earlier channel before joining anew.
        switch (ev)
        {
            case "phx_join" when topic == Topic:
                socket.Topics[topic] = true;
                Reply("ok", new { });
                break;
            case "phx_join":
                Reply("error", new { reason = "unmatched topic" });
                break;
            case "phx_leave":
                socket.Topics.TryRemove(topic, out _);
                Reply("ok", new { });
                break;
            case "heartbeat":
                Reply("ok", new { });
                break;
            case "bridge" when socket.Topics.ContainsKey(topic)
                               && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("token", out var t):
                var token = t.ToString();
                socket.Out.Writer.TryWrite(Frame(joinRef, msgRef, topic, "bridge_response", new { token }));
                foreach (var old in _sockets.Keys.Where(s => s != socket && s.Drained && s.Topics.ContainsKey(topic)))
                    old.Out.Writer.TryWrite(Frame(null, null, topic, "bridge_response", new { token }));
                break;
        }
    }
}
