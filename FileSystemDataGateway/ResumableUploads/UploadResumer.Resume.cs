/*
 * Fetches the asset's current state from the API, returns Failed when it cannot be parsed as a
 * resumable asset, and otherwise continues through RunResumeAsync.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed partial class UploadResumer
{
    public async Task<AssetResumeResult> ResumeAsync(ResumableUploadManifest manifest, AssetUploadDetails assetUploadDetails, CancellationToken token)
    {
        var asset = await _frameApiClient.GetAssetByIdAsync(assetUploadDetails.AssetId).WaitAsync(token);
        if (ResumableFrameAsset.TryParse(asset, _logger) is not { } resumableAsset)
        {
            return AssetResumeResult.Failed;
        }

        return await RunResumeAsync(manifest, assetUploadDetails, resumableAsset);
    }
}
