/*
 * Shared helpers that turn file-system gateway lookups and results into SMB outcomes. The
 * file-node lookups either return a node or throw an SmbException with an invalid-handle or
 * not-found status. The MapSuccess overloads call their producer only on success and otherwise
 * throw an SmbException with the matching status.
 */
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

/// <summary>
/// Storage for common functions shared between SMB Commands 
/// </summary>
public static class SmbCommandExtensions
{
    /// <param name="handle">
    /// Actually, this is not soft because this grants access to a FileNode even if our session doesn't have an open reference.
    /// We just use it like a soft handle.
    /// </param>
    /// <exception cref="SmbException"></exception>
    public static async Task<FileNode> RequireFileNodeAsync(
        this IFileMetadata metadata,
        IHardFileHandle handle)
    {
        // A null result means no node is open under this handle, and it is turned into
        // STATUS_NOT_FOUND instead of being returned as null.
        var fileNode = await metadata.TryGetFileNodeForOpenHandleAsync(handle);
        if (fileNode == null)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_FOUND);
        }

        return fileNode;
    }

    public static async Task<FileNode> RequireFileNodeAsync(
        this IFileMetadata metadata,
        SmbFileHandle handle)
    {
        // Passes the handle's node identity to the private overload, which rejects a missing
        // identity before it queries metadata.
        return await metadata.RequireFileNodeAsync(handle.FileNodeIdentity);
    }

    private static async Task<FileNode> RequireFileNodeAsync(
        this IFileMetadata metadata,
        IFileNodeIdentity? fileNodeIdentity)
    {
        // A handle with no node identity is reported as an invalid handle, which keeps it apart
        // from a node that cannot be found.
        if (fileNodeIdentity == null)
        {
            throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
        }

        var fileNode = await metadata.TryGetFileNodeByIdentityAsync(fileNodeIdentity);
        if (fileNode == null)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_FOUND);
        }

        return fileNode;
    }

    public static TOut MapSuccess<TOut>(this WriteResult result, Func<TOut> producer)
    {
        // Only Success calls the producer, and any status not listed here maps to
        // STATUS_UNSUCCESSFUL.
        return result.Status switch
        {
            WriteStatus.Success => producer(),
            WriteStatus.FileHandleInFailedState => throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED),
            WriteStatus.NotSupported => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
            _ => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL)
        };
    }

    public static TOut MapSuccess<TOut>(this MetadataOperationResult result, Func<TOut> producer)
    {
        // A missing parent directory surfaces as STATUS_NO_SUCH_FILE, while Exception and any
        // unlisted result both give STATUS_UNSUCCESSFUL.
        return result switch
        {
            MetadataOperationResult.Success => producer(),
            MetadataOperationResult.InvalidPath => throw new SmbException(SmbStatus.STATUS_OBJECT_PATH_INVALID),
            MetadataOperationResult.ParentDirectoryDoesNotExist => throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE),
            MetadataOperationResult.AccessDenied => throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED),
            MetadataOperationResult.Exception => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL),
            _ => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL)
        };
    }
}
