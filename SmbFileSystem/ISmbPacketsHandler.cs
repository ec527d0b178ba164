using System.Threading.Channels;
using SmbFileSystem.SmbCommands;

namespace SmbFileSystem;

/// <summary>
/// Requests are written into RequestPackets and responses read from Responses. OnLogoff registers a
/// callback for a client LOGOFF.
/// </summary>
public interface ISmbPacketsHandler
{
    ChannelWriter<SmbRequestPacket> RequestPackets { get; }
    ChannelReader<SmbResponsePacket> Responses { get; }
    void OnLogoff(Action onLogoff);
}

public interface ILogoffObservable
{
    void OnLogoff(Action onLogoff);
}

public interface IChangeNotifyObserver
{
    Task OnNotification(ChangeNotification notification);
}

public interface ILeaseObserver
{
    Task OnNotification(LeaseNotification notification);
}

public interface ISmbRequest : IDisposable
{
    SmbRequestPacket SmbRequestPacket { get; }
    Task SendResponseAsync(SmbResponsePacket response);
}
