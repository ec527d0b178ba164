/*
 * Declares an internal cancellable async run over ResumableUploadFiles, plus a two-value outcome
 * enum.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.ResumableUploads;

internal enum AssetResumeResult { Resolved, Failed }

internal interface IAssetIdMappingMigration
{
    Task RunAsync(ResumableUploadFiles files, CancellationToken token);
}
