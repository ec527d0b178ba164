/*
 * Keeps file node identities in two concurrent maps, one by file node id and one by asset id. A
 * new upload gets an identity registered only by file node id. Once the server asset exists, a
 * Record...Created call sets the id on the identity and then points the asset-id map at it, while
 * a Record...Exception call faults the identity's wait instead. GetOrAddForAssetId gives assets
 * already on the server an ExistingAsset, and the CreateForResumable methods rebuild identities
 * for a given file node id.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata;

public class FileNodeIdentityRepository : IFileNodeIdentityRepository
{
    private readonly Func<string> _fileNodeIdGenerator;
    private readonly ILogger<FileNodeIdentityRepository> _logger;
    private readonly ConcurrentDictionary<string, IFileNodeIdentity> _identityByAssetId = new();
    private readonly ConcurrentDictionary<string, IFileNodeIdentity> _identityByFileNodeId = new();

    public FileNodeIdentityRepository(
        ILogger<FileNodeIdentityRepository> logger, 
        Func<string>? fileNodeIdGenerator = null)
    {
        _logger = logger;
        // Without an injected generator, each file node id is a new GUID string.
        _fileNodeIdGenerator = fileNodeIdGenerator ?? (() => Guid.NewGuid().ToString());
    }

    public UploadingFile CreateForUploadingFile()
    {
        var fileNodeId = _fileNodeIdGenerator();
        var identity = new UploadingFile(fileNodeId);
        _identityByFileNodeId[fileNodeId] = identity;
        return identity;
    }

    public UploadingDirectory CreateForUploadingDirectory()
    {
        var fileNodeId = _fileNodeIdGenerator();
        var identity = new UploadingDirectory(fileNodeId);
        _identityByFileNodeId[fileNodeId] = identity;
        return identity;
    }

    public IFileNodeIdentity GetOrAddForAssetId(string assetId)
    {
        // Repeated calls for the same asset id return the stored identity, so its file node id
        // stays stable across calls. The new identity is also registered under its generated file
        // node id.
        return _identityByAssetId.GetOrAdd(assetId, _ =>
        {
            var identity = new ExistingAsset(_fileNodeIdGenerator(), assetId);
            _identityByFileNodeId[identity.FileNodeId] = identity;
            return identity;
        });
    }

    public void RecordDirectoryAssetCreated(UploadingDirectory uploadingDirectory, string assetId)
    {
        // SetAssetId runs first and throws if the directory already has an asset id, in which case
        // neither map changes. The update lambda captures the replaced identity, for example an
        // ExistingAsset made by GetOrAddForAssetId for the same id, so it can be logged. That old
        // identity stays in the file-node-id map.
        uploadingDirectory.SetAssetId(assetId);
        
        IFileNodeIdentity? oldIdentity = null;
        _identityByAssetId.AddOrUpdate(
            assetId, 
            _ => uploadingDirectory,
            (_, oldValue) =>
            {
                oldIdentity = oldValue;
                return uploadingDirectory;
            });
        
        if (oldIdentity != null)
        {
            _logger.LogInformation(
                "Directory asset {} created, but there is already an existing identity for it ({}). Overwrote with new identity {}",
                assetId, oldIdentity, uploadingDirectory);
        }
    }

    public void RecordFileAssetCreated(UploadingFile uploadingFile, AssetUploadDetails assetUploadDetails)
    {
        // Same order as for directories: the details are set first, so a second call for one file
        // throws before the asset-id map is touched.
        uploadingFile.SetAssetUploadDetails(assetUploadDetails);
        
        IFileNodeIdentity? oldIdentity = null;
        _identityByAssetId.AddOrUpdate(
            assetUploadDetails.AssetId, 
            _ => uploadingFile,
            (_, oldValue) =>
            {
                oldIdentity = oldValue;
                return uploadingFile;
            });
        
        if (oldIdentity != null)
        {
            _logger.LogInformation(
                "File asset {} created, but there is already an existing identity for it ({}). Overwrote with new identity {}",
                assetUploadDetails.AssetId, oldIdentity, uploadingFile);
        }
    }

    public void RecordFileAssetException(UploadingFile uploadingFile, Exception exception)
    {
        uploadingFile.SetAssetCreateException(exception);
    }

    public UploadingFile CreateForResumableFile(string fileNodeId, AssetUploadDetails assetUploadDetails)
    {
        // If an UploadingFile is already registered under this file node id, it is returned as is
        // and assetUploadDetails is not applied to it, but the asset-id map is still pointed at
        // it. Any other identity type under that id throws.
        var existing = _identityByFileNodeId.GetOrAdd(fileNodeId, _ =>
        {
            var created = new UploadingFile(fileNodeId);
            created.SetAssetUploadDetails(assetUploadDetails);
            return created;
        });

        if (existing is not UploadingFile uploadingFile)
            throw new InvalidOperationException(
                $"FileNodeId {fileNodeId} already registered as {existing.GetType().Name}; cannot hydrate as UploadingFile.");

        _identityByAssetId[assetUploadDetails.AssetId] = uploadingFile;
        return uploadingFile;
    }
    
    public UploadingFile CreateForResumableFileWithoutAsset(string fileNodeId)
    {
        // No asset id is known yet, so only the file-node-id map gets an entry;
        // RecordFileAssetCreated fills in the asset-id map later.
        var existing = _identityByFileNodeId.GetOrAdd(fileNodeId, _ => 
            new UploadingFile(fileNodeId));

        if (existing is not UploadingFile uploadingFile)
            throw new InvalidOperationException(
                $"FileNodeId {fileNodeId} already registered as {existing.GetType().Name}; cannot hydrate as UploadingFile.");

        return uploadingFile;
    }
    
    public UploadingDirectory CreateForResumableDirectoryWithoutAsset(string fileNodeId)
    {
        var existing = _identityByFileNodeId.GetOrAdd(fileNodeId, _ => 
            new UploadingDirectory(fileNodeId));

        if (existing is not UploadingDirectory uploadingDirectory)
            throw new InvalidOperationException(
                $"FileNodeId {fileNodeId} already registered as {existing.GetType().Name}; cannot hydrate as UploadingDirectory.");

        return uploadingDirectory;
    }

    public bool TryGetByFileNodeId(string fileNodeId, [NotNullWhen(true)] out IFileNodeIdentity? identity)
    {
        return _identityByFileNodeId.TryGetValue(fileNodeId, out identity);
    }

    public void RecordDirectoryAssetException(UploadingDirectory uploadingDirectory, Exception exception)
    {
        uploadingDirectory.SetAssetCreateException(exception);
    }
}
