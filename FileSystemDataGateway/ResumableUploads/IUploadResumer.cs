/*
 * Declares an internal async resume of one manifest with its asset upload details, yielding
 * Resolved or Failed.
 */
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace FileSystemDataGateway.ResumableUploads;

internal interface IUploadResumer
{
    Task<AssetResumeResult> ResumeAsync(ResumableUploadManifest manifest, AssetUploadDetails assetUploadDetails, CancellationToken token);
}
