/*
 * Applies writes, truncations and padding to a single part of a file, retrying each operation up
 * to five times. Every attempt first obtains a part through GetWritablePartAsync, which reuses the
 * caller's existing part when it is still usable and otherwise asks the repository to create one
 * seeded with that part's chunk keys from the manifest. The optional checkpoint is awaited after
 * the part is obtained and before it is changed. A false result from the part's Try method, or an
 * InMemoryChunkDisposedException, starts the next attempt with a freshly obtained part. Success
 * returns the part id and its chunk keys, and five failures end in a plain Exception.
 */
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Parts;
using FileSystemSupport;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public record WriteResult
{
	public required string PartId { get; init; }
	public required IEnumerable<ChunkKey> ChunkKeys { get; init; }
}

public class PartWriter(
	IWritablePartRepository writablePartRepo,
	IChunkReaderRepository chunkReaderRepo,
	IPartMath partMath,
	ILogger<PartWriter> logger,
	Concurrency.CheckpointTask? createNewPartWithPaddingAsyncCheckpoint = null
) : IPartWriter
{
	/// <summary>
	/// Shared by all three operations; a refused change and a disposed-chunk exception each use up
	/// one attempt.
	/// </summary>
	private const int MaxAttempts = 5;

	public async Task<WriteResult> WriteAsync(
		IHardFileHandle? fileHandle,
		PartKey partKey,
		WritableChunkManifest existingManifest,
		string? existingPartId,
		CancellablePointer cancellablePointer,
		int sourceOffset,
		int destinationOffset,
		int length
	)
	{
		// Read once so that the log message and the final exception name the same file node.
		var fileNodeId = partKey.FileNodeIdentity.FileNodeId;
		for (var attempt = 0; attempt < MaxAttempts; attempt++)
		{
			try
			{
				// Fetched again on every attempt, so a retry works on whatever part the repository
				// yields now rather than on the part that just failed.
				var writablePart = await GetWritablePartAsync(fileHandle, partKey, existingManifest, existingPartId);

				if (createNewPartWithPaddingAsyncCheckpoint is not null)
				{
					await createNewPartWithPaddingAsyncCheckpoint.CheckInAsync();
				}

				if (
					!writablePart.TryWrite(
						cancellablePointer,
						sourceOffset,
						destinationOffset,
						length
					)
				)
				{
					// A refused write is retried without logging, unlike the disposed-chunk case
					// below.
					continue;
				}

				return new WriteResult
				{
					PartId = writablePart.PartId,
					ChunkKeys = writablePart.GetChunkKeys(),
				};
			}
			catch (InMemoryChunkDisposedException)
			{
				logger.LogDebug(
					"InMemoryChunk was disposed when writing to file node {}, retrying (attempt {} of {})",
					fileNodeId,
					attempt + 1,
					MaxAttempts
				);
			}
		}

		// Reached only after all five attempts were refused or hit a disposed chunk; any other
		// exception has already propagated from inside the loop.
		throw new Exception($"Failed to write to file node {fileNodeId}");
	}

	public async Task<WriteResult> TruncateAsync(
		IHardFileHandle? fileHandle,
		PartKey partKey,
		WritableChunkManifest existingManifest,
		string? existingPartId,
		int size
	)
	{
		for (var attempt = 0; attempt < MaxAttempts; attempt++)
		{
			try
			{
				var writablePart = await GetWritablePartAsync(
					fileHandle,
					partKey,
					existingManifest,
					existingPartId
				);

				if (createNewPartWithPaddingAsyncCheckpoint is not null)
				{
					await createNewPartWithPaddingAsyncCheckpoint.CheckInAsync();
				}

				if (
					!writablePart.TryTruncate(
						size
					)
				)
				{
					continue;
				}

				return new WriteResult
				{
					PartId = writablePart.PartId,
					ChunkKeys = writablePart.GetChunkKeys(),
				};
			}
			catch (InMemoryChunkDisposedException)
			{
				logger.LogDebug(
					"InMemoryChunk was disposed when truncating file node {}, retrying (attempt {} of {})",
					partKey.FileNodeIdentity.FileNodeId,
					attempt + 1,
					MaxAttempts
				);
			}
		}

		throw new Exception(
			$"Failed to truncate file node {partKey.FileNodeIdentity.FileNodeId}"
		);
	}

	public async Task<WriteResult> CreateNewPartWithPaddingAsync(
		WritableChunkManifest existingManifest,
		PartKey partKey,
		string? existingPartId,
		int newSize
	)
	{
		for (var attempt = 0; attempt < MaxAttempts; attempt++)
		{
			try
			{
				// No file handle is passed here, unlike in write and truncate, so a part created
				// on this path is created without one.
				var writablePartWithPadding = await GetWritablePartAsync(
					null,
					partKey,
					existingManifest,
					existingPartId
				);

				if (createNewPartWithPaddingAsyncCheckpoint is not null)
				{
					await createNewPartWithPaddingAsyncCheckpoint.CheckInAsync();
				}

				if (
					!writablePartWithPadding.TryApplyPadding(
						newSize
					)
				)
				{
					continue;
				}

				return new WriteResult
				{
					PartId = writablePartWithPadding.PartId,
					ChunkKeys = writablePartWithPadding.GetChunkKeys(),
				};
			}
			catch (InMemoryChunkDisposedException)
			{
				logger.LogDebug(
					"InMemoryChunk was disposed when zero padding file node {}, retrying (attempt {} of {})",
					partKey.FileNodeIdentity.FileNodeId,
					attempt + 1,
					MaxAttempts
				);
			}
		}

		throw new Exception(
			$"Failed to apply padding to file node {partKey.FileNodeIdentity.FileNodeId}"
		);
	}

	private async Task<WritablePart> GetWritablePartAsync(
		IHardFileHandle? fileHandle,
		PartKey partKey,
		WritableChunkManifest existingManifest,
		string? existingPartId
	)
	{
		// Reuse needs all five conditions: an id was given, the repository still holds that part,
		// it is writable, it has a file handle, and that handle's file node version is still
		// active. Failing any one leads to creating a new part.
		if (
			existingPartId != null
			&& writablePartRepo.TryGetPart(existingPartId, out var part)
			&& part.IsWritable
			&& part.FileHandle is { } partFileHandle
			&& partFileHandle.IsFileNodeVersionActive()
		)
		{
			return part;
		}

		// The new part starts from the manifest keys that fall inside this part's chunk range, and
		// reads chunk contents through the chunk reader repository.
		var range = existingManifest.GetRange(partMath, partKey);
		return await writablePartRepo.CreateAsync(
			fileHandle,
			partKey,
			range,
			new ChunkReader(chunkReaderRepo.GetChunkAsync)
		);
	}
}
