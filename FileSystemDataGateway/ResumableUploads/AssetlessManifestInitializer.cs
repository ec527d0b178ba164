using System;
using System.Diagnostics.CodeAnalysis;
using DateTimeSupport;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads;

internal class AssetlessManifestInitializer : IAssetlessManifestInitializer
{
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepo;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    private readonly ResumablePartFactory _resumablePartFactory;
    private readonly IResumableUploadManifestRepository _manifestRepo;
    private readonly IResumableAssetRepository _resumableAssetRepository;
    private readonly FileSystemErrorsRepository _errorsRepository;
    private readonly ITimeSource _timeSource;
    private readonly ILogger<AssetlessManifestInitializer> _logger;

    public AssetlessManifestInitializer(
        IFileNodeIdentityRepository fileNodeIdentityRepo,
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo,
        ResumablePartFactory resumablePartFactory,
        IResumableUploadManifestRepository manifestRepo,
        IResumableAssetRepository resumableAssetRepository,
        FileSystemErrorsRepository errorsRepository,
        ITimeSource timeSource,
        ILogger<AssetlessManifestInitializer> logger)
    {
        _fileNodeIdentityRepo = fileNodeIdentityRepo;
        _encryptionKeyRepo = encryptionKeyRepo;
        _resumablePartFactory = resumablePartFactory;
        _manifestRepo = manifestRepo;
        _resumableAssetRepository = resumableAssetRepository;
        _errorsRepository = errorsRepository;
        _timeSource = timeSource;
        _logger = logger;
    }

    /// <summary>
    /// Registers an upload manifest that has no asset for resume: creates its identity,
    /// sets its encryption key, rebuilds its chunk manifest from the resumable parts and
    /// registers it with the resumable-asset repository. The identity is returned through
    /// <paramref name="identity"/> on success; on failure the error is recorded for the
    /// client, the manifest is deleted, and <c>false</c> is returned so continued
    /// progress cannot silently end with a missing file.
    /// </summary>
    public bool TryRegisterAssetlessForResume(ResumableUploadManifest assetlessManifest, [NotNullWhen(true)] out UploadingFile? identity)
    {
        // Any exception from these steps, including the identity and key steps, ends in the same
        // failure path as a null rebuild.
        try
        {
            identity = _fileNodeIdentityRepo.CreateForResumableFileWithoutAsset(assetlessManifest.FileNodeId);
            _encryptionKeyRepo.SetEncryptionKeyForIdentity(identity, assetlessManifest.EncryptionKey);

            var rebuilt = _resumablePartFactory.Create(
                assetlessManifest,
                identity,
                assetlessManifest.EncryptionKey);

            if (rebuilt == null)
            {
                _logger.LogWarning(
                    "Abandoning resume for manifest without asset with no recoverable plan, path: [{Path}] ",
                    assetlessManifest.PathWhenOpened);

                // No usable data: record the failure for the client, delete the manifest and
                // abandon resume (return false) so continued progress cannot silently end with a
                // missing file.
                RecordAssetlessRegistrationFailure(assetlessManifest);
                // NotNullWhen(true) promises a non-null identity only on true, so the created
                // identity is discarded here.
                identity = null;
                return false;
            }

            // The second element of the rebuilt tuple is not used here.
            var (chunkManifest, _) = rebuilt.Value;
            // Registration is the last step, so a failure before it leaves no entry for this
            // identity in the resumable-asset repository.
            _resumableAssetRepository.Register(identity, assetlessManifest, chunkManifest);

            _logger.LogInformation(
                "Registered resume manifest without asset for path: [{Path}]",
                assetlessManifest.PathWhenOpened);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to register resume manifest without asset for path: [{Path}]",
                assetlessManifest.PathWhenOpened);

            // This call sits outside the try, so an exception thrown while recording the failure
            // reaches the caller.
            RecordAssetlessRegistrationFailure(assetlessManifest);
            identity = null;
            return false;
        }
    }

    /// <summary>
    /// Registration of an assetless manifest failed or was abandoned for good: record the
    /// failure for the client and delete the manifest so continued progress cannot
    /// resurrect it and silently end with a missing file.
    /// </summary>
    private void RecordAssetlessRegistrationFailure(ResumableUploadManifest assetlessManifest)
    {
        // The error is added before the manifest is deleted, so the client is told of the failure
        // even if the delete throws.
        _errorsRepository.Add(new FileSystemError
        {
            Type = FileSystemErrorType.UploadError,
            Path = assetlessManifest.PathWhenOpened,
            Date = _timeSource.Now(),
        });

        _manifestRepo.DeleteManifest(assetlessManifest.FileNodeId);
    }
}
