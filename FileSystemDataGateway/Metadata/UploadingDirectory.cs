/*
 * Identity of a directory whose asset is still being created. The asset id is unknown until
 * SetAssetId, and WaitForAssetId completes with that id or faults through SetAssetCreateException.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata;

public sealed class UploadingDirectory : IFileNodeIdentity
{
    public string FileNodeId { get; }
    private string? _assetId;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// calls SetAssetId.
    /// </summary>
    private readonly TaskCompletionSource<string> _assetIdCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public UploadingDirectory(string fileNodeId)
    {
        FileNodeId = fileNodeId;
    }
    
    public bool TryGetAssetId([NotNullWhen(true)] out string? assetId)
    {
        assetId = _assetId;
        return assetId != null;
    }

    /// <summary>
    /// Cancelling the token ends only this wait; the completion source itself is unaffected.
    /// </summary>
    public Task<string> WaitForAssetId(CancellationToken token = default) => 
        _assetIdCompletionSource.Task.WaitAsync(token);

    public void SetAssetId(string assetId)
    {
        if (_assetId != null)
        {
            throw new Exception($"Cannot set assetId for fileNodeId {FileNodeId}: assetId is already {_assetId}, can't set it to assetId {assetId}");
        }
        
        _assetId = assetId;
        _assetIdCompletionSource.TrySetResult(assetId);
    }
    
    /// <summary>
    /// A second exception is ignored by TrySetException. If SetAssetId follows an exception, the id
    /// is stored and TryGetAssetId succeeds, but WaitForAssetId still faults.
    /// </summary>
    public void SetAssetCreateException(Exception ex)
    {
        if (_assetId != null)
        {
            throw new Exception($"Cannot set asset create exception for fileNodeId {FileNodeId}: assetId is already {_assetId}", ex);
        }

        _assetIdCompletionSource.TrySetException(ex);
    }

    public override string ToString()
    {
        return $"{nameof(UploadingDirectory)} {{ FileNodeId = {FileNodeId}, AssetId = {_assetId} }}";
    }

    /// <summary>
    /// Equality and hash use only the file node id, so the identity stays the same dictionary key
    /// before and after its asset id is set.
    /// </summary>
    private bool Equals(UploadingDirectory other)
    {
        return FileNodeId == other.FileNodeId;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((UploadingDirectory)obj);
    }

    public override int GetHashCode()
    {
        return FileNodeId.GetHashCode();
    }
}
