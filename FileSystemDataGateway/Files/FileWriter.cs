/*
 * Writes a byte range into a file, or changes its size, by editing the file's chunk manifest: an
 * ordered list of chunk keys that tie the file's content to stored parts. Both public methods
 * check the handle and the node first. They then call UpdateFileNodeAsync with the current size
 * and manifest to get the content identity, build a manifest if none was given, and pad it to the
 * chunk count required. Part-level work goes to IPartWriter, and the chunk keys it returns are
 * merged back into the manifest. A second UpdateFileNodeAsync then stores the new size and
 * manifest. IPartMath maps byte offsets to parts and chunk indexes, and ChunkConfig supplies the
 * chunk size and chunk counts.
 */
using System.Collections.Immutable;
using FileSystemSupport;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.Parts;
using FrameApi;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Files;

public class FileWriter
{
    private readonly ILogger<FileWriter> _logger;
    private readonly IPartWriter _partWriter;
    private readonly IPartMath _partMath;
    /// <summary>
    /// Its MaxByteSize divides byte offsets into chunk indexes, which must stay within int range
    /// because the manifest is indexed by int.
    /// </summary>
    private readonly ChunkConfig _chunkConfig;

    public FileWriter(
        ILogger<FileWriter> logger,
        IPartWriter partWriter,
        IPartMath partMath,
        ChunkConfig chunkConfig)
    {
        _logger = logger;
        _partWriter = partWriter;
        _partMath = partMath;
        _chunkConfig = chunkConfig;
    }

    /// <summary>
    /// Writes length bytes starting at offset. A failed handle, a missing parent or an oversized
    /// offset gives a non-success result without throwing. On success BytesTransferred equals
    /// length. With a zero length the loop is skipped, but both node updates still run.
    /// </summary>
    public async Task<WriteResult> WriteAsync(
        IHardFileHandle fileHandle,
        FileNode fileNode,
        WritableChunkManifest? manifest,
        CancellablePointer cancellablePointer,
        ulong offset,
        int length)
    {
        try
        {
            if (fileHandle.IsFailed)
            {
                _logger.LogError("Failed to write to {fileHandleId}, write cannot be persisted.", fileHandle.FileHandleId);
                return new WriteResult
                {
                    Status = WriteStatus.FileHandleInFailedState,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            // The parent identity is required because every UpdateFileNodeAsync call locates the
            // node by parent and file name.
            if (fileNode.ParentFileNodeIdentity == null)
            {
                _logger.LogError("Failed to write to {fileHandleId}, expected parent file node ID to not be null.", fileHandle.FileHandleId);
                return new WriteResult
                {
                    Status = WriteStatus.FileHandleInFailedState,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            // Rejects offsets whose chunk index would not fit in an int. For example, if
            // MaxByteSize were 1024, an offset of 3000 gives chunk index 2.
            if (offset/(ulong)_chunkConfig.MaxByteSize > int.MaxValue)
            {
                _logger.LogError("Failed to write to {filePath} {fileHandleId}, offset is too large: {offset}.",
                    fileHandle.PathWhenOpened, fileHandle.FileHandleId, offset);

                return new WriteResult
                {
                    Status = WriteStatus.NotSupported,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            // Sends the unchanged size and the incoming manifest. The FileNodeIdentity in the
            // result, not fileNode's own identity, is then used to build every PartKey below.
            var assetContentOperationResult =
                await fileHandle.UpdateFileNodeAsync(
                    fileNode.ParentFileNodeIdentity,
                    fileNode.FileName,
                    new FileNodeUpdatesRequest()
                    {
                        FileSize = fileNode.FileSize,
                        ChunkManifest = manifest
                    });
            
            var assetContentUpdates = assetContentOperationResult.AssetContentUpdates;

            // With no manifest, one key is made per chunk of the current size. Each key uses
            // fileNode's identity and has a null part id, so no chunk starts with a stored part.
            if (manifest == null)
            {
                var totalChunksRequired = _chunkConfig.ChunksNeededToStore(fileNode.FileSize);
                var chunks = Enumerable.Range(0, totalChunksRequired)
                    .Select(i => new ChunkKey(fileNode.FileNodeIdentity, (ulong)i, null))
                    .ToImmutableList();
                var newManifest = WritableChunkManifest.Initialize(chunks);
                manifest = newManifest;
            }

            // A write that begins past the end first extends the size to offset, so the padding
            // below also covers the gap between the old end and the write.
            var updatedFileSize = fileNode.FileSize;
            if (offset > fileNode.FileSize)
            {
                updatedFileSize = offset;
            }

            var totalRequired = _chunkConfig.ChunksNeededToStore(updatedFileSize);
            manifest = manifest.Padded(totalRequired);

            var bytesProcessed = 0;

            // Each pass writes at most the remainder of one part. For example, if part math
            // returns byteOffsetIntoPart 50 and partSizeToUpload 100, and 120 bytes remain, the
            // first pass writes 50 bytes. The next pass starts at offset+50 with 70 remaining.
            while (bytesProcessed < length)
            {
                var (partIndex, byteOffsetIntoPart, partSizeToUpload) = _partMath.GetByteOffsetIntoPart(offset + (ulong) bytesProcessed);
                // Index of the part's first chunk. The manifest key at that index supplies the
                // existing part id, or null when the part lies beyond the manifest.
                var partStartChunkIndex = _partMath.GetChunkIndexInFile(partIndex, 0);
                
                var remainingLength = length - bytesProcessed;
                
                
                var lengthToWrite = Math.Min(partSizeToUpload - byteOffsetIntoPart, remainingLength);
                
                var partKey = new PartKey(assetContentUpdates.FileNodeIdentity, partIndex);

                var existingPartId = partStartChunkIndex < manifest.Count ? manifest.ChunkKeys[partStartChunkIndex].PartId : null;
                
                // Along with the part offset and length, bytesProcessed is passed so the part
                // writer knows how far into this write the piece begins.
                var writeResult = await _partWriter.WriteAsync(fileHandle, partKey, manifest, existingPartId, cancellablePointer, bytesProcessed, byteOffsetIntoPart, lengthToWrite);

                // Merges returned keys by chunk index: keys within the manifest replace the entry
                // at that index, and any others are appended.
                foreach (var chunkKey in writeResult.ChunkKeys)
                {
                    if (chunkKey.ChunkIndex < (ulong)manifest.Count)
                    {
                        manifest = manifest.ReplaceAt((int)chunkKey.ChunkIndex, chunkKey);
                    }
                    else
                    {
                        manifest = manifest.Add(chunkKey);
                    }
                }

                bytesProcessed += lengthToWrite;
            }

            // The final size is the larger of the padded size and the end of the write. The
            // manifest is cut to the chunk count for that size, dropping any trailing keys added
            // while merging.
            var updatedSize = Math.Max(updatedFileSize, offset + (ulong)length);
            manifest = manifest.Truncate(_chunkConfig.ChunksNeededToStore(updatedSize));

            // Persists the new size and manifest. The returned node takes its size, identity and
            // modification time from this result, not from the local values.
            var updateFileNodeOperationResult = await fileHandle.UpdateFileNodeAsync(fileNode.ParentFileNodeIdentity, fileNode.FileName,
                new FileNodeUpdatesRequest
                {
                    FileSize = updatedSize,
                    ChunkManifest = manifest
                });
            

            var updates = updateFileNodeOperationResult.AssetContentUpdates;

            return new WriteResult
            {
                Status = WriteStatus.Success,
                BytesTransferred = length,
                FileNode = fileNode with
                {
                    FileSize = updates.FileSize,
                    LastModifiedAt = updateFileNodeOperationResult.LastModifiedAt,
                    FileNodeIdentity = updates.FileNodeIdentity
                }
            };
        }
        catch (Exception e)
        {
            // Marks the handle failed before rethrowing, so the caller still sees the exception.
            // Later calls that find IsFailed set stop early. A proxy authentication failure is
            // recorded separately from other write errors.
            _logger.LogError(e, "Failed to write chunk for file {FileName}", fileHandle.PathWhenOpened);
            var failedState = e is ProxyAuthenticationException
                ? FileSystemErrorType.ProxyAuthError
                : FileSystemErrorType.WriteError;
            await fileHandle.SetFailedAsync(failedState);
            throw;
        }
    }
    
    
    /// <summary>
    /// Sets the file size to size. Unlike WriteAsync, the size limit is checked before the
    /// failed-handle check. An unchanged size returns success without calling the store. Growing
    /// changes only the recorded size. Shrinking trims the part that holds the new end and then
    /// cuts the manifest.
    /// </summary>
    public async Task<WriteResult> TruncateAsync(
        IHardFileHandle fileHandle,
        FileNode fileNode,
        WritableChunkManifest? manifest,
        ulong size)
    {
        try
        {
            // Chunk index of the byte at size. It is checked against int range here and then
            // reused below as a manifest index.
            var maxChunkIndex = size / (ulong)_chunkConfig.MaxByteSize;
            if (maxChunkIndex > int.MaxValue)
            {
                _logger.LogError("Failed to Truncate {filePath} {fileHandleId}, size is too large: {offset}.",
                    fileHandle.PathWhenOpened, fileHandle.FileHandleId, size);

                return new WriteResult
                {
                    Status = WriteStatus.NotSupported,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            if (fileHandle.IsFailed)
            {
                _logger.LogError("Failed to truncate {fileHandleId}, truncate cannot be persisted.", fileHandle.FileHandleId);
                return new WriteResult
                {
                    Status = WriteStatus.FileHandleInFailedState,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            // An equal size returns success even when the parent identity is null, because that
            // check comes after this one.
            if (fileNode.FileSize == size)
            {
                return new WriteResult
                {
                    Status = WriteStatus.Success,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            if (fileNode.ParentFileNodeIdentity == null)
            {
                _logger.LogError("Failed to truncate {fileHandleId}, expected parent file node ID to not be null.", fileHandle.FileHandleId);
                return new WriteResult
                {
                    Status = WriteStatus.FileHandleInFailedState,
                    FileNode = fileNode,
                    BytesTransferred = 0
                };
            }

            // Growth sends only FileSize. The manifest is neither padded nor sent, and no part is
            // written.
            if (fileNode.FileSize < size)
            {
                var growOperationResult = await fileHandle.UpdateFileNodeAsync(
                    fileNode.ParentFileNodeIdentity!,
                    fileNode.FileName,
                    new FileNodeUpdatesRequest()
                    {
                        FileSize = size
                    });

                var growUpdates = growOperationResult.AssetContentUpdates;

                return new WriteResult
                {
                    Status = WriteStatus.Success,
                    FileNode = fileNode with
                    {
                        FileSize = growUpdates.FileSize,
                        LastModifiedAt = growOperationResult.LastModifiedAt,
                        FileNodeIdentity = growUpdates.FileNodeIdentity
                    },
                    BytesTransferred = 0
                };
            }

            // Same first update as in WriteAsync. Its FileNodeIdentity is used for the part key
            // below.
            var oldAssetContentOperationResult = await fileHandle.UpdateFileNodeAsync(
                    fileNode.ParentFileNodeIdentity!,
                    fileNode.FileName,
                    new FileNodeUpdatesRequest()
                    {
                        FileSize = fileNode.FileSize,
                        ChunkManifest = manifest
                    });
            
            var assetContentUpdates = oldAssetContentOperationResult.AssetContentUpdates;

            // As in WriteAsync, a missing manifest is built from the old size with null part ids.
            if (manifest == null)
            {
                var totalChunksRequired = _chunkConfig.ChunksNeededToStore(fileNode.FileSize);
                var chunks = Enumerable.Range(0, totalChunksRequired)
                    .Select(i => new ChunkKey(fileNode.FileNodeIdentity, (ulong)i, null))
                    .ToImmutableList();
                var newManifest = WritableChunkManifest.Initialize(chunks);
                manifest = newManifest;
            }
            
            var totalRequired = _chunkConfig.ChunksNeededToStore(size);
            manifest = manifest.Padded(totalRequired);

            // Locates the part containing the new end and the offset within it. The part writer
            // truncates that part at this offset.
            var (partIndexForByteOffset, byteOffsetIntoPart, _) = _partMath.GetByteOffsetIntoPart(size);
            var partKey = new PartKey(assetContentUpdates.FileNodeIdentity, partIndexForByteOffset);
            var partIndexForMaxChunkSize = (int)maxChunkIndex;
            
            // The existing part id is read at chunk index size/MaxByteSize, or is null if that
            // index is past the manifest.
            var existingPartId = partIndexForMaxChunkSize < manifest.Count ? manifest.ChunkKeys[partIndexForMaxChunkSize].PartId : null;

            
            var writeResult = await _partWriter.TruncateAsync(fileHandle, partKey, manifest, existingPartId,
                byteOffsetIntoPart);

            // The manifest is cut to the new chunk count before merging. Returned keys within
            // range replace their entries, keys outside it are ignored, and nothing is appended.
            manifest = manifest.Truncate(totalRequired);
            
            foreach (var chunkKey in writeResult.ChunkKeys)
            {
                if (chunkKey.ChunkIndex < (ulong)manifest.Count)
                {
                    manifest = manifest.ReplaceAt((int)chunkKey.ChunkIndex, chunkKey);
                }
            }
                
            // Persists the reduced size and the cut manifest. The returned node is refreshed from
            // this result, as in WriteAsync.
            var updateFileNodeOperationResult = await fileHandle.UpdateFileNodeAsync(fileNode.ParentFileNodeIdentity!, fileNode.FileName,
                new FileNodeUpdatesRequest()
                    {
                        FileSize = size,
                        ChunkManifest = manifest
                    });
            
            var updates = updateFileNodeOperationResult.AssetContentUpdates;

            return new WriteResult
            {
                Status = WriteStatus.Success,
                FileNode = fileNode with
                {
                    FileSize = updates.FileSize,
                    LastModifiedAt = updateFileNodeOperationResult.LastModifiedAt,
                    FileNodeIdentity = updates.FileNodeIdentity
                },
                BytesTransferred = 0
            };
        }
        catch (Exception e)
        {
            // Same failure handling as in WriteAsync: log the error, record it on the handle, then
            // rethrow.
            _logger.LogError(e, "Failed to truncate {fileHandleId}, truncate cannot be persisted.", fileHandle.FileHandleId);
            var failedState = e is ProxyAuthenticationException
                ? FileSystemErrorType.ProxyAuthError
                : FileSystemErrorType.WriteError;
            await fileHandle.SetFailedAsync(failedState);
            throw;
        }
    }
}
