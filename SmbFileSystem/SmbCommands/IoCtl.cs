/*
 * Handles SMB IOCTL requests that set or get symbolic-link reparse points on the volume. Parse
 * reads the control code and file id from the fixed request fields, and for a set request it also
 * decodes symlink reparse data from the input buffer. HandleAsync then dispatches by control code.
 * Setting creates a symlink through the metadata store at the handle's path and reassigns a node
 * identity to that path. Getting reads the stored link source back and rebuilds reparse data from
 * it. Other control codes, or a set request without symlink data, fail with STATUS_NOT_SUPPORTED.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.FileSystemControlCodes.FsControlOutput;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;
/*
 * Not able to get Microsoft documentation anywhere here, but has differing commands regarding input/output and is used like so:
 *	[WINDOWS_NT x64]> dir "\\127.0.0.1\Scratch\dir 3\" >out.out 2>&1
 * 
 * INPUT:	4E 00 00 00  2E 05 00 00  A7 00 00 09  00 00 00 00  00 00 00 00  00 00 00 00  00 00 00 A7  00 00 00 00  18 00 00 00  18 00 00 00  
 *			01 00 00 00  00 00 00 00  30 37 F2 42  1A 31 C5 28  96 04 0A 59  04 76 4B EF 
 *			38 00 31 00  00 00 00 00  00 00 10 00  48 00 00 00  00 00 00 00  00 00 00 00  00 00 04 00  03 00 02 00  00 00 00 00
 * 
 * OUTPUT:	63 00 00 01  AE E6 00 00                                           
 *			9D 00 00 09  00 00 00 00  00 00 00 00  00 00 00 00  00 00 00 00  00 00 00 9D  00 00 00 00  18 00 00 00  18 00 00 00  
 *			01 00
 *			30 37 F2 42  1A 31 C5 28  96 04 0A 59  04 76 4B EF  30 00 00 00
 *			30 00 00 00  02 00 00 00  03 00 00 00
 */
public class IoCtl(MacOsSmbVolumeConfig volumeConfig, ISmbFileHandlesRepository fileHandles, IFileIdsRepository fileIds, IFileMetadata metadata) : ISmbCommandExecutor<IoCtlRequest>
{
    private MacOsSmbVolumeConfig volumeConfig = volumeConfig;
    private ISmbFileHandlesRepository fileHandles = fileHandles;
    private IFileIdsRepository fileIds = fileIds;
    private IFileMetadata metadata = metadata;

    /// <summary>
    /// Offsets follow the SMB2 IOCTL request layout: CtlCode sits at 4, after StructureSize and
    /// Reserved, and the 16-byte FileId sits at 8. The input buffer is taken to start right after
    /// the 56-byte fixed part.
    /// </summary>
    public IoCtlRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        ReadOnlySpan<byte> span = requestPayload.Span;
        
        FsControlFunction controlCode = (FsControlFunction)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4));
        // Only a set request has data to decode here; get requests and every other code leave Data
        // null.
        SymbolicLinkReparseData? data = controlCode switch
        {
            (FsControlFunction.FSCTL_SET_REPARSE_POINT) => SymbolicLinkReparseData.Parse(span.Slice(56)),
            FsControlFunction.FSCTL_GET_REPARSE_POINT => null,
            _ => null,
        };
        
        return new IoCtlRequest
        {
            ControlCode = controlCode,
            FileHandleId = SmbFileHandleId.FromBytes(span.Slice(8)),
            Data = data
        };
    }

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, IoCtlRequest request)
    {
        // A handle id carried in the context, when present, takes precedence over the one in the
        // request.
        SmbFileHandleId fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        return request switch
        {
            { ControlCode: FsControlFunction.FSCTL_SET_REPARSE_POINT, Data: SymbolicLinkReparseData data } => HandleSetReparsePointAsync(request, fileHandleId, data),
            { ControlCode: FsControlFunction.FSCTL_GET_REPARSE_POINT } => HandleGetReparsePointAsync(request, fileHandleId),
            _ => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
        };
    }

    private async Task<ISmbCommandResponse> HandleSetReparsePointAsync(IoCtlRequest request, SmbFileHandleId fileHandleId, SymbolicLinkReparseData data)
    {
        // If this returns null, neither case below matches and the request fails with
        // STATUS_INVALID_HANDLE.
        IFileHandle? fileHandle = fileHandles.RequireFileHandle(fileHandleId);
        string absoluteSubstitutionPath = SmbPath.ToSystemPath(data.SubstituteName);
        
        // Targets under the mount point are stored relative to the volume. With mount point
        // /Volumes/X, the target /Volumes/X/a/b becomes /a/b and IsRootedAtVolume is true; other
        // targets keep their full path and the flag is false.
        bool isRootedAtMountPoint = absoluteSubstitutionPath.StartsWith(volumeConfig.MountPoint);
        if (isRootedAtMountPoint)
        {
            absoluteSubstitutionPath = absoluteSubstitutionPath[volumeConfig.MountPoint.Length..];
        }
        SymlinkSource symlinkSource = new()
        {
            SourcePath = absoluteSubstitutionPath,
            IsRootedAtVolume = isRootedAtMountPoint,
        };
        
        switch (fileHandle)
        {
            // For an ordinary handle, the handle's own node identity is reassigned to the handle
            // path only after the symlink was created successfully.
            case { Destination: HardFileHandleDestination { FileNodeIdentity: var fileNodeIdentity } }:
                if (await metadata.TryCreateSymLinkAsync(symlinkSource, fileHandle.HandlePath) == MetadataOperationResult.Success)
                {
                    fileIds.ConvertToPath(fileNodeIdentity, fileHandle.HandlePath);
                }
                else
                {
                    throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
                }
                break;
            // This destination carries only a target path, so the node is looked up first to get
            // an identity. A missing node fails with STATUS_NO_SUCH_FILE before any link is
            // created.
            case { Destination: SymLinkFileHandleDestination { TargetPath: var destinationPath } }:
                if (await metadata.TryGetFileNodeByPathAsync(destinationPath, CancellationToken.None) is not { } node)
                {
                    throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
                }
                if (await metadata.TryCreateSymLinkAsync(symlinkSource, fileHandle.HandlePath) == MetadataOperationResult.Success)
                {
                    fileIds.ConvertToPath(node.FileNodeIdentity, fileHandle.HandlePath);
                }
                else
                {
                    throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
                }
                break;
            default:
                throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
        };
        
        // The reply echoes the control code and handle id and carries no output data.
        return new IoCtlResponse()
        {
            ControlCode = request.ControlCode,
            Data = null,
            FileHandleId = fileHandleId,
        };
    }

    private async Task<ISmbCommandResponse> HandleGetReparsePointAsync(IoCtlRequest request, SmbFileHandleId fileHandleId)
    {
        // Only a handle opened on a symlink is accepted for reading the reparse point.
        SymlinkFileHandle fileHandle = fileHandles.RequireSymlinkFileHandle(fileHandleId);
        
        // The node found at the link's target path must itself hold a symlink edge, otherwise the
        // request fails with STATUS_INVALID_HANDLE.
        if (await metadata.TryGetFileNodeByPathAsync(fileHandle.Destination.TargetPath) is not { EdgeDestination: SymLinkEdgeDestination symLinkEdgeDestination})
        {
            throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
        }

        // A rooted stored source is mapped back under SymlinksRoot and reported as absolute; for
        // example, /a/b with root /Volumes/X gives /Volumes/X/a/b. A relative source passes
        // through unchanged and is flagged relative. PrintName always shows the stored path as it
        // is.
        bool isRooted = Path.IsPathRooted(symLinkEdgeDestination.SourcePath);
        string substituteName = isRooted ? Path.Join(volumeConfig.SymlinksRoot, symLinkEdgeDestination.SourcePath) : symLinkEdgeDestination.SourcePath;
        
        return new IoCtlResponse()
        {
            ControlCode = request.ControlCode,
            FileHandleId = fileHandleId,
            Data = new SymbolicLinkReparseData
            {
                IsRelative = !isRooted,
                PrintName = SmbPath.FromSystemPath(symLinkEdgeDestination.SourcePath),
                SubstituteName = SmbPath.FromSystemPath(substituteName),
            }
        };
    }
}
