/*
 * Creates identities for uploading files and directories, including resumed ones. It also maps
 * asset IDs and file node IDs to identities and records when an upload's asset is created or
 * throws. Resumed files can be created with or without upload details, while resumed directories
 * are only created without an asset.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata;

public interface IFileNodeIdentityRepository
{
    UploadingFile CreateForUploadingFile();

    UploadingDirectory CreateForUploadingDirectory();

    IFileNodeIdentity GetOrAddForAssetId(string assetId);

    UploadingFile CreateForResumableFile(
        string fileNodeId,
        AssetUploadDetails assetUploadDetails);

    UploadingFile CreateForResumableFileWithoutAsset(string fileNodeId);

    UploadingDirectory CreateForResumableDirectoryWithoutAsset(string fileNodeId);

    /// <summary>
    /// When this returns true, identity is non-null.
    /// </summary>
    bool TryGetByFileNodeId(string fileNodeId, [NotNullWhen(true)] out IFileNodeIdentity? identity);

    void RecordDirectoryAssetCreated(UploadingDirectory uploadingDirectory, string assetId);

    void RecordDirectoryAssetException(UploadingDirectory uploadingDirectory, Exception exception);

    void RecordFileAssetCreated(UploadingFile uploadingFile, AssetUploadDetails assetUploadDetails);

    void RecordFileAssetException(UploadingFile uploadingFile, Exception exception);
}
