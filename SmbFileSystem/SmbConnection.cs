/*
 * Wraps an accepted TCP client with a numeric id, exposing its network stream and a way to close
 * it.
 */
using System.Net.Sockets;

namespace SmbFileSystem;

public record SmbConnection
{
    public required ulong Id { get; init; }
    
    public required TcpClient Client { get; init; }
    
    public Stream Stream => Client.GetStream();
    
    public void Close() => Client.Close();
}
