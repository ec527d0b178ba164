/*
 * Declares an internal try-style registration of a ResumableUploadManifest for resume; a true
 * return guarantees a non-null UploadingFile.
 */
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace FileSystemDataGateway.ResumableUploads;

internal interface IAssetlessManifestInitializer
{
    bool TryRegisterAssetlessForResume(ResumableUploadManifest manifest, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out UploadingFile identity);
}
