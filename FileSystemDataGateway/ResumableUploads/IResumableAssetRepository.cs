/*
 * Declares a store keyed by file node identity. Register takes a resumable manifest together with
 * a writable chunk manifest, removal works by identity or by id string, and the try-getters return
 * non-null output only when they return true.
 */
#nullable enable
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.ResumableUploads;

public interface IResumableAssetRepository
{
    void Register(IFileNodeIdentity identity, ResumableUploadManifest resumableManifest, WritableChunkManifest chunkManifest);
    void Remove(IFileNodeIdentity identity);
    void RemoveByFileNodeId(string fileNodeId);
    bool TryGetMetadata(IFileNodeIdentity identity, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ResumableAssetMetadata? metadata);
    bool TryGetChunkManifest(IFileNodeIdentity identity, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out WritableChunkManifest? chunkManifest);
}
