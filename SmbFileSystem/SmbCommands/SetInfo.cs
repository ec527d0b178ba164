/*
 * Serves SMB2 SET_INFO requests. Parse reads the information class, the file handle id and the
 * input buffer from fixed offsets, and turns the buffer into one typed information record.
 * HandleAsync picks the file handle, from the context if set and otherwise from the request, and
 * sends each record type to its own operation. Basic information updates the modified time, and
 * rename information moves the file or deletes it. End-of-file information truncates, and a
 * disposition that asks to delete removes the file. Handles that point at an extended attribute
 * are served through the attributes repository or skipped.
 */
using DateTimeSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using Microsoft.Extensions.Logging;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public static class SetInfoFlags
{
    // A timestamp with this value means the time should be set to the current time.
    // https://learn.microsoft.com/en-us/windows/win32/api/minwinbase/ns-minwinbase-file_basic_inf#members
    public static readonly DateTimeOffset ShouldSetNow = DateTimeOffset.UnixEpoch;
}

/// <summary>
/// Stateless apart from its injected repositories, so one instance can serve many requests.
/// </summary>
public class SetInfo
    : ISmbCommandExecutor<SetInfoRequest>,
        ISmbCommandParse<SetInfoRequest>
{
    private readonly ISmbFileHandlesRepository _fileHandles;
    /// <summary>
    /// Kept in step with renames so that file ids follow a file to its new path.
    /// </summary>
    private readonly FileSystemControlCodes.IFileIdsRepository _fileIds;
    private readonly IFileMetadata _fileMetadata;
    private readonly IFileWriter _fileWriter;
    private readonly IExtendedAttributesRepository _extendedAttributes;
    private readonly ITimeSource _timeSource;
    private readonly ILogger<SetInfo> _logger;

    public SetInfo(
        ISmbFileHandlesRepository fileHandles,
        FileSystemControlCodes.IFileIdsRepository fileIds,
        IFileMetadata fileMetadata,
        IFileWriter fileWriter,
        IExtendedAttributesRepository extendedAttributes,
        ITimeSource timeSource,
        ILogger<SetInfo> logger)
    {
        _fileHandles = fileHandles;
        _fileIds = fileIds;
        _fileMetadata = fileMetadata;
        _fileWriter = fileWriter;
        _extendedAttributes = extendedAttributes;
        _timeSource = timeSource;
        _logger = logger;
    }

    /// <summary>
    /// Information classes with no parser here become UnsupportedFileSystemInformation, and
    /// HandleAsync later rejects it with STATUS_NOT_SUPPORTED.
    /// </summary>
    public SetInfoRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var data = requestPayload.Span;

        var informationClass = FileSystemInformationClassBytes.Read(
            data.Slice(start: 0x2)
        );
        // The input buffer is taken as every byte from offset 0x20 to the end of the payload.
        var inputData = data.Slice(start: 0x20);
        IFileSystemInformation input = informationClass switch
        {
            FileSystemInformationClass.FileBasicInformation =>
                FileBasicInformation.Parse(inputData),
            FileSystemInformationClass.FileRenameInformation =>
                FileRenameInformation.Parse(inputData),
            FileSystemInformationClass.FileDispositionInformation =>
                FileDispositionInformation.Parse(inputData),
            FileSystemInformationClass.FileAllocationInformation =>
                FileAllocationInformation.Parse(inputData),
            FileSystemInformationClass.FileEndOfFileInformation =>
                FileEndOfFileInformation.Parse(inputData),
            _ => new UnsupportedFileSystemInformation(),
        };

        return new()
        {
            FileInformationClass = informationClass,
            FileHandleId = SmbFileHandleId.FromBytes(data.Slice(start: 0x10)),
            Input = input,
        };
    }

    public async Task<ISmbCommandResponse> HandleAsync(
        SmbCommandContext ctx,
        SetInfoRequest request
    )
    {
        // A handle id already stored in the context wins over the one parsed from this request.
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;

        // Allocation information, and a disposition that does not ask to delete, are answered with
        // success and change nothing.
        ISmbCommandResponse response = request.Input switch
        {
            FileBasicInformation input
                => await UpdateModifiedTimeAsync(fileHandleId, input),
            FileRenameInformation input
                => await RenameAsync(fileHandleId, input),
            FileAllocationInformation
                => new SetInfoResponse(),
            FileEndOfFileInformation input
                => await TruncateAsync(fileHandleId, input.EndOfFile),
            FileDispositionInformation { ShouldDelete: true }
                => await DeleteAsync(fileHandleId),
            FileDispositionInformation { ShouldDelete: false }
                => new SetInfoResponse(),
            _ => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
        };

        return response;
    }

    private async Task<ISmbCommandResponse> UpdateModifiedTimeAsync(
        SmbFileHandleId fileHandleId,
        FileBasicInformation input)
    {
        var fileHandle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        // Xattr handles isn't supported.
        if (fileHandle.Attribute is not null)
        {
            return new SetInfoResponse();
        }

        // LastWriteTime takes precedence over ChangeTime. If both are null, nothing changes and
        // success is returned.
        var timeStamp = input.LastWriteTime ?? input.ChangeTime;
        if (timeStamp is null)
        {
            return new SetInfoResponse();
        }

        // The value is cast to long just below, so anything above long.MaxValue would wrap to a
        // negative file time.
        if (timeStamp > long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Timestamp is too big");
        }

        // FromFileTime reads 100-nanosecond ticks since 1601. The value that converts to the Unix
        // epoch instant (equality compares instants) is swapped for the current time from
        // _timeSource.
        var time = DateTimeOffset.FromFileTime((long)timeStamp);
        if (time == SetInfoFlags.ShouldSetNow)
        {
            time = _timeSource.UtcNow();
        }

        // Symlink handles set the time through the symlink's destination target path. Handle kinds
        // other than hard files and symlinks fail with STATUS_INVALID_HANDLE.
        var response = fileHandle.UnderlyingHandle switch
        {
            IHardFileHandle hardFileHandle
                => await UpdateModifiedTimeAsync(hardFileHandle, time),
            SymlinkFileHandle symlinkFileHandle
                => await UpdateModifiedTimeAsync(symlinkFileHandle, time),
            _ => throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE),
        };

        return response.MapSuccess(() => new SetInfoResponse());
    }

    private async Task<MetadataOperationResult> UpdateModifiedTimeAsync(
        IHardFileHandle fileHandle,
        DateTimeOffset modifiedTime)
    {
        // Only the operation result is used; the second element of the returned tuple is
        // discarded.
        var (setModifiedTimeResult, _) = await _fileMetadata.SetModifiedTimeAsync(
            fileHandle,
            modifiedTime);

        return setModifiedTimeResult;
    }

    private async Task<MetadataOperationResult> UpdateModifiedTimeAsync(
        SymlinkFileHandle fileHandle,
        DateTimeOffset modifiedTime)
    {
        return await _fileMetadata.TrySetSymLinkLastModifiedAsync(
            fileHandle.Destination.TargetPath,
            modifiedTime);
    }

    /// <summary>
    /// Checks run in this order: attribute handles are rejected, then encoded backslashes, then the
    /// .smbdelete delete shortcut, then the collision check. Only after all of them does the rename
    /// happen.
    /// </summary>
    private async Task<SetInfoResponse> RenameAsync(
        SmbFileHandleId fileHandleId,
        FileRenameInformation info)
    {
        var handle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        // Only support rename full path.
        if (handle.Attribute != null)
            throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);

        // Casaos archive expects it return STATUS_ACCESS_DENIED when renaming to the full
        // path with backslash.
        if (SmbSpecialCharactersEncoding.ContainsEncodedBackslash(info.FileName))
            throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);

        // macOS changes to the new file name, i.e. converts test.txt to .smbdeleteAAA0000001
        // using FileRenameInformation. You can find method `delete_on_close` in
        // Source3/smbd/open.c. AFAIK, this is a long existing feature.
        var fileName = SmbPath.FileName(info.FileName) ?? "";
        // The length test keeps a name of exactly ".smbdelete" as a real rename. For example,
        // ".smbdeleteAAA0000001" is longer and matches case-insensitively, so the handle's file is
        // deleted instead of renamed.
        if (
            fileName.Length > ".smbdelete".Length &&
            fileName.StartsWith(
                ".smbdelete", StringComparison.OrdinalIgnoreCase
            )
        )
        {
            return await DeleteAsync(fileHandleId);
        }

        // The target is checked for an existing node only when ReplaceIfExists is false. Otherwise
        // the metadata rename runs straight away.
        if (!info.ReplaceIfExists)
        {
            var oldNode = await _fileMetadata.TryGetFileNodeByPathAsync(info.FileName);
            if (oldNode != null)
            {
                _logger.LogDebug(
                    "RenameAsync path: {}, newPath: {}, can't overwrite existing!",
                    handle.HandlePath,
                    info.FileName);
                throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_COLLISION);
            }
        }

        var originalPath = handle.HandlePath;
        var result = await _fileMetadata.RenameAsync(originalPath, info.FileName);

        // File ids move to the new path only after a successful rename, so a failed rename leaves
        // them on the old path.
        if (result == MetadataOperationResult.Success)
        {
            _fileIds.Rename(originalPath, info.FileName);
        }

        return result.MapSuccess(() => new SetInfoResponse());
    }

    /// <summary>
    /// For an attribute handle with a name, only that extended attribute is removed and the file
    /// stays.
    /// </summary>
    private async Task<SetInfoResponse> DeleteAsync(SmbFileHandleId fileHandleId)
    {
        var handle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        if (handle.Attribute?.AttributeName is var xattr and not null)
        {
            await _extendedAttributes.RemoveXAttrAsync(handle.HandlePath, xattr);
            return new SetInfoResponse();
        }

        // This is important for some applications like QNAP
        if (handle.FileNodeIdentity is not null)
        {
            var files = await _fileMetadata.ListDirectoryChildrenAsync(handle.FileNodeIdentity);
            if (files.Count > 0)
                throw new SmbException(SmbStatus.STATUS_DIRECTORY_NOT_EMPTY);
        }

        await _fileMetadata.DeleteAsync(handle.HandlePath);
        return new SetInfoResponse();
    }

    /// <summary>
    /// Truncates either an extended attribute or a hard file, depending on whether the handle
    /// points at an attribute.
    /// </summary>
    private async Task<SetInfoResponse> TruncateAsync(
        SmbFileHandleId fileHandleId, ulong size)
    {
        var smbHandle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        // We don't need to open xattr handle to truncate.
        if (smbHandle.Attribute is var attr and not null)
        {
            // Attribute sizes must fit an int because of the cast below. For example, a size of
            // 3,000,000,000 is rejected with STATUS_NOT_SUPPORTED.
            if (size > int.MaxValue)
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);

            await _extendedAttributes.TruncateXAttrAsync(
                attr.FilePath,
                attr.AttributeName,
                (int)size);
            return new SetInfoResponse();
        }

        // A non-attribute handle must resolve to a hard file handle. Its file node is looked up
        // before the writer truncates it to the given size.
        var handle = _fileHandles.RequireHardFileHandle(fileHandleId);
        var file = await _fileMetadata.RequireFileNodeAsync(smbHandle);
        var result = await _fileWriter.TruncateAsync(handle, file, size);
        return result.MapSuccess(() => new SetInfoResponse());
    }
}
