/*
 * Identity for a node whose asset already exists. The asset id is fixed at construction, so
 * TryGetAssetId always succeeds and WaitForAssetId returns an already completed task.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata;

public sealed class ExistingAsset : IFileNodeIdentity
{
    public string FileNodeId { get; }
    private readonly string _assetId;

    public ExistingAsset(string fileNodeId, string assetId)
    {
        FileNodeId = fileNodeId;
        _assetId = assetId;
    }

    public bool TryGetAssetId([NotNullWhen(true)] out string? assetId)
    {
        assetId = _assetId;
        return true;
    }

    public Task<string> WaitForAssetId(CancellationToken token = default) => Task.FromResult(_assetId);

    public override string ToString()
    {
        return $"{nameof(ExistingAsset)} {{ FileNodeId = {FileNodeId}, AssetId = {_assetId} }}";
    }

    /// <summary>
    /// Unlike the uploading identities, equality needs both the asset id and the file node id to
    /// match, and GetHashCode combines the same two fields.
    /// </summary>
    private bool Equals(ExistingAsset other)
    {
        return _assetId == other._assetId && FileNodeId == other.FileNodeId;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ExistingAsset)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_assetId, FileNodeId);
    }
}
