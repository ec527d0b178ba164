// Stand-in for the desktop app (not in this tree) on its IPC side: sends ONE IPC message (type + JSON body) to the
// service's socket and prints the reply (and any pushes that arrive before it). With a base64 AES key it speaks the
// UI protocol (ServiceApi's IpcEncryptedCodec), without one the extension protocol (ServiceApi's IpcPlainCodec).
// Usage: ipc-client <socket path | \\.\pipe\name> <type> [body-json={}] [base64-key] [timeout-seconds=60]
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceApi.IPC;
using WebSupport.Encryption;

namespace IpcClientStandIn;

public sealed class IpcClient(Stream stream, IIpcMessageCodec codec) : IAsyncDisposable
{
    public static async Task<IpcClient> ConnectAsync(string path, string? base64Key, CancellationToken token)
    {
        IIpcMessageCodec codec = base64Key is null
            ? new IpcPlainCodec(NullLogger.Instance)
            : new IpcEncryptedCodec(new Aes256Gcm(new Aes256GcmCredentials { Key = Convert.FromBase64String(base64Key) }));
        if (path.StartsWith(@"\\.\pipe\"))
        {
            var pipe = new NamedPipeClientStream(".", path[@"\\.\pipe\".Length..], PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(token);
            return new IpcClient(pipe, codec);
        }
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), token);
        return new IpcClient(new NetworkStream(socket, ownsSocket: true), codec);
    }

    /// <summary>Sends one message and returns the reply with its id; other messages (pushes) go to onPush.</summary>
    public async Task<IpcMessage> SendAsync(string type, string body, CancellationToken token, Action<IpcMessage>? onPush = null)
    {
        var id = Guid.NewGuid().ToString();
        await stream.WriteAsync(codec.BuildBytes(new IpcMessage { id = id, type = type, body = JsonNode.Parse(body)! }), token);
        while (true)
        {
            var message = await ReceiveAsync(token);
            if (message.id == id) return message;
            onPush?.Invoke(message);
        }
    }

    /// <summary>The next message from the service (a reply or a push).</summary>
    public Task<IpcMessage> ReceiveAsync(CancellationToken token) => codec.FromStreamAsync(stream, token).WaitAsync(token);

    public ValueTask DisposeAsync() => stream.DisposeAsync();

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(@"usage: ipc-client <socket path | \\.\pipe\name> <type> [body-json={}] [base64-key] [timeout-seconds=60]");
            return 2;
        }
        var body = args.Length > 2 ? args[2] : "{}";
        var key = args.Length > 3 && args[3] != "" ? args[3] : null;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(args.Length > 4 ? double.Parse(args[4]) : 60));
        try
        {
            await using var client = await ConnectAsync(args[0], key, timeout.Token);
            var reply = await client.SendAsync(args[1], body, timeout.Token,
                push => Console.WriteLine($"push {push.type} {push.body.ToJsonString()}"));
            Console.WriteLine($"{reply.type} {reply.body.ToJsonString()}");
            return 0;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("no reply before the timeout");
            return 1;
        }
    }
}
