/*
 * Contracts that turn request bytes into runnable commands. A factory takes a header, the payload
 * after it and a response allocator and yields an ISmbCommand whose ExecuteAsync produces the
 * response message. Queues take requests in and hand responses out through a channel reader.
 * Change-notify and lease monitors take subscriptions from commands and report to registered
 * observers.
 */
using System.Threading.Channels;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public interface ISmbCommandParse<T>
{
    /// <param name="requestPayload">The request bytes after the 64-byte SMB2 header.</param>
    T Parse(ReadOnlyMemory<byte> requestPayload);
}

public interface ISmbLoggable
{
    string Log(SmbCommandContext ctx);
}

/// <summary>
/// Runs the command with its context and yields the finished response message.
/// </summary>
public delegate Task<SmbResponseMessage> ExecuteCommandFunc(SmbCommandContext ctx);

/// <summary>
/// Gives a response message able to hold size bytes.
/// </summary>
public delegate SmbResponseMessage AllocateResponseMessageFunc(int size);

public interface ISmbCommand
{
    SmbHeader RequestHeader { get; }
    SmbFileHandleId? FileHandleId { get; }
    ExecuteCommandFunc ExecuteAsync { get; }
}

public interface ISmbCommandFactory
{
    ISmbCommand BuildCommand(SmbHeader header, ReadOnlyMemory<byte> requestPayload, AllocateResponseMessageFunc allocateResponse);
    /// <summary>
    /// Registers a callback the factory keeps for when a LOGOFF is handled.
    /// </summary>
    void OnLogoff(Action onLogoff);
}

public interface ISmbCommandQueues : IDisposable
{
    /// <summary>
    /// Responses come out through this reader, so a reply can arrive after other requests were
    /// added.
    /// </summary>
    ChannelReader<SmbCommandQueueResponse> Responses { get; }
    void AddRequest(SmbCommandQueueRequest request);
}

public interface IChangeNotifyMonitor : ISmbCommandParse<ChangeNotifyRequest>
{
    Task<ChangeNotifyResponse> SubscribeAsync(SmbCommandContext ctx, SmbHeader requestHeader, ChangeNotifyRequest request);
    void RegisterObserver(IChangeNotifyObserver observer);
}

public interface ILeaseMonitor
{
    Task SubscribeAsync(SmbCommandContext ctx, SmbHeader requestHeader, LeaseResponse response);
    void RegisterObserver(ILeaseObserver observer);
}

public interface IQueryDirectory : ISmbCommandParse<QueryDirectoryRequest>
{
    Task<QueryDirectoryResponse> HandleAsync(SmbCommandContext ctx, QueryDirectoryRequest request);
}

public interface IOplockBreakResponse : ISmbCommandResponse;
