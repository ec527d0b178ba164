/*
 * Serves directory-listing requests. Parse decodes the request's fixed fields and its UTF-16
 * search pattern, and HandleAsync answers with FileIdBothDirectoryInformation-class entries built
 * as AppleFileDirectoryInformation records. Listing state lives on the SMB file handle: the first
 * call stores the unfiltered child list on the handle, and a byte offset records how far earlier
 * calls got, so repeated calls page through the directory until an empty page yields
 * STATUS_NO_MORE_FILES. Each page is sized by adding up per-entry byte sizes against the client's
 * output buffer length. Hard-edge entries are then fetched as metadata nodes in one batch, while
 * symlink entries are described from their path, with extended attributes supplying the xattr
 * flag, resource fork length and Finder info.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileSystemDataGateway;
using FileSystemDataGateway.Metadata;
using Prelude;
using SmbFileSystem.AppleSmbExtensions;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.FileSystemControlCodes.FsControlOutput;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands
{
    public class QueryDirectory(
        IFileMetadata fileMetadata,
        ISmbFileHandlesRepository fileHandles,
        IFileIdsRepository fileIds,
        IExtendedAttributesRepository extendedAttributes
    ) : IQueryDirectory, ISmbCommandParse<QueryDirectoryRequest>
    {
        /// <summary>
        /// Reads fixed offsets of the request body: class at byte 2, flags at 3, FileIndex at 4,
        /// handle id at 8, pattern byte length at 26 and output buffer length at 28. The pattern
        /// starts at 32; a length of 10 reads bytes 32 to 41 as five UTF-16 characters.
        /// </summary>
        public QueryDirectoryRequest Parse(ReadOnlyMemory<byte> requestPayload)
        {
            var requestSpan = requestPayload.Span;

            const int HeaderSize = 32;

            var fileNameLength = BinaryPrimitives.ReadUInt16LittleEndian(requestSpan[26..]);
            // Span.Slice throws if the declared name length runs past the end of the payload.
            var fileNamePatternBytes = requestSpan.Slice(HeaderSize, fileNameLength).ToArray();
            var fileNamePatternChars = Encoding.Unicode.GetChars(fileNamePatternBytes);

            return new QueryDirectoryRequest
            {
                FileInformationClass = (QueryDirectoryFileInformationClass)requestSpan[2],
                Flags = (QueryDirectoryFlags)requestSpan[3],
                FileIndex = BinaryPrimitives.ReadUInt32LittleEndian(requestSpan[4..]),
                FileHandleId = SmbFileHandleId.FromBytes(requestSpan[8..]),
                OutputBufferLength = BinaryPrimitives.ReadUInt32LittleEndian(requestSpan[28..]),
                FileNamePattern = SmbSpecialCharactersEncoding.DecodeCharacters(fileNamePatternChars),
            };
        }

        public async Task<QueryDirectoryResponse> HandleAsync(
            SmbCommandContext ctx,
            QueryDirectoryRequest request
        )
        {
            // Any other information class is refused before the handle is even looked up.
            if (
                request.FileInformationClass
                != QueryDirectoryFileInformationClass.FileIdBothDirectoryInformation
            )
            {
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
            }

            // A handle id carried by the command context takes precedence over the one in the
            // request body.
            var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
            var fileHandle = fileHandles.RequireSmbFileHandle(fileHandleId);

            // Clearing both fields makes the next listing be fetched anew and start at byte 0;
            // reassigning fileHandle lets GetPagingOffset read the zeroed offset.
            if (request.ShouldResetOffset)
            {
                fileHandle = fileHandles.Update(fileHandle, it => it with { QueryDirectoryOffset = 0, MemoizedFileNodes = null });
            }

            if (
                fileHandle.FileNodeIdentity
                is not IFileNodeIdentity parentFileNodeIdentity
            )
            {
                throw new SmbException(SmbStatus.STATUS_INVALID_HANDLE);
            }

            // This path uses the pattern as an exact name for FindInDirectoryAsync, with no
            // wildcard matching, and neither reads nor advances the stored offset or the memoized
            // list.
            if (request.ShouldReturnSingleEntry)
            {
                var singleFileInfo = await FetchSingleFileInfoAsync(
                    fileHandle,
                    parentFileNodeIdentity,
                    request.FileNamePattern,
                    ctx.CancellationToken,
                    hasNext: false
                );

                return singleFileInfo is null
                    ? new(SmbStatus.STATUS_NO_MORE_FILES, [])
                    : new(SmbStatus.STATUS_SUCCESS, [singleFileInfo]);
            }

            // The stored list is reused on later calls; a fresh fetch runs with a default token,
            // so the context's cancellation token does not stop it.
            var fileNodesAndEdges =
                fileHandle.MemoizedFileNodes
                ?? await ((Func<Task<IReadOnlyList<FileNode>>>)(async () =>
                {
                    var fetchedFileNodes = await fileMetadata.ListDirectoryChildrenAsync(
                        parentFileNodeIdentity,
                        token: default
                    );
                    // Reassigning the captured fileHandle keeps the local copy in step with the
                    // stored handle, so the final offset Update starts from the version that
                    // carries the memoized list.
                    fileHandle = fileHandles.Update(
                        fileHandle,
                        it => it with { MemoizedFileNodes = fetchedFileNodes }
                    );
                    return fetchedFileNodes;
                }))();

            // Filtering runs on every call over the unfiltered stored list;
            // MatchesSimpleExpression handles * and ? and ignores case by default, while an empty
            // pattern or "*" keeps every child.
            if (request.FileNamePattern is not ("" or "*"))
                fileNodesAndEdges = [.. fileNodesAndEdges.Where(it => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(request.FileNamePattern, it.FileName))];

            if (request.OutputBufferLength > int.MaxValue)
            {
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
            }

            // The offset counts bytes of entry sizes, not entries.
            var offset = GetPagingOffset(fileHandle, request);

            var maxPageSize = (int)request.OutputBufferLength;
            var fileInfosPage = await TryBuildPageOfInfosAsync(
                fileHandle,
                fileNodesAndEdges,
                offset,
                maxPageSize
            );

            // A null page means even the first remaining entry is larger than the client's buffer.
            if (fileInfosPage is null)
            {
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
            }

            var fileInfos = fileInfosPage.Items.ToArray();
            // An empty page happens when the offset is already past the last entry or the pattern
            // matched nothing.
            var statusCode = fileInfos.Length == 0
                ? SmbStatus.STATUS_NO_MORE_FILES
                : SmbStatus.STATUS_SUCCESS;

            // With FileIndex paging, the stored offset stays untouched. Otherwise it advances by
            // the bytes just returned, e.g. from 0 to 216 after a 216-byte page.
            if (!request.ShouldUseFileIndex)
            {
                fileHandles.Update(
                    fileHandle,
                    it =>
                        it with
                        {
                            QueryDirectoryOffset = offset + fileInfosPage.ByteSize,
                        }
                );
            }
            return new(statusCode, fileInfos);
        }

        /// <summary>
        /// Looks up one child by name and builds its entry directly from the found node, so no
        /// batch lookup is needed; a missing name or an edge that is neither hard nor symlink gives
        /// null.
        /// </summary>
        private async Task<IFileSystemDirectoryInformation?> FetchSingleFileInfoAsync(
            SmbFileHandle fileHandle,
            IFileNodeIdentity parentFileNodeIdentity,
            string fileName,
            CancellationToken token,
            bool hasNext = true
        )
        {
            var fileNode = await fileMetadata.FindInDirectoryAsync(
                parentFileNodeIdentity,
                fileName,
                token
            );
            if (fileNode is null)
            {
                return null;
            }

            var edge = fileNode.EdgeDestination;
            var fileNameBytes = Encoding.Unicode.GetBytes(fileNode.FileName);
            switch (edge)
            {
                case HardEdgeDestination:
                    return TryBuildHardFileInfo(fileNameBytes, fileNode, hasNext);
                case SymLinkEdgeDestination sle:
                    return await BuildSymlinkFileInfoAsync(
                        fileHandle,
                        fileNode.FileName,
                        fileNameBytes,
                        sle,
                        hasNext
                    );
                default:
                    return null;
            }
        }

        /// <summary>
        /// The FileIndex range check applies even when the stored offset will be used instead.
        /// </summary>
        private static int GetPagingOffset(SmbFileHandle fileHandle, QueryDirectoryRequest request)
        {
            if (request.FileIndex > int.MaxValue)
            {
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
            }

            return request.ShouldUseFileIndex ? (int)request.FileIndex : fileHandle.QueryDirectoryOffset;
        }

        /// <summary>
        /// Skips entries whose cumulative size lies before offset, collects those that fit in
        /// maxPageSize, batch-fetches their nodes and builds their entries.
        /// </summary>
        private async Task<FileInfoPage?> TryBuildPageOfInfosAsync(
            SmbFileHandle fileHandle,
            IReadOnlyList<FileNode> fileNamesAndEdges,
            int offset,
            int maxPageSize
        )
        {
            var runningOffset = 0L;

            var pageByteSize = 0;
            var fileNamesAndEdgesPage = new List<(FileNode, byte[])>();
            // With entry sizes 104, 112 and 120 and offset 216, the first two are skipped (running
            // total 104, then 216) and the third starts the page; an offset of 150 also lands on
            // the third, since a partly passed entry counts as skipped.
            foreach (var it in fileNamesAndEdges)
            {
                var fileNameBytes = Encoding.Unicode.GetBytes(it.FileName);
                var itByteSize = (int)
                    AppleFileDirectoryInformation.ByteSize(fileNameBytes);
                if (runningOffset < offset)
                {
                    runningOffset += itByteSize;
                    continue;
                }

                var nextByteSize = pageByteSize + itByteSize;
                // Returning null instead of an empty page lets HandleAsync tell a too-small buffer
                // apart from the end of the listing.
                if (pageByteSize == 0 && nextByteSize > maxPageSize)
                    /* BUF_OVERFLOW test (the client supplied buffer is smaller than the size of one file information entry for the current directory. */
                    return null;

                // Stops at the first entry that does not fit, even if a later, shorter one would.
                if (nextByteSize > maxPageSize)
                    break;
                fileNamesAndEdgesPage.Add((it, fileNameBytes));
                pageByteSize += itByteSize;
            }

            // Gathers the identities of hard-edge entries so their nodes come from one
            // TryGetFileNodesAsync call rather than one call per entry.
            var fileNodeIds = fileNamesAndEdgesPage
                .TrySelect(it =>
                    it.Item1.EdgeDestination is HardEdgeDestination hardEdgeDestination
                        ? hardEdgeDestination.FileNodeIdentity
                        : null
                )
                .ToHashSet();
            var fileNodes = await fileMetadata.TryGetFileNodesAsync(fileNodeIds);

            var fileInfosPage = (await fileNamesAndEdgesPage
                .TrySelectAsync(
                    async it =>
                    {
                        var (fileNode, fileNameBytes) = it;
                        return await TryBuildAppleFileInformationAsync(
                            fileHandle,
                            fileNode,
                            fileNameBytes,
                            fileNodes
                        );
                    }
                ))
                .ToList();

            if (fileInfosPage.Count != 0)
            {
                // Only the final entry is marked as having no successor; the builders set HasNext
                // to true by default.
                fileInfosPage.Last().HasNext = false;
            }

            // ByteSize counts every entry admitted in the loop, even ones whose builder produced
            // nothing, so it matches the measure used for skipping on the next call.
            return new FileInfoPage() { Items = fileInfosPage, ByteSize = pageByteSize, };
        }

        /// <summary>
        /// Pairs the built entries with the byte total the next call's offset advances by.
        /// </summary>
        private record FileInfoPage
        {
            public required List<IFileSystemDirectoryInformation> Items { get; init; }
            public required int ByteSize { get; set; }
        }

        /// <summary>
        /// Routes hard edges to the dictionary-based builder and symlinks to the path-based one;
        /// other edge kinds give null.
        /// </summary>
        private Task<IFileSystemDirectoryInformation?> TryBuildAppleFileInformationAsync(SmbFileHandle fileHandle,
            FileNode fileNameAndEdge,
            byte[] fileNameBytes, IDictionary<IFileNodeIdentity, FileNode> fileNodes)
        {
            return fileNameAndEdge.EdgeDestination switch
            {
                HardEdgeDestination it => Task.FromResult(
                    TryBuildHardFileInfo(fileNameBytes, it, fileNodes)
                ),
                SymLinkEdgeDestination sym => BuildSymlinkFileInfoAsync(
                    fileHandle,
                    fileNameAndEdge.FileName,
                    fileNameBytes,
                    sym
                ),
                _ => Task.FromResult<IFileSystemDirectoryInformation?>(null),
            };
        }

        private async Task<IFileSystemDirectoryInformation?> BuildSymlinkFileInfoAsync(
            SmbFileHandle parentHandle,
            string fileName,
            byte[] fileNameBytes,
            SymLinkEdgeDestination destination,
            bool hasNext = true
        )
        {
            // An empty handle path stands for the share root, where the child's name alone is its
            // path.
            var handlePath = parentHandle.HandlePath is ""
                ? fileName
                : SmbPath.Join(parentHandle.HandlePath, fileName);

            // A symlink entry's id comes from its joined path rather than from a node identity.
            var fileId = fileIds.FromPath(handlePath);
            var fileTime = destination.LastModifiedFileTime();
            var resourceForkContents = await extendedAttributes.GetEntriesByPathAsync(handlePath);
            // Only the total matters here: zero total length sets the no-xattr flag.
            var totalXattrLength = resourceForkContents.Values.Sum(it => it.Length);

            // All four timestamps use the link's last-modified time; sizes are zero, and the
            // reparse attribute with the symlink tag marks it as a link.
            return new AppleFileDirectoryInformation
            {
                HasNext = hasNext,
                FileIndex = 0,
                FileName = fileNameBytes,
                FileId = fileId,
                CreationTime = fileTime,
                ChangeTime = fileTime,
                LastAccessTime = fileTime,
                LastWriteTime = fileTime,
                EndOfFile = 0,
                AllocationSize = 0,
                FileAttributes = FileAttributes.FILE_ATTRIBUTE_REPARSE_POINT,
                ReparseTag = ReparseTags.IO_REPARSE_TAG_SYMLINK,
                Flags = totalXattrLength == 0
                    ? AppleReadDirFlags.AAPL_READ_DIR_NO_XATTR
                    : AppleReadDirFlags.NONE,
                ResourceForkLength = 0,
                CompressedFinderInfo = CompressedFinderFileInfo.Blank,
                UnixMode = UnixPermissions.PublicSymlink,
            };
        }

        private IFileSystemDirectoryInformation? TryBuildHardFileInfo(
            byte[] fileNameBytes,
            HardEdgeDestination destination,
            IDictionary<IFileNodeIdentity, FileNode> fileNodes,
            bool hasNext = true
        )
        {
            // A node absent from the batch result or stored as null yields no entry.
            if (!fileNodes.TryGetValue(destination.FileNodeIdentity, out var fileNode)
                || fileNode is null)
            {
                return null;
            }

            return TryBuildHardFileInfo(fileNameBytes, fileNode, hasNext);
        }

        private IFileSystemDirectoryInformation TryBuildHardFileInfo(
            byte[] fileNameBytes,
            FileNode fileNode,
            bool hasNext = true
        )
        {
            // Creation time comes from the node's creation, while change, access and write times
            // all share its last-modified time.
            var fileId = fileIds.FromFileNodeIdentity(fileNode.FileNodeIdentity);
            var createdFileTime = fileNode.CreatedAtFileTime();
            var lastModifiedFileTime = fileNode.LastModifiedFileTime();
            var extendedAttrs = extendedAttributes.GetEntriesByIdentity(
                fileNode.FileNodeIdentity,
                fileNode.ParentFileNodeIdentity
            );
            var extendedAttrTotalLength = extendedAttrs.Values.Sum(it => it.Length);
            // The resource fork length is the length of the "AFP_Resource" attribute, or 0 when it
            // is absent.
            var resourceForkLength = extendedAttrs.TryGetValue(
                "AFP_Resource",
                out var resourceFork
            )
                ? resourceFork.Length
                : 0;

            extendedAttrs.TryGetValue(
                "AFP_AfpInfo",
                out var finderInfoData
            );
            // Finder info is parsed from the "AFP_AfpInfo" attribute using the file or directory
            // layout, and is blank when that attribute is absent.
            ICompressedFinderInfo compressedFinder =
                fileNode switch
                {
                    { IsDirectory: false } => finderInfoData is null
                        ? CompressedFinderFileInfo.Blank
                        : CompressedFinderFileInfo.Parse(finderInfoData),
                    { IsDirectory: true } => finderInfoData is null
                        ? CompressedFinderDirectoryInfo.Blank
                        : CompressedFinderDirectoryInfo.Parse(finderInfoData),
                };

            // End of file and allocation size both report the node's FileSize.
            return new AppleFileDirectoryInformation
            {
                HasNext = hasNext,
                FileIndex = 0,
                FileName = fileNameBytes,
                FileId = fileId,
                CreationTime = createdFileTime,
                ChangeTime = lastModifiedFileTime,
                LastAccessTime = lastModifiedFileTime,
                LastWriteTime = lastModifiedFileTime,
                EndOfFile = fileNode.FileSize,
                AllocationSize = fileNode.FileSize,
                FileAttributes = fileNode.IsDirectory
                    ? FileAttributes.FILE_ATTRIBUTE_DIRECTORY
                    : FileAttributes.FILE_ATTRIBUTE_NORMAL,
                Flags = extendedAttrTotalLength == 0
                    ? AppleReadDirFlags.AAPL_READ_DIR_NO_XATTR
                    : AppleReadDirFlags.NONE,
                ResourceForkLength = (ulong)resourceForkLength,
                CompressedFinderInfo = compressedFinder,
                UnixMode = fileNode.IsDirectory
                    ? UnixPermissions.PublicDirectory
                    : UnixPermissions.PublicFile,
            };
        }
    }
}
