/*
 * Groups the response messages for one connection, optionally tied to the request they answer. Its
 * total length frames the direct TCP header, and disposing it releases every message and the
 * request.
 */
using SmbFileSystem.DirectTcpSupport;

namespace SmbFileSystem;

public sealed record SmbResponsePacket : IDisposable
{
    public ulong ConnectionId { get; private set; }

    public SmbRequestPacket? Request { get; private set; }
    
    public List<SmbResponseMessage> Messages { get; } = [];

    /// <summary>
    /// Sum of the declared message lengths, padding included, which the server writes into the
    /// frame header.
    /// </summary>
    public int Length => Messages.Sum(it => it.Length);

    /// <summary>
    /// Used when there is no originating request, leaving Request null.
    /// </summary>
    public SmbResponsePacket(ulong connectionId) {
        ConnectionId = connectionId;
    }

    public SmbResponsePacket(SmbRequestPacket request) {
        Request = request;
        ConnectionId = request.ConnectionId;
    }

    public void Dispose() {
        foreach (var it in Messages) {
            it.Dispose();
        }
        Request?.Dispose();
    }
}
