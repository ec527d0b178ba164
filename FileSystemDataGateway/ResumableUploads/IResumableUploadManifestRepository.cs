/*
 * Declares async reads of upload manifests, either all of them or those at given paths, creation
 * of a manifest without an asset, and synchronous deletion by file node id.
 */
using FileSystemDataGateway.Metadata.FileNodes;

namespace FileSystemDataGateway.ResumableUploads;

public interface IResumableUploadManifestRepository
{
    Task<List<ResumableUploadManifest>> FindAllAsync(CancellationToken token);
    Task<List<ResumableUploadManifest>> ReadAllAsync(IReadOnlyCollection<string> manifestPaths, CancellationToken token);
    /// <summary>
    /// Part chunk lengths come from a callback that maps a string to an int array, and the
    /// encryption key is passed as raw bytes.
    /// </summary>
    Task CreateManifestWithoutAssetAsync(
        AssetContentUpdates contentUpdates,
        string pathWhenOpened,
        Func<string, int[]> getPartChunkLengths,
        DateTimeOffset lastModified,
        string fileName,
        byte[] encryptionKey,
        UploadManifestCreateContext createContext);
    void DeleteManifest(string fileNodeId);
}
