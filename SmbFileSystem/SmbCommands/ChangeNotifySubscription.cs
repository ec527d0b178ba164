/*
 * Holds what a single change-notify subscription needs to answer a later change, and reads its
 * node and path values through the watched file handle.
 */
using Concurrency;
using FileSystemDataGateway.Metadata;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

/// <summary>
/// Hold all the subscription data.
/// </summary>
public record ChangeNotifySubscription
{
    public required ulong AsyncId { get; set; }
    public required ulong ConnectionId { get; init; }
    public required SmbFileHandle FileHandle { get; init; }
    public required SmbHeader RequestHeader { get; set; }
    public ThreadSafeFlag Paused { get; } = new ThreadSafeFlag();

    public required ConcurrentSet<IFileNodeIdentity> FileNodeIdentities { get; set; } = new ConcurrentSet<IFileNodeIdentity>();
    /// <summary>
    /// FileNodeIdentity and FileNodeId are null when FileHandle is null, while DirectoryPath falls
    /// back to an empty string.
    /// </summary>
    public IFileNodeIdentity FileNodeIdentity => FileHandle?.FileNodeIdentity;
    public string FileNodeId => FileHandle?.FileNodeId;
    public string DirectoryPath => FileHandle?.HandlePath ?? "";
}
