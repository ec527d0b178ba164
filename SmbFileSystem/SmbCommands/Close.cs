/*
 * Handles the SMB2 CLOSE command: parses flags and file id, optionally deletes a delete-on-close
 * target, schedules the handle's removal after a short delay and returns either a blank response
 * or one filled with the node's times, size and attributes. Hard handles read the node by
 * identity; symlink handles read it by target path and report a reparse point. Closing the handle
 * also reaches ISmbClosedFileHandlesObserver implementations such as the change-notify monitor,
 * which send cleanup notifications.
 */
using System.Buffers.Binary;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;
using SmbFileSystem.BinarySupport;
using DateTimeSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;

namespace SmbFileSystem.SmbCommands;

public class Close : ISmbCommandExecutor<CloseRequest>, ISmbCommandParse<CloseRequest>
{
    private ISmbFileHandlesRepository _fileHandlesRepo;
    private IFileMetadata _fileMetadata;
    private readonly TimeSpan _closeDelay;

    public Close(ISmbFileHandlesRepository fileHandlesRepo, IFileMetadata fileMetadata,
        TimeSpan? closeDelay = null)
    {
        _fileHandlesRepo = fileHandlesRepo;
        _fileMetadata = fileMetadata;
        // Defaults to 100 ms between answering CLOSE and releasing the handle.
        _closeDelay = closeDelay ?? TimeSpan.FromMilliseconds(100);
    }

    public CloseRequest Parse(ReadOnlyMemory<byte> bytes)
    {
        var span = bytes.Span;
        return new CloseRequest
        {
            Flags = (CloseFlags)BinaryPrimitives.ReadUInt16LittleEndian(span[02..]),
            FileHandleId = SmbFileHandleId.FromBytes(span[08..])
        };
    }

    public async Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, CloseRequest request)
    {
        // As in change-notify, the context's handle id takes precedence over the payload's.
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        var fileHandle = _fileHandlesRepo.RequireFileHandle(fileHandleId);
        // A delete-on-close target is deleted only if it has no node identity or its listing
        // returns no children, so a folder that still has children is not deleted here.
        if (_fileHandlesRepo.RequireSmbFileHandle(fileHandleId) is { DeleteOnClose: true } toDelete && (toDelete.FileNodeIdentity == null || (await _fileMetadata.ListDirectoryChildrenAsync(toDelete.FileNodeIdentity)).Count == 0))
            await _fileMetadata.DeleteAsync(toDelete.HandlePath);

        // Fire-and-forget: the response is returned before the delay and close finish, and
        // exceptions from the close are not awaited by this method.
        _ = Task.Run(async () =>
        {
            await Task.Delay(_closeDelay);
            await _fileHandlesRepo.CloseAsync(fileHandleId);
        });

        // Flags of 0 mean the client asked for no attributes, so the zero-filled blank response is
        // enough.
        if (request.Flags == 0)
        {
            return CloseResponse.Blank;
        }

        // The destination kind decides where attributes come from; any other destination type ends
        // the command with STATUS_UNSUCCESSFUL.
        return fileHandle.Destination switch
        {
            SymLinkFileHandleDestination symLinkFileHandleDestination =>
                await BuildCloseResponseAsync(request, symLinkFileHandleDestination),
            HardFileHandleDestination hardFileHandleDestination => await BuildCloseResponseAsync(request,
                hardFileHandleDestination),
            _ => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL)
        };
    }

    private async Task<CloseResponse> BuildCloseResponseAsync(CloseRequest request,
        HardFileHandleDestination fileHandleDestination)
    {
        var fileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(fileHandleDestination.FileNodeIdentity);
        if (fileNode == null)
        {
            throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL);
        }

        // Last-access, last-write and change times all take the node's last-modified time;
        // allocation size is reported equal to the file size.
        var creationTime = fileNode.CreatedAtFileTime();
        var lastAccessTime = fileNode.LastModifiedFileTime();

        return new CloseResponse
        {
            Flags = request.Flags,
            CreationTime = creationTime,
            LastAccessTime = lastAccessTime,
            LastWriteTime = lastAccessTime,
            ChangeTime = lastAccessTime,
            AllocationSize = fileNode.FileSize,
            EndOfFile = fileNode.FileSize,
            FileAttributes = fileNode.IsDirectory
                ? SmbFileSystem.FileSystemControlCodes.FileAttributes.FILE_ATTRIBUTE_DIRECTORY
                : SmbFileSystem.FileSystemControlCodes.FileAttributes.FILE_ATTRIBUTE_NORMAL
        };
    }

    private async Task<CloseResponse> BuildCloseResponseAsync(CloseRequest request,
        SymLinkFileHandleDestination fileHandleDestination)
    {
        var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(fileHandleDestination.TargetPath);
        // Fails unless the path resolves to a node whose edge is a symlink, since that edge
        // supplies the timestamp.
        if (fileNode?.EdgeDestination is not SymLinkEdgeDestination edgeDestination)
        {
            throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL);
        }

        // Every time field takes the link's last-modified time, and the size fields are 0 because
        // only the link itself is described.
        var lastWriteTime = edgeDestination.LastModifiedFileTime();
        return new CloseResponse
        {
            Flags = request.Flags,
            CreationTime = lastWriteTime,
            LastAccessTime = lastWriteTime,
            LastWriteTime = lastWriteTime,
            ChangeTime = lastWriteTime,
            AllocationSize = 0,
            EndOfFile = 0,
            FileAttributes = SmbFileSystem.FileSystemControlCodes.FileAttributes.FILE_ATTRIBUTE_REPARSE_POINT
        };
    }

    private static ulong? ResponseValue(CloseRequest request, ulong value)
    {
        return (request.Flags > 0) ? value : null;
    }

    private static SmbFileSystem.FileSystemControlCodes.FileAttributes? ResponseValue(CloseRequest request,
        SmbFileSystem.FileSystemControlCodes.FileAttributes value)
    {
        return (request.Flags > 0) ? value : null;
    }
}
