/*
 * Answers SMB query-info requests. Parse reads the information class, security flags and handle id
 * from fixed payload offsets, and HandleAsync then dispatches on the class. Volume size and volume
 * attribute answers are constants. Per-file answers resolve the handle first, then combine node
 * metadata, file ids and extended attributes. The root node has no stored metadata, so it gets a
 * synthetic record stamped with the current time. Classes that are not handled return
 * STATUS_NOT_SUPPORTED instead of throwing.
 */
using System.Buffers.Binary;
using FileSystemDataGateway;
using FileSystemDataGateway.Metadata;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using DateTimeSupport;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbSupport;
using SmbFileSystem.FileSystemControlCodes.Security;

namespace SmbFileSystem.SmbCommands;

public class QueryInfo(ISmbFileHandlesRepository fileHandles, IFileMetadata fileMetadata, IFileIdsRepository fileIds,
    IExtendedAttributesRepository extendedAttributes, ITimeSource timeSource) : ISmbCommandExecutor<QueryInfoRequest>,
    ISmbCommandParse<QueryInfoRequest>
{
    public LogLevel LogLevel => LogLevel.Trace;

    /// <summary>
    /// These are byte-size constants. Only the petabyte value is used in this class, as a unit
    /// count.
    /// </summary>
    public const long OneKiloByte = 1024L;
    public const long OneMegaByte = 1048576L;
    public const long OneGigaByte = 1073741824L;
    public const long OneTeraByte = 1099511627776L;
    public const long OnePetaByte = 1125899906842624L;

    private readonly ISmbFileHandlesRepository _fileHandles = fileHandles;
    private readonly IFileMetadata _fileMetadata = fileMetadata;

    private readonly IFileIdsRepository _fileIds = fileIds;
    private readonly IExtendedAttributesRepository _extendedAttributes = extendedAttributes;

    private readonly ITimeSource _timeSource = timeSource;

    /// <summary>
    /// Only three fields are read: the information class at offset 2, the security attributes as a
    /// little-endian uint at offset 16, and the handle id at offset 24. All other payload bytes are
    /// ignored.
    /// </summary>
    public QueryInfoRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var bytes = requestPayload.Span;

        return new QueryInfoRequest
        {
            FileSystemInformationClass = FileSystemInformationClassBytes.Read(bytes[2..]),
            SecurityAttributes = (QueryInfoRequestSecurityAttributes)BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]),
            FileHandleId = SmbFileHandleId.FromBytes(bytes[24..]),
        };
    }

    public async Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, QueryInfoRequest request)
    {
        // A handle id carried by the context overrides the one parsed from the request.
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        return request.FileSystemInformationClass switch
        {
            FileSystemInformationClass.FileFsSizeInformation => await OutputResponseAsync(new FileFsSizeInformation
            {
                TotalAllocationUnits = OnePetaByte,
                AvailableAllocationUnits = OnePetaByte,
                SectorsPerAllocation = 1,
                BytesPerSector = 4096,
            }),
            FileSystemInformationClass.FileFsAttributeInformation => await OutputResponseAsync(new FileFsAttributeInformation
            {
                FileSystemAttributes = FileSystemAttributes.FILE_NAMED_STREAMS
                    | FileSystemAttributes.FILE_SUPPORTS_REPARSE_POINTS,
                FileSystemName = FileSystemName.NTFS,
            }),
            FileSystemInformationClass.FileAllInformation => await OutputResponseAsync(await BuildFileAllInformationAsync(fileHandleId) ?? throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE)),
            FileSystemInformationClass.FileInternalInformation => await OutputResponseAsync(BuildFileInternalInformation(fileHandleId)),
            FileSystemInformationClass.FileStreamInformation => await HandleFileStreamInfoAsync(fileHandleId),
            FileSystemInformationClass.SecurityInformation => await HandleSecurityInfoAsync(fileHandleId),
            _ => new QueryInfoResponse(SmbStatus.STATUS_NOT_SUPPORTED),
        };
    }

    private FileInternalInformation BuildFileInternalInformation(SmbFileHandleId fileHandleId)
    {
        var fileHandle = _fileHandles.RequireSmbFileHandle(fileHandleId);
        return BuildFileInternalInformation(fileHandle);
    }

    private FileInternalInformation BuildFileInternalInformation(SmbFileHandle fileHandle)
    {
        // Here the id is derived from the handle itself. The all-information path derives it from
        // the node identity instead.
        var fileId = _fileIds.FromFileHandle(fileHandle);
        return new FileInternalInformation { FileId = fileId };
    }

    /// <summary>
    /// The root check runs before the null-identity check, so the root always gets the synthetic
    /// record. A null identity returns null, which HandleAsync reports as an invalid handle.
    /// </summary>
    private async Task<IFileSystemInformation?> BuildFileAllInformationAsync(SmbFileHandleId fileHandleId)
    {
        var fileHandle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        if (fileHandle.FileNodeIdentity == _fileMetadata.GetRootFileNodeIdentity())
        {
            return BuildRootFileAllInformation();
        }

        if (fileHandle.FileNodeIdentity == null)
        {
#pragma warning disable CS8603 // Possible null reference return.
            return null;
#pragma warning restore CS8603 // Possible null reference return.
        }

        return await BuildFileAllInformationAsync(fileHandle, fileHandle.FileNodeIdentity);
    }

    private async Task<FileAllInformation?> BuildFileAllInformationAsync(SmbFileHandle fileHandle, IFileNodeIdentity fileNodeIdentity)
    {
        // If no node exists for the identity, the method returns null, which also ends as
        // STATUS_INVALID_HANDLE.
        var fileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(fileNodeIdentity);
        if (fileNode == null)
        {
            return null;
        }

        var createdAtFileTime = fileNode.CreatedAtFileTime();
        var updatedAtFileTime = fileNode.LastModifiedFileTime();
        var fileId = _fileIds.FromFileNodeIdentity(fileNodeIdentity);

        // For a handle opened on an extended attribute, the size is the attribute value's length,
        // or 0 if the attribute is absent. For example, a 12-byte value reports 12 for both
        // AllocationSize and EndOfFile.
        var allocationSize = fileNode.FileSize;

        if (fileHandle.Attribute != null)
        {
            allocationSize = (ulong)((await _extendedAttributes.TryGetXAttrAsync(fileHandle.Attribute.FilePath, fileHandle.Attribute.AttributeName))?.Length ?? 0);
        }

        // Only creation and last-modified times are available, so change, access and write times
        // all use the modified time. Allocation size and end of file are always equal.
        return new FileAllInformation
        {
            BasicInformation = new FileBasicInformation
            {
                FileAttributes = fileNode.IsDirectory ? FileAttributes.FILE_ATTRIBUTE_DIRECTORY : FileAttributes.FILE_ATTRIBUTE_NORMAL,
                CreationTime = createdAtFileTime,
                ChangeTime = updatedAtFileTime,
                LastAccessTime = updatedAtFileTime,
                LastWriteTime = updatedAtFileTime,
            },
            StandardInformation = new FileStandardInformation
            {
                AllocationSize = allocationSize,
                EndOfFile = allocationSize,
                NumberOfLinks = 0,
                DeletePending = false,
                Directory = fileNode.IsDirectory,
            },
            InternalInformation = new FileInternalInformation
            {
                FileId = fileId,
            },
            EaInformation = new FileEaInformation
            {
                EaSize = 0,
            },
            AccessInformation = new FileAccessInformation
            {
                AccessFlags = 0,
            },
            PositionInformation = new FilePositionInformation
            {
                CurrentByteOffset = 0,
            },
            ModeInformation = new FileModeInformation
            {
                Mode = FileMode.NONE,
            },
            AlignmentInformation = new FileAlignmentInformation
            {
                AlignmentRequirement = AlignmentRequirement.FILE_BYTE_ALIGNMENT,
            },
            NameInformation = new FileNameInformation
            {
                FileName = SmbPath.FileName(fileHandle.HandlePath) ?? "",
            },
        };
    }

    /// <summary>
    /// The timestamps come from the time source at call time, truncated to milliseconds, so
    /// repeated queries can report different times for the root.
    /// </summary>
    private FileAllInformation BuildRootFileAllInformation()
    {
        var fileTime = _timeSource.Now().TruncateToMillis().ToFileTimeUlong();
        return new FileAllInformation
        {
            BasicInformation = new FileBasicInformation
            {
                FileAttributes = FileAttributes.FILE_ATTRIBUTE_DIRECTORY,
                ChangeTime = fileTime,
                CreationTime = fileTime,
                LastAccessTime = fileTime,
                LastWriteTime = fileTime,
            },
            StandardInformation = new FileStandardInformation
            {
                AllocationSize = 0,
                EndOfFile = 0,
                NumberOfLinks = 0,
                DeletePending = false,
                Directory = true,
            },
            InternalInformation = new FileInternalInformation
            {
                FileId = FileId.ForRoot,
            },
            EaInformation = new FileEaInformation
            {
                EaSize = 0,
            },
            AccessInformation = new FileAccessInformation
            {
                AccessFlags = 0,
            },
            PositionInformation = new FilePositionInformation
            {
                CurrentByteOffset = 0,
            },
            ModeInformation = new FileModeInformation
            {
                Mode = FileMode.NONE,
            },
            AlignmentInformation = new FileAlignmentInformation
            {
                AlignmentRequirement = AlignmentRequirement.FILE_BYTE_ALIGNMENT,
            },
            NameInformation = new FileNameInformation
            {
                FileName = "",
            },
        };
    }

    /// <summary>
    /// The result is always a success response. Failures surface only as exceptions thrown by the
    /// handle lookup or by the entry builder.
    /// </summary>
    private async Task<ISmbCommandResponse> HandleFileStreamInfoAsync(SmbFileHandleId fileHandleId)
    {
        var fileHandle = _fileHandles.RequireSmbFileHandle(fileHandleId);

        var entries = await GetFileStreamEntriesAsync(fileHandle);

        var output = new FileStreamInformation
        {
            Entries = entries,
        };

        return new QueryInfoResponse(SmbStatus.STATUS_SUCCESS) { Output = output };
    }

    /// <summary>
    /// The stream list depends on the handle. An attribute handle gets only the attribute with its
    /// name, or an empty list. A handle with no node identity gets all attributes. A file gets its
    /// unnamed main stream followed by all attributes. A directory gets the attributes only. An
    /// identity whose node is missing throws STATUS_INVALID_HANDLE.
    /// </summary>
    private async Task<FileStreamInformation.Entry[]> GetFileStreamEntriesAsync(SmbFileHandle handle)
    {
        // Attributes are fetched by the handle path before any branch, even when only one of them
        // is returned.
        var allEAs = await _extendedAttributes.GetEntriesByPathAsync(handle.HandlePath);

        // Convert attributes to entries
        var attributeEntries = allEAs.Select(kvp => new FileStreamInformation.Entry(kvp));

        // If handle specifies a specific attribute, only return that one
        if (handle.Attribute != null)
        {
            // Names are compared exactly, so a handle whose attribute has no stored entry yields
            // an empty array.
            return [.. attributeEntries.Where(it => it.Name == handle.Attribute.AttributeName)];
        }

        if (handle.FileNodeIdentity == null)
        {
            // No file node - only return attributes
            return [.. attributeEntries];
        }

        var fileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(handle.FileNodeIdentity);
        if (fileNode != null)
        {
            if (!fileNode.IsDirectory)
            {
                // The main stream comes first, with an empty name and the node's file size.
                var entries = new List<FileStreamInformation.Entry>
                {
                    // Add the main file stream (empty name for the file itself)
                    new("", fileNode.FileSize)
                };
                // For files, include both main stream and attributes
                entries.AddRange(attributeEntries);
                return [.. entries];
            }
            else
            {
                // For directories, list the available attributes
                return [.. attributeEntries];
            }
        }
        else
        {
            // The handle points at an identity that no longer resolves to a node, so the query is
            // rejected.
            throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
        }
    }

    /// <summary>
    /// Both the handle and the requested security attributes are ignored. Every call returns a
    /// descriptor with no control flags, owner, group, SACL or DACL.
    /// </summary>
    private Task<ISmbCommandResponse> HandleSecurityInfoAsync(SmbFileHandleId fileHandleId)
    {
        var output = new SecurityDescriptor
        {
            Control = SecurityDescriptorControl.NONE,
            OwnerSid = null,
            GroupSid = null,
            Sacl = null,
            Dacl = null,
        };
        return Task.FromResult<ISmbCommandResponse>(new QueryInfoResponse(SmbStatus.STATUS_SUCCESS) { Output = output });
    }

    /// <summary>
    /// Wraps already-built information in a completed task with success status, so every switch arm
    /// in HandleAsync can be awaited the same way.
    /// </summary>
    private static Task<ISmbCommandResponse> OutputResponseAsync(IFileSystemInformation output)
    {
        return Task.FromResult<ISmbCommandResponse>(new QueryInfoResponse(SmbStatus.STATUS_SUCCESS) { Output = output });
    }
}
