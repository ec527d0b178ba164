using System.Net;
using System.Net.Sockets;
using Concurrency;
using ConfigurationSupport;

namespace FrameApi.RateLimiting;

/// <summary>
/// Creates sockets with a buffer size based on the current rate limit.
/// </summary>
public class SocketFactory : ISocketFactory
{
    /// <summary>
    /// 5 megabytes per second is 5 * 1024 * 1024 bytes per second, so 5242880 bytes per second.
    /// </summary>
    public const int HighSpeedSocketReceiveBufferSize = 5242880;

    /// <summary>
    /// Receive buffer size used while the download rate is limited below 1000 megabits per second.
    /// </summary>
    public const int LowSpeedSocketReceiveBufferSize = 65536;

    /// <summary>
    /// Maintain a collection of active sockets to resize on configuration change.
    /// </summary>
    public int SocketCount => _sockets.Count;
    private readonly ConcurrentSet<Socket> _sockets = new();

    private readonly IRateLimiters _rateLimiters;
    private readonly AppConfig _appConfig;

    #region Setup

    /// <summary>
    /// Set up a config observer for socket download rate limiting.
    /// </summary>
    /// <param name="appConfig">Application configuration, for changes to the download rate limit.</param>
    /// <param name="rateLimiters">Rate limiters, used to initialize rate limit.</param>
    public SocketFactory(AppConfig appConfig, IRateLimiters rateLimiters)
    {
        _appConfig = appConfig;
        _rateLimiters = rateLimiters;
        appConfig.AttachObserver(Settings.MaxDownloadMegabitsPerSecond, OnDownloadRateLimitChanged);
    }

    /// <summary>
    /// Resize the receive buffers of connected sockets when the download rate limit changes.
    /// </summary>
    private void OnDownloadRateLimitChanged()
    {
        // The limit is read once, before the loop, so every connected socket gets the same size.
        int? rateLimit = _appConfig.TryGetConfigValueAsInt(Settings.MaxDownloadMegabitsPerSecond, true);
        foreach (Socket socket in _sockets)
        {
            if (!socket.Connected)
            {
                _sockets.Remove(socket);
            }
            else
            {
                socket.ReceiveBufferSize = GetReceiverBufferSize(rateLimit);
            }
        }
    }

    #endregion

    /// <inheritdoc />
    public async ValueTask<NetworkStream> ConnectAsync(EndPoint endPoint, CancellationToken token = default)
    {
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(endPoint, token);
        int? rateLimitMegabits = _rateLimiters.DownloadRateLimiter.ActiveRateLimitMbps;
        socket.ReceiveBufferSize = GetReceiverBufferSize(rateLimitMegabits);
        // Disconnected sockets are pruned on every connect, so the set does not keep growing with
        // closed sockets.
        foreach (Socket s in _sockets)
        {
            if (!s.Connected)
            {
                _sockets.Remove(s);
            }
        }

        _sockets.TryAdd(socket);
        // The stream owns the socket, so disposing the stream closes it. The socket then reports
        // not connected and is dropped from the set on a later prune.
        return new NetworkStream(socket, true);
    }

    /// <summary>
    /// Get the value to use for the receive buffer size for a socket, based on the rate limit.
    /// </summary>
    public static int GetReceiverBufferSize(int? rateLimitMbps)
    {
        // A null limit fails the "< 1000" pattern, so no limit gets the high-speed buffer. For
        // example, 100 gives 65536, while 1000 or null gives 5242880.
        return rateLimitMbps is < 1000
            ? LowSpeedSocketReceiveBufferSize
            : HighSpeedSocketReceiveBufferSize;
    }
}
