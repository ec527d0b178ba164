/*
 * Provides a shared file node identity with an empty id and no asset id: the synchronous lookup
 * returns false, and the wait returns a faulted task.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks;

internal class EmptyFileNodeIdentity : IFileNodeIdentity
{
    public static readonly EmptyFileNodeIdentity Instance = new();

    private EmptyFileNodeIdentity() { }
    public string FileNodeId => string.Empty;

    public bool TryGetAssetId([NotNullWhen(true)] out string? assetId)
    {
        assetId = null;
        return false;
    }

    public Task<string> WaitForAssetId(CancellationToken token = default)
    {
        // The exception is carried in the returned task rather than thrown, so callers see it only
        // when they await.
        return Task.FromException<string>(new Exception($"{nameof(EmptyFileNodeIdentity)} has no asset id"));
    }
}
