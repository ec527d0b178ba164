/*
 * Declares a store keyed by file node id that maps to an asset id, optionally with a content type,
 * with nullable lookups and deletion of one entry or all of them.
 */
#nullable enable
using FileSystemDataGateway.Metadata;
using Newtonsoft.Json;

namespace FileSystemDataGateway.ResumableUploads;

public interface IAssetIdMappingRepository
{
    void Set(string fileNodeId, string assetId);
    string? FindAssetId(string fileNodeId);
    void SetWithContentType(string fileNodeId, string assetId, string contentType);
    AssetUploadDetails? FindUploadDetails(string fileNodeId);
    void Delete(string fileNodeId);
    /// <summary>
    /// Unlike the other members, full deletion takes a cancellation token.
    /// </summary>
    void DeleteAll(CancellationToken token);
    /// <summary>
    /// Receives the retained node ids, upload manifests and pending-op manifests as read-only
    /// collections.
    /// </summary>
    void RemoveUnreferenced(IReadOnlyCollection<string> mappedFileNodeIds, IReadOnlyCollection<ResumableUploadManifest> uploadManifests, IReadOnlyCollection<IResumablePendingOpManifest> pendingOpManifests);
}
