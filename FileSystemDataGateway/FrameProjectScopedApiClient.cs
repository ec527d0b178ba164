/*
 * Lets callers reach the Frame API with only asset ids by filling in the account and project ids
 * from the DriveConfig given at construction. Some calls pass those ids as separate arguments,
 * while others pack them with the asset id into an AssetAddress built by GetAssetAddress. Every
 * method hands its work straight to the wrapped IFrameApiClient and returns that task unchanged.
 * No state is held beyond the two fields set in the constructor.
 */
using System.Net.Http.Headers;
using FrameApi;
using FrameApi.Client;
using static FrameApi.OpaqueMetadataWrapper;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway;

public class FrameProjectScopedApiClient : IFrameProjectScopedApiClient
{
    /// <summary>
    /// Supplies AccountId and ProjectId for every scoped call; nothing here reassigns it after
    /// construction.
    /// </summary>
    private DriveConfig     _driveConfig;
    private IFrameApiClient _frameApiClient;

    public FrameProjectScopedApiClient(DriveConfig driveConfig,
                                       IFrameApiClient frameApiClient)
    {
        _driveConfig = driveConfig;
        _frameApiClient = frameApiClient;
    }

    public Task<FrameAsset> GetAssetByIdAsync(string assetId)
    {
        return _frameApiClient.GetAssetByIdAsync(_driveConfig.AccountId, _driveConfig.ProjectId, assetId);
    }
    /// <summary>
    /// The wrapped call takes the zero-bytes flag before originalAssetId, which is the reverse of
    /// this method's parameter order, so keep the swap when editing either signature.
    /// </summary>
    public Task<CreateFileMultipartResponse> CreateFileMultipartAsync(string      parentAssetId,
                                                                      string      name,
                                                                      string?     originalAssetId,   // When present, must be first in active version stack
                                                                      Boolean     originalAssetIdIsZeroBytes,   // this determines which metadata can be accepted
                                                                      Parsed? opaqueMetadata)
    {
        return _frameApiClient.CreateFileMultipartAsync(_driveConfig.AccountId,
                                                        _driveConfig.ProjectId,
                                                        parentAssetId,
                                                        name,
                                                        originalAssetIdIsZeroBytes,
                                                        originalAssetId,
                                                        opaqueMetadata);
    }
    /// <summary>
    /// Unlike the calls that pass account and project ids as separate arguments, this call takes
    /// them inside an AssetAddress.
    /// </summary>
    public Task<CreateUrlBatchResponse> CreateBatchUrlsAsync(string                    assetId,
                                                             CreateUrlBatchRequest requestData)
    {
        return _frameApiClient.CreateUrlBatchAsync(GetAssetAddress(assetId), requestData);
    }
    /// <summary>
    /// The part fetcher and checksum delegate are passed through unchanged; no drive scoping is
    /// added, since neither the account nor the project appears in this call.
    /// </summary>
    public Task PutAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
                                          string                                          contentType,
                                          Stream                                          contents,
                                          Func<Checksum>                                  checksumFunc)
    {
        return _frameApiClient.PutAssetPartContentsAsync(fetchPart,
                                                         contentType,
                                                         contents,
                                                         checksumFunc);
    }
    /// <summary>
    /// A null range is forwarded as is; no range is set here.
    /// </summary>
    public Task<Stream> GetAssetPartContentsAsync(Func<Task<CreateUrlBatchResponse.PartWithUrls>> fetchPart,
                                           RangeHeaderValue?                               range)
    {
        return _frameApiClient.GetAssetPartContentsAsync(fetchPart, range);
    }
    public Task<CopyUploadPartResponse> CopyUploadPartAsync(Func<Task<CreateUrlBatchResponse.Part>> fetchPart)
    {
        return _frameApiClient.CopyUploadPartAsync(fetchPart);
    }
    public Task CompleteBatchAsync(string                   assetId,
                                   CompleteBatchRequest requestData)
    {
        return _frameApiClient.CompleteBatchAsync(GetAssetAddress(assetId), requestData);
    }
    /// <summary>
    /// Builds the request inline, scoping the asset through the same AssetAddress helper used for
    /// batch calls.
    /// </summary>
    public Task SetLastModifiedAtAsync(string assetId, DateTimeOffset lastModifiedAt)
    {
        return _frameApiClient.SetLastModifiedAtAsync(new()
        {
            AssetAddress              = GetAssetAddress(assetId),
            LastModifiedAt            = lastModifiedAt
        });
    }
    public Task<FrameAsset> CreateEncryptionMetadataForAssetAsync(string   assetId,
                                                                  byte[]  encryptionKey)
    {
        return _frameApiClient.CreateEncryptionMetadataForAssetAsync(_driveConfig.AccountId,
                                                                     _driveConfig.ProjectId,
                                                                     assetId,
                                                                     encryptionKey);
    }

    /// <summary>
    /// Combines the drive's account and project with the given asset id; a new address is built on
    /// each call.
    /// </summary>
    private AssetAddress GetAssetAddress(string assetId)
    {
        return new()
        {
            AccountId = _driveConfig.AccountId,
            ProjectId = _driveConfig.ProjectId,
            AssetId = assetId,
        };
    }
}
