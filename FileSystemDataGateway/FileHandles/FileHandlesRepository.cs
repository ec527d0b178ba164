/*
 * Creates and tracks open file handles, each keyed by a fresh GUID string. Each creation method
 * gets or creates a change queue from the change-queue repository and wraps it in a
 * HardFileHandle; a symlink instead gets a SymlinkFileHandle with no queue. The new handle goes
 * into a concurrent map along with an onClose callback that removes it from that map. The new-file
 * and new-directory paths also return a FileNode built from the queue's result. Get and TryGet
 * look up open handles by ID.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.FileHandles;

public class FileHandlesRepository : IFileHandlesRepository
{
    private DriveConfig _driveConfig;
    private IFileNodeChangeQueueRepository _changeQueueRepo;
    private IFileNodeIdentityRepository _fileNodeIdentityRepository;

    public FileHandlesRepository(DriveConfig driveConfig, IFileNodeChangeQueueRepository changeQueueRepo, IFileNodeIdentityRepository fileNodeIdentityRepository)
    {
        _driveConfig = driveConfig;
        _changeQueueRepo = changeQueueRepo;
        _fileNodeIdentityRepository = fileNodeIdentityRepository;
    }

    /// <summary>
    /// Holds only open handles. An entry leaves when its handle's close runs the callback, so
    /// lookups by a closed handle's ID fail.
    /// </summary>
    private readonly ConcurrentDictionary<string, IFileHandle> _fileHandles = new();

    public IHardFileHandle CreateForExistingFileNode(IFileNodeIdentity fileNodeIdentity, string filePath, TryFetchFileNode tryFetchFileNode, FileHandleAttributeData? attribute = null)
    {
        // The ID is created first because both the change-queue call and the close callback need
        // it.
        var fileHandleId = Guid.NewGuid().ToString();
        var fileNodeChangeQueue = _changeQueueRepo.GetFileNodeChangeQueue(fileHandleId, fileNodeIdentity, tryFetchFileNode);
        // Only a handle on the drive's root node is read-only; see FileNodeIsReadonly.
        var fileHandle = new HardFileHandle(fileHandleId, filePath, FileNodeIsReadonly(fileNodeIdentity), fileNodeChangeQueue, () => OnFileHandleClosed(fileHandleId))
        {
            AttributeData = attribute
        };
        
        _fileHandles[fileHandleId] = fileHandle;
        
        return fileHandle;
    }

    public SymlinkFileHandle CreateForExistingSymLinkFileNode(string path, FileHandleAttributeData? attributeData)
    {
        var fileHandleId = Guid.NewGuid().ToString();
        var symlinkFileHandle = new SymlinkFileHandle(() => OnFileHandleClosed(fileHandleId))
        {
            Destination = new SymLinkFileHandleDestination
            {
                TargetPath = path
            },
            FileHandleId = fileHandleId,
            PathWhenOpened = path,
            AttributeData = attributeData
        };

        _fileHandles[fileHandleId] = symlinkFileHandle;
        
        return symlinkFileHandle;
    }

    public async Task<(IHardFileHandle, FileNode)> CreateForNewFileAsync(IFileNodeIdentity parentFolderIdentity, string filePath, TryFetchFileNode tryFetchFileNode)
    {
        var fileHandleId = Guid.NewGuid().ToString();
        var fileName = Path.GetFileName(filePath);
        var (fileNodeChangeQueue, assetContentCreatedMessage, lastModifiedAt) = await _changeQueueRepo.CreateChangeQueueForNewFileAsync(filePath, fileHandleId, parentFolderIdentity, fileName, tryFetchFileNode);
        
        // A handle on a newly created file is never read-only.
        var fileHandle = new HardFileHandle(fileHandleId, filePath, false, fileNodeChangeQueue, () => OnFileHandleClosed(fileHandleId));
        _fileHandles[fileHandleId] = fileHandle;

        // All three timestamps take the queue's lastModifiedAt, and the size comes from the
        // content-created message.
        var fileNode = new FileNode
        {
            ParentFileNodeIdentity = parentFolderIdentity,
            FileNodeIdentity = assetContentCreatedMessage.FileNodeIdentity,
            FileName = fileName,
            CreatedAt = lastModifiedAt,
            UpdatedAt = lastModifiedAt,
            LastModifiedAt = lastModifiedAt,
            FileSize = assetContentCreatedMessage.FileSize, // ok since we assume we write everything
            IsDirectory = false,
        };
        return (fileHandle, fileNode);
    }

    public (IHardFileHandle, FileNode) CreateForNewDirectory(IFileNodeIdentity parentFolderIdentity, string directoryPath, TryFetchFileNode tryFetchFileNode)
    {
        var fileHandleId = Guid.NewGuid().ToString();
        var directoryName = Path.GetFileName(directoryPath);
        var (fileNodeChangeQueue, fileNode) = _changeQueueRepo.CreateChangeQueueForNewDirectory(directoryPath, fileHandleId, parentFolderIdentity, directoryName, tryFetchFileNode);
        
        var fileHandle = new HardFileHandle(fileHandleId, directoryPath, false, fileNodeChangeQueue, () => OnFileHandleClosed(fileHandleId));
        _fileHandles[fileHandleId] = fileHandle;

        // CreatedAt copies the queue node's UpdatedAt, while LastModifiedAt keeps that node's own
        // value.
        var newFileNode = new FileNode
        {
            ParentFileNodeIdentity = parentFolderIdentity,
            FileNodeIdentity = fileNode.FileNodeIdentity,
            FileName = directoryName,
            CreatedAt = fileNode.UpdatedAt,
            UpdatedAt = fileNode.UpdatedAt,
            LastModifiedAt = fileNode.LastModifiedAt,
            FileSize = fileNode.FileSize, 
            IsDirectory = true,
        };
        return (fileHandle, newFileNode);
    }

    public bool TryGet(string fileHandleId, [NotNullWhen(true)] out IFileHandle? fileHandle)
    {
        return _fileHandles.TryGetValue(fileHandleId, out fileHandle);
    }
    
    // Using exceptions to make control flow is not encouraged
    public IFileHandle Get(string fileHandleId)
    {
        if (!TryGet(fileHandleId, out var fileHandle))
        {
            throw new FileHandleNotFoundException(fileHandleId);
        }
        return fileHandle;
    }
    

    private void OnFileHandleClosed(string fileHandleId)
    {
        // Does nothing if the ID is already gone, so a repeated close leaves the map unchanged.
        _fileHandles.Remove(fileHandleId, out _);
    }

    private bool FileNodeIsReadonly(IFileNodeIdentity fileNodeIdentity)
    {
        // The comparison uses ==, which is reference equality for interface-typed values. It
        // matches only when the identity repository returns the same instance for the root asset.
        var rootNodeIdentity = _fileNodeIdentityRepository.GetOrAddForAssetId(_driveConfig.RootAssetId);
        return fileNodeIdentity == rootNodeIdentity;
    }
}

public class FileHandleNotFoundException(string fileHandleId) : Exception($"File handle {fileHandleId} not found in repository");
