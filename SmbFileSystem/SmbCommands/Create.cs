/*
 * Handles the SMB2 CREATE command. Parse turns the raw payload into a CreateRequest, and
 * HandleAsync then dispatches on the attribute name and the create disposition to open, create,
 * overwrite or reconnect a file, directory, symlink or extended attribute. Each branch registers
 * or looks up an SMB handle in the handles repository and returns through one of the BuildResponse
 * overloads. Those overloads fill in timestamps, size and attributes, and answer each recognised
 * create context. HandleAsync then puts the resulting handle id into the command context, sets
 * delete-on-close where asked, and subscribes a granted lease with the lease monitor unless the
 * request was a durable reconnect.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemSupport;
using Microsoft.Extensions.Logging;
using Prelude;
using SmbFileSystem.AppleSmbExtensions;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

/// <summary>
/// Implements parsing and handling for CREATE requests; all state lives in the injected
/// repositories, so one instance can serve many requests.
/// </summary>
public class Create : ISmbCommandParse<CreateRequest>
{
	private readonly ISmbFileHandlesRepository _fileHandlesRepo;
	private readonly IFileIdsRepository _fileIdsRepo;
	private readonly IFileMetadata _fileMetadata;
	private readonly IFileWriter _fileWriter;
	private readonly IExtendedAttributesRepository _extendedAttributesRepo;
	/// <summary>
	/// Receives lease subscriptions after a successful non-reconnect open whose response carries a
	/// lease context.
	/// </summary>
	private readonly ILeaseMonitor _leaseMonitor;
	private readonly ILogger<Create> _logger;

	public Create(
		ISmbFileHandlesRepository fileHandlesRepo,
		IFileIdsRepository fileIdsRepo,
		IFileMetadata fileMetadata,
		IFileWriter fileWriter,
		IExtendedAttributesRepository extendedAttributesRepo,
		ILeaseMonitor leaseMonitor,
		ILogger<Create> logger)
	{
		_fileHandlesRepo = fileHandlesRepo;
		_fileIdsRepo = fileIdsRepo;
		_fileMetadata = fileMetadata;
		_fileWriter = fileWriter;
		_extendedAttributesRepo = extendedAttributesRepo;
		_leaseMonitor = leaseMonitor;
		_logger = logger;
	}

	/// <summary>
	/// Reads the fixed SMB2 CREATE fields at their offsets in the payload, which starts just after
	/// the SMB header. The fields are attributes at 28, disposition at 36, options at 40, name
	/// length at 46, context offset and length at 48 and 52, and the UTF-16 name starting at byte
	/// 56.
	/// </summary>
	public CreateRequest Parse(ReadOnlyMemory<byte> requestPayload)
	{
		var requestSpan = requestPayload.Span;

		var requestedFileAttributes = (FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(requestSpan.Slice(28));
		var createDisposition = (CreateDisposition)BinaryPrimitives.ReadUInt32LittleEndian(requestSpan.Slice(36));
		var createOptions = (CreateOptions)BinaryPrimitives.ReadUInt32LittleEndian(requestSpan.Slice(40));

		var fileNameLength = BinaryPrimitives.ReadUInt16LittleEndian(requestSpan.Slice(46));
		// The name is copied into its own array, so the request does not keep a reference to the
		// payload buffer for it.
		var fileName = requestSpan.Slice(56, fileNameLength).ToArray();

		var createContextOffset = BinaryPrimitives.ReadUInt32LittleEndian(requestSpan.Slice(48));
		var createContextLength = BinaryPrimitives.ReadUInt32LittleEndian(requestSpan.Slice(52));
		// The context offset on the wire is counted from the start of the SMB header, so the
		// header length is subtracted to index into the payload. A zero offset means the request
		// has no contexts, and an empty buffer is parsed instead.
		var createContextsBytes = createContextOffset > 0
			? requestPayload.Slice((int)createContextOffset - SmbHeader.Length, (int)createContextLength)
			: ReadOnlyMemory<byte>.Empty;

		// Splitting happens on the raw characters before special-character decoding, so only the
		// file part is decoded and the attribute name is kept exactly as sent.
		var (decodedName, attributeName) = SplitFileNameFromAttributeName(fileName);
		return new CreateRequest
		{
			FileName = SmbSpecialCharactersEncoding.DecodeCharacters(decodedName),
			AttributeName = attributeName,
			FileAttributes = requestedFileAttributes,
			CreateDisposition = createDisposition,
			CreateOptions = createOptions,
			Contexts = CreateContexts.Parse(createContextsBytes),
		};
	}
	
	/// <summary>
	/// Separates "file:attribute" names. "a.txt:com.x" gives ("a.txt", "com.x"), "a.txt" gives the
	/// whole name and null, "a.txt:" keeps all characters including the colon with a null
	/// attribute, and "a:b:c" throws.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static (char[] FileName, string? AttributeName) SplitFileNameFromAttributeName(byte[] fileNameBytes)
	{
		// Encoding.Unicode is UTF-16 little-endian, the encoding SMB2 uses for names.
		var chars = Encoding.Unicode.GetChars(fileNameBytes);
		var firstColonIndex = Array.IndexOf(chars, ':');
		if (firstColonIndex < 0)
		{
			return (chars, null);
		}
		
		var attributeNameArray = chars[(firstColonIndex + 1)..];
		if (Array.IndexOf(attributeNameArray, ':') >= 0)
		{
			throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL);
		}
		
		return attributeNameArray.Length > 0
			? (chars[..firstColonIndex], new string(attributeNameArray))
			: (chars, null);
	}

	/// <summary>
	/// Applies the name checks first, then routes the request. An attribute name takes priority
	/// over every disposition, and dispositions without a branch, such as supersede, are rejected
	/// as not supported.
	/// </summary>
	public async Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, SmbHeader requestHeader, CreateRequest request)
	{
		if (PathHelper.PathIsTooLong(request.FileName))
		{
			throw new SmbException(SmbStatus.STATUS_NAME_TOO_LONG);
		}

		// Xcode IDE bug: There is smb traffic with CreateDisposition.FILE_OPEN with encoded backslash where apple expects an error
		if (request is not { CreateDisposition: CreateDisposition.FILE_OPEN })
		{
			// Earlier steps already replaced legit backslashes, so any remaining ones respond with STATUS_ACCESS_DENIED
			if (SmbSpecialCharactersEncoding.ContainsEncodedBackslash(request.FileName))
			{
				throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);
			}
		}

		// Each branch either returns a response carrying a handle id or throws an SmbException,
		// which the caller turns into an error status.
		var response = request switch
		{
			{ AttributeName: var attributeName } when attributeName != null => await HandleAttributeAsync(request, attributeName),
			{ CreateDisposition: CreateDisposition.FILE_OPEN } => await OpenExistingFileAsync(request),
			{ CreateDisposition: CreateDisposition.FILE_CREATE } => await CreateFileAsync(request),
			{ CreateDisposition: CreateDisposition.FILE_OPEN_IF } => await OpenOrCreateAsync(request),
			{ CreateDisposition: CreateDisposition.FILE_OVERWRITE } => await OnlyOverwriteAsync(request),
			{ CreateDisposition: CreateDisposition.FILE_OVERWRITE_IF } => await CreateOrOverwriteAsync(request),
			_ => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
		};

		// The context copy carries the new handle id both into the lease subscription and back to
		// the caller through UpdatedContext.
		ctx = ctx with { FileHandleId = response.FileHandleId };
		// Delete-on-close is recorded only on handles for the file itself; opens of an extended
		// attribute ignore the flag.
		if (request.CreateOptions.HasFlag(CreateOptions.FILE_DELETE_ON_CLOSE) && request.AttributeName == null)
			_fileHandlesRepo.Update(_fileHandlesRepo.RequireSmbFileHandle(response.FileHandleId), it => it with { DeleteOnClose = true });
		// A lease is subscribed only for fresh opens; a reconnect response reuses the existing
		// handle, so no new subscription is made.
		if (response.TryFindLeaseResponse(out var leaseResponse) && !response.IsReconnectResponse())
		{
			await _leaseMonitor.SubscribeAsync(ctx, requestHeader, leaseResponse);
		}

		return response with { UpdatedContext = ctx };
	}

	/// <summary>
	/// Opens or creates an extended attribute on an existing file or directory. The base path must
	/// already exist for every disposition. A missing attribute fails for FILE_OPEN and is
	/// otherwise created empty by truncating it to length zero.
	/// </summary>
	private async Task<CreateResponse> HandleAttributeAsync(CreateRequest request, string attributeName)
	{
		var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(request.FileName);
		if (fileNode == null)
		{
			throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
		}
		
		var action = CreateAction.FILE_OPENED;
		var attributes = await _extendedAttributesRepo.GetEntriesByPathAsync(request.FileName);
		var attributeExists = attributes.ContainsKey(attributeName);
		if (!attributeExists && request.CreateDisposition == CreateDisposition.FILE_OPEN)
		{
			throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
		}

		if (!attributeExists)
		{
			action = CreateAction.FILE_CREATED;
			await _extendedAttributesRepo.TruncateXAttrAsync(request.FileName, attributeName, 0);
		}

		// An existing attribute is emptied only for the overwrite dispositions; FILE_OPEN,
		// FILE_CREATE and FILE_OPEN_IF leave its contents as they are and report FILE_OPENED.
		if (attributeExists && request.CreateDisposition is CreateDisposition.FILE_OVERWRITE or CreateDisposition.FILE_OVERWRITE_IF)
		{
			action = CreateAction.FILE_OVERWRITTEN;
			await _extendedAttributesRepo.TruncateXAttrAsync(request.FileName, attributeName, 0);
		}

		// The handle path gets a leading slash and carries the attribute name, which tells later
		// commands that they act on the attribute stream.
		var newHandle = _fileHandlesRepo.CreateForExistingFile(fileNode.FileNodeIdentity, "/" + request.FileName, request.AttributeName);
		var fileAttributes = fileNode.IsDirectory ? FileAttributes.FILE_ATTRIBUTE_DIRECTORY : FileAttributes.FILE_ATTRIBUTE_NORMAL;
		var xattr = await _extendedAttributesRepo.TryGetXAttrAsync(request.FileName, attributeName);
		// Times come from the base file node, while the reported size is the attribute's byte
		// length, or 0 when it cannot be read.
		return BuildResponse(action, newHandle, request, fileNode.CreatedAtFileTime(), fileNode.LastModifiedFileTime(), (ulong?)xattr?.Length ?? 0, fileAttributes);
	}

	/// <summary>
	/// FILE_OPEN_IF opens an existing hard entry or symlink, and falls through to creation when no
	/// node exists at the path.
	/// </summary>
	private async Task<CreateResponse> OpenOrCreateAsync(CreateRequest request)
	{
		var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(request.FileName);
		var fileDestination = fileNode?.EdgeDestination;
		return fileDestination switch
		{
			HardEdgeDestination hardEdgeDestination => await CreateFileHandleForExistingFileAndBuildResponseAsync(CreateAction.FILE_OPENED, hardEdgeDestination, request),
			SymLinkEdgeDestination symlinkDestination => CreateFileHandleForExistingSymlinkAndBuildResponse(CreateAction.FILE_OPENED, symlinkDestination, request),
			null => await CreateFileAsync(request),
			_ => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL),
		};
	}

	/// <summary>
	/// A durable reconnect context is checked before any path lookup, because a reconnect is
	/// resolved by handle id rather than by name.
	/// </summary>
	private async Task<CreateResponse> OpenExistingFileAsync(CreateRequest request)
	{
		if (IsValidReconnectRequest(request, out var reconnectDurableHandleRequest))
		{
			//This a reconnect request
			return await GetDurableFileHandleAndBuildResponseAsync(reconnectDurableHandleRequest, request);
		}

		var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(request.FileName);
		var fileDestination = fileNode?.EdgeDestination;
		return fileDestination switch
		{
			HardEdgeDestination hardEdgeDestination => await CreateFileHandleForExistingFileAndBuildResponseAsync(CreateAction.FILE_OPENED, hardEdgeDestination, request),
			SymLinkEdgeDestination symlinkDestination => CreateFileHandleForExistingSymlinkAndBuildResponse(CreateAction.FILE_OPENED, symlinkDestination, request),
			null => throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE),
			_ => throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL),
		};
	}

	/// <summary>
	/// The empty name is the share root, which cannot be created, so it is refused as access
	/// denied.
	/// </summary>
	private async Task<CreateResponse> CreateFileAsync(CreateRequest request)
	{
		if (request.FileName == "")
		{
			throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);
		}

		// Whether a file or a directory is created depends on GetFileTargetType; a request whose
		// flags select neither is rejected.
		var (operationResult, createdFileNode, createdFileHandle) = GetFileTargetType(request) switch
		{
			FileTargetType.File => await _fileMetadata.TryCreateFileAsync(request.FileName),
			FileTargetType.Directory => await _fileMetadata.TryCreateDirectoryAsync(request.FileName),
			_ => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
		};

		switch (operationResult)
		{
			// Success counts only when both the node and the hard handle came back; a success
			// result with either one missing falls to the default branch and is reported as
			// unsuccessful.
			case MetadataOperationResult.Success when createdFileNode is { } fileNode && createdFileHandle is { } hardFileHandle:
				return CreateFileHandleForNewFileAndBuildResponse(CreateAction.FILE_CREATED, fileNode, hardFileHandle, request);
			case MetadataOperationResult.InvalidPath:
				throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
			case MetadataOperationResult.ParentDirectoryDoesNotExist:
				throw new SmbException(SmbStatus.STATUS_OBJECT_PATH_INVALID);
			case MetadataOperationResult.FileAlreadyExists:
				throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_COLLISION);
			default:
				throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL);
		}
	}

	/// <summary>
	/// FILE_OVERWRITE requires the target to exist and never creates it.
	/// </summary>
	private async Task<CreateResponse> OnlyOverwriteAsync(CreateRequest request)
	{
		if (request.FileName == "")
		{
			throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);
		}
		
		var existing = await _fileMetadata.TryGetFileNodeByPathAsync(request.FileName);
		if (existing == null)
		{
			throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
		}
		return await OverwriteAsync(existing, request);
	}

	/// <summary>
	/// FILE_OVERWRITE_IF creates the target when it is missing and otherwise truncates it to zero
	/// length.
	/// </summary>
	private async Task<CreateResponse> CreateOrOverwriteAsync(CreateRequest request)
	{
		_logger.LogDebug("CreateOrOverwriteAsync name: {FileName}, options: {Options}, disposition: {}", request.FileName, request.CreateOptions.ToString(), request.CreateDisposition.ToString());
		if (request.FileName == "")
		{
			throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);
		}
		
		var existing = await _fileMetadata.TryGetFileNodeByPathAsync(request.FileName);
		if (existing == null)
		{
			return await CreateFileAsync(request);
		}
		return await OverwriteAsync(existing, request);
	}

	/// <summary>
	/// Opens a new handle on the node and truncates it to length 0. The root can never be
	/// overwritten and is reported as a name collision.
	/// </summary>
	private async Task<CreateResponse> OverwriteAsync(FileNode fileNode, CreateRequest request)
	{
		if (fileNode.FileNodeIdentity == _fileMetadata.GetRootFileNodeIdentity())
		{
			throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_COLLISION);
		}

		var newSmbHandle = _fileHandlesRepo.CreateForExistingFile(fileNode.FileNodeIdentity, request.FileName, null);
		var fileHandle = _fileHandlesRepo.RequireHardFileHandle(newSmbHandle.Id);
		var truncateResult = await _fileWriter.TruncateAsync(fileHandle, fileNode, 0);
		// The response uses the node returned by the truncation, so the reported size reflects the
		// emptied file rather than the size it had before.
		return truncateResult.MapSuccess(() => BuildResponse(CreateAction.FILE_OVERWRITTEN, truncateResult.FileNode, newSmbHandle, request));
	}

	/// <summary>
	/// Returns true when the request carries a durable reconnect context; a context whose data is
	/// not a ReconnectDurableHandleRequest throws invalid parameter instead of returning false.
	/// </summary>
	private static bool IsValidReconnectRequest(CreateRequest request, [NotNullWhen(true)] out ReconnectDurableHandleRequest? result)
	{
		if (request.TryFindReconnectRequest(out var reconnectDurableHandleRequest))
		{
			if (reconnectDurableHandleRequest.Data is not ReconnectDurableHandleRequest reconnectRequest)
			{
				throw new SmbException(SmbStatus.STATUS_INVALID_PARAMETER);
			}
			result = reconnectRequest;
			return true;
		}

		result = null;
		return false;
	}

	/// <summary>
	/// Reuses the handle named in the reconnect context instead of opening a new one, after
	/// checking that what it points to still exists. A hard handle is checked by node identity, and
	/// a symlink handle by looking up its target path, which must still resolve to a symlink edge.
	/// </summary>
	private async Task<CreateResponse> GetDurableFileHandleAndBuildResponseAsync(ReconnectDurableHandleRequest reconnectDurableHandleRequest, CreateRequest request)
	{
		var fileHandleId = reconnectDurableHandleRequest.FileHandleId;
		if (!_fileHandlesRepo.TryGetSmbHandle(fileHandleId, out var handle))
		{
			_logger.LogError("Failed to reconnect. File handle does not exist: fh: {}", fileHandleId);
			throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_NOT_FOUND);
		}

		switch (handle.UnderlyingHandle)
		{
			case IHardFileHandle hardFileHandle:
			{
				var fileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(hardFileHandle.FileNodeIdentity);
				if (fileNode == null)
				{
					_logger.LogError("Failed to reconnect. File node from handle does not exist, fn: {} fh: {}", hardFileHandle.FileNodeId, hardFileHandle.FileHandleId);
					throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_NOT_FOUND);
				}
				return BuildResponse(CreateAction.FILE_OPENED, fileNode, handle, request);
			}
			case SymlinkFileHandle symlinkFileHandle:
			{
				var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(symlinkFileHandle.Destination.TargetPath);
				if (fileNode?.EdgeDestination is not SymLinkEdgeDestination symlinkDestination)
				{
					_logger.LogError("Failed to reconnect. Symlink target does not exist: {} fh: {}", symlinkFileHandle.Destination.TargetPath, symlinkFileHandle.FileHandleId);
					throw new SmbException(SmbStatus.STATUS_OBJECT_NAME_NOT_FOUND);
				}
				return BuildResponse(CreateAction.FILE_OPENED, symlinkDestination, handle, request);
			}
			// Only hard and symlink handles can be reconnected; any other handle type is treated
			// as a programming error rather than a protocol status.
			default:
				throw new ArgumentOutOfRangeException(nameof(handle), "Unknown file handle type");
		}
	}

	/// <summary>
	/// The edge destination holds only an identity, so the node is fetched again to get its times
	/// and size, and the open fails if the node vanished between the two lookups.
	/// </summary>
	private async Task<CreateResponse> CreateFileHandleForExistingFileAndBuildResponseAsync(CreateAction action, HardEdgeDestination destination, CreateRequest request)
	{
		var fileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(destination.FileNodeIdentity);
		if (fileNode == null)
		{
			throw new SmbException(SmbStatus.STATUS_NO_SUCH_FILE);
		}

		var newSmbHandle = _fileHandlesRepo.CreateForExistingFile(destination.FileNodeIdentity, "/" + request.FileName, request.AttributeName);
		return BuildResponse(action, fileNode, newSmbHandle, request);
	}

	/// <summary>
	/// Symlinks are opened only when the client asks to open the reparse point itself; following
	/// the link is not supported.
	/// </summary>
	private CreateResponse CreateFileHandleForExistingSymlinkAndBuildResponse(CreateAction action, SymLinkEdgeDestination destination, CreateRequest request)
	{
		if (!request.CreateOptions.HasFlag(CreateOptions.FILE_OPEN_REPARSE_POINT))
		{
			throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
		}

		var symlinkHandle = _fileHandlesRepo.CreateForExistingSymlink(request.FileName);
		return BuildResponse(action, destination, symlinkHandle, request);
	}

	/// <summary>
	/// Wraps the hard handle returned by the create call in a new SMB handle, so no second open of
	/// the new node is needed.
	/// </summary>
	private CreateResponse CreateFileHandleForNewFileAndBuildResponse(CreateAction action, FileNode fileNode, IHardFileHandle fileHandle, CreateRequest request)
	{
		var newSmbHandle = _fileHandlesRepo.CreateFromHardFileHandle(fileHandle);
		return BuildResponse(action, fileNode, newSmbHandle, request);
	}

	/// <summary>
	/// Symlink responses report the last-modified time as both creation and write time, a size of 0
	/// and the reparse-point attribute.
	/// </summary>
	private CreateResponse BuildResponse(CreateAction action, SymLinkEdgeDestination destination, SmbFileHandle fileHandle, CreateRequest request)
	{
		return BuildResponse(action, fileHandle, request,
			destination.LastModifiedFileTime(), destination.LastModifiedFileTime(),
			0, FileAttributes.FILE_ATTRIBUTE_REPARSE_POINT);
	}

	/// <summary>
	/// The root always reports zero timestamps. For other nodes the file size fills both
	/// AllocationSize and EndOfFile, and directories are marked with the directory attribute.
	/// </summary>
	private CreateResponse BuildResponse(CreateAction action, FileNode fileNode, SmbFileHandle fileHandle, CreateRequest request)
	{
		var isRoot = fileNode.FileNodeIdentity == _fileMetadata.GetRootFileNodeIdentity();
		var updatedAtFileTime = isRoot ? 0 : fileNode.LastModifiedFileTime();
		var createdAtFileTime = isRoot ? 0 : fileNode.CreatedAtFileTime();
		var fileSize = fileNode.FileSize;
		var fileAttributes = fileNode.IsDirectory ? FileAttributes.FILE_ATTRIBUTE_DIRECTORY : FileAttributes.FILE_ATTRIBUTE_NORMAL;
		return BuildResponse(action, fileHandle, request, createdAtFileTime, updatedAtFileTime, fileSize, fileAttributes, fileNode.FileNodeId);
	}

	/// <summary>
	/// Builds the final response. The one "updated" time fills LastAccess, LastWrite and Change,
	/// and each request context is passed to HandleCreateContext to produce the matching response
	/// context.
	/// </summary>
	private CreateResponse BuildResponse(CreateAction action, SmbFileHandle fileHandle, CreateRequest request, ulong createdAtFileTime, ulong updatedAtFileTime,
		ulong fileSize, FileAttributes fileAttributes, string? fileNodeId = null)
	{
		var isReconnect = request.TryFindReconnectRequest(out _);
		var responseContexts = request.Contexts.Entries.TrySelect(it => HandleCreateContext(fileHandle, it, isReconnect)).ToImmutableList();
		return new CreateResponse
		{
			CreateAction = action,
			FileHandleId = fileHandle.Id,
			CreationTime = createdAtFileTime,
			LastAccessTime = updatedAtFileTime,
			LastWriteTime = updatedAtFileTime,
			ChangeTime = updatedAtFileTime,
			AllocationSize = fileSize,
			EndOfFile = fileSize,
			FileAttributes = fileAttributes,
			Contexts = new CreateContexts { Entries = responseContexts },
			FileNodeId = fileNodeId,
		};
	}

	/// <summary>
	/// Produces the response context for one request context; names not listed here map to null. A
	/// lease is answered only when its data is a LeaseRequest, and the reconnect flag is passed to
	/// the lease so its answer can differ for reconnects.
	/// </summary>
	private CreateContextEntry? HandleCreateContext(SmbFileHandle fileHandle, CreateContextEntry entry, bool isReconnect)
	{
		return entry?.Name switch
		{
			CreateContextName.SMB2_CREATE_REQUEST_LEASE when entry.Data is LeaseRequest leaseRequest => entry with { Data = leaseRequest.BuildResponse(isReconnect) },
			CreateContextName.SMB2_CREATE_QUERY_ON_DISK_ID => entry with { Data = new QueryOnDiskIdResponse { FileId = _fileIdsRepo.FromFileHandle(fileHandle) } },
			CreateContextName.SMB2_CREATE_QUERY_MAXIMAL_ACCESS_REQUEST => entry with { Data = new QueryMaximalAccessResponse() },
			CreateContextName.SMB2_AAPL_CREATE_CONTEXT => entry with
			{
				Data = new AppleCreateContextResponse
				{
					CommandCode = AppleCommandCode.AAPL_SERVER_QUERY,
					Query = AppleQuery.AAPL_SERVER_CAPS | AppleQuery.AAPL_VOLUME_CAPS,
					ServerCapabilities = AppleClientServerCapabilities.AAPL_SUPPORTS_READ_DIR_ATTR | AppleClientServerCapabilities.AAPL_UNIX_BASED | AppleClientServerCapabilities.AAPL_SUPPORTS_READ_DIR_ATTR_V2,
					VolumeCapabilities = AppleVolumeCapabilities.NONE
				}
			},
			CreateContextName.SMB2_CREATE_DURABLE_HANDLE_REQUEST => entry with { Data = new CreateDurableHandleResponse() },
			CreateContextName.SMB2_CREATE_DURABLE_HANDLE_RECONNECT => entry with { Data = null },
			_ => null
		};
	}

	/// <summary>
	/// Result of classifying a CREATE as file or directory creation; Unsupported makes
	/// CreateFileAsync reject the request.
	/// </summary>
	private enum FileTargetType
	{
		File,
		Directory,
		Unsupported
	}

	/// <summary>
	/// The directory test runs first, so a request carrying both directory and non-directory flags
	/// creates a directory. A request with no matching attribute or option, for example attributes
	/// 0 and no options, is Unsupported.
	/// </summary>
	private static FileTargetType GetFileTargetType(CreateRequest request)
	{
		if (request.FileAttributes.HasFlag(FileAttributes.FILE_ATTRIBUTE_DIRECTORY) || request.CreateOptions.HasFlag(CreateOptions.FILE_DIRECTORY_FILE))
		{
			return FileTargetType.Directory;
		}
		if (request.FileAttributes.HasFlag(FileAttributes.FILE_ATTRIBUTE_NORMAL) || request.CreateOptions.HasFlag(CreateOptions.FILE_NON_DIRECTORY_FILE))
		{
			return FileTargetType.File;
		}
		return FileTargetType.Unsupported;
	}
}
