using System.Net.Http.Headers;
using FrameApi.Client;
using FrameApi.ExecuteHandler;

namespace FrameApi;

// Delegate to fetch Download URL
public delegate Task<AssetDownloadUrl> GetAssetDownloadUrl(bool forceRefresh);

public interface IFrameApiClient
{
    /// <summary>
    /// Gets a project by id.
    /// </summary>
    Task<FrameProject> GetProjectAsync(string accountId, string projectId);

    /// <summary>
    /// List FrameFiles in the given folder.
    /// </summary>
    Task<List<FrameAsset>> GetFolderChildrenAsync(string accountId, string projectId, string folderId, CancellationToken token = new());

    /// <summary>
    /// Gets an asset given its id.
    /// </summary>
    Task<FrameAsset> GetAssetByIdAsync(string accountId, string projectId, string assetId, CancellationToken token = default);

    /// <summary>
    /// Gets a batch of assets by their IDs.
    /// </summary>
    Task<List<FrameAssetWithId>> BatchGetAssetByIdsAsync(string accountId, string projectId, List<string> assetIds, CancellationToken token);

    /// <summary>
    /// Gets the download URL (possibly remote) for an asset that can be passed to <see cref="GetAssetContentsAsync"/>.
    /// </summary>
    Task<AssetDownloadUrl> GetAssetDownloadUrlAsync(string accountId, string projectId, string assetId);

    /// <summary>
    /// Returns the URL content of a URL downloadable from Frame.io.
    /// </summary>
    Task<Stream> GetAssetContentsAsync(GetAssetDownloadUrl getUrl, string assetIdToLog, RangeHeaderValue?range = null);

    /// <summary>
    /// Returns the versions of a given asset.
    /// </summary>
    Task<List<FrameAsset>> GetVersionStackAsync(string accountId, string projectId, string assetId, CancellationToken token = default);

    Task<FrameAsset> CreateFolderAsync(string accountId, string projectId, string parentAssetId, string name, OpaqueMetadataWrapper.Parsed? opaqueMetadata = null);

    Task<CreateFileResponse> CreateFileAsync(string accountId, string projectId, string parentAssetId, string name, OpaqueMetadataWrapper.Parsed opaqueMetadata);

    Task<CreateFileMultipartResponse> CreateFileMultipartAsync(string accountId, string projectId, string parentAssetId, string name, bool originalAssetIdIsZeroBytes, string? originalAssetId, OpaqueMetadataWrapper.Parsed opaqueMetadata);

    Task<CreateUrlBatchResponse> CreateUrlBatchAsync(AssetAddress assetAddress, Client.CreateUrlBatchRequest requestData);

    Task PutAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart, string contentType, Stream contents, Func<Checksum> checksumFunc, string? additionalDescription = null);
    Task<Stream> GetAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart, RangeHeaderValue?range);
    Task<CopyUploadPartResponse> CopyUploadPartAsync(Func<Task<CreateUrlBatchResponse.Part>> fetchPart);

    Task<FrameAsset> CompleteBatchAsync(AssetAddress assetAddress, Client.CompleteBatchRequest requestData);

    Task PutAssetContentsAsync(string putUrl, string contentType, Stream contents);

    Task<FrameAsset> DeleteAssetAsync(DeleteAssetRequest request);
    Task<VersionStackUpdates> RenameAssetAsync(RenameAssetRequest request);
    Task<VersionStackUpdates> MoveAssetAsync(MoveAssetRequest request);

    Task<FrameAsset> SetLastModifiedAtAsync(SetLastModifiedAtRequest request);

    RetryConfig PutAssetContentsRetryConfig(long contentLength);

    Task<FrameAsset> CreateSymlinkMetadataForAssetAsync(string accountId, string projectId, string assetId, bool isRootedAtVolume, string?sourcePath);

    Task<FrameAsset> CreateEncryptionMetadataForAssetAsync(string accountId, string projectId, string assetId, byte[]? encryptionKey);

    Task<string> CreateShareLinkAsync(CreateShareLinkRequest request);
}
