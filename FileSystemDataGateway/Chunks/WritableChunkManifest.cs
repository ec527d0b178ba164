/*
 * Holds a file's ordered chunk keys as an immutable list, with Count tracking its length. Every
 * change returns a new manifest, or the same instance when nothing would change, so shared copies
 * are never altered. GetRange slices out the keys that belong to one part, while Padded and
 * Truncate grow the list with empty keys or cut it to a given chunk count.
 */
using System.Collections.Immutable;
using FileSystemDataGateway.Parts;

namespace FileSystemDataGateway.Chunks;

public record WritableChunkManifest
{
	public static readonly string EmptyChunkId = string.Empty;

	public readonly ImmutableList<ChunkKey> ChunkKeys;

	public readonly int Count;

	private WritableChunkManifest(
		ImmutableList<ChunkKey> chunkKeys,
		int count
	)
	{
		ChunkKeys = chunkKeys;
		Count = count;
	}

	/// <summary>
	/// Starts at the file-wide index of the part's first chunk and takes the part's expected chunk
	/// count, clipped to the keys present. For example, with Count 10, a start of 8 and 4 expected
	/// chunks, it returns keys 8 and 9.
	/// </summary>
	public ChunkKey[] GetRange(IPartMath partMath, PartKey partKey)
	{
		var fileStartIndex = partMath.GetChunkIndexInFile(partKey.PartIndex, 0);
		var expectedChunkCount = partMath.GetChunkCount(partKey.PartIndex);
		var rangeCount = Math.Min(Count - fileStartIndex, expectedChunkCount);
		return ChunkKeys.GetRange(fileStartIndex, rangeCount).ToArray();
	}

	public static WritableChunkManifest Empty()
	{
		return new WritableChunkManifest(ImmutableList.Create<ChunkKey>(), 0);
	}

	public static WritableChunkManifest Initialize(ImmutableList<ChunkKey> chunkKeys)
	{
		return new WritableChunkManifest(chunkKeys, chunkKeys.Count);
	}

	public WritableChunkManifest Add(ChunkKey chunkKey)
	{
		return new WritableChunkManifest(ChunkKeys.Add(chunkKey), Count + 1);
	}

	public WritableChunkManifest AddRange(IEnumerable<ChunkKey> chunkKeys)
	{
		var chunks = chunkKeys.ToList();
		return new WritableChunkManifest(ChunkKeys.AddRange(chunks), Count + chunks.Count);
	}

	public WritableChunkManifest ReplaceAt(int index, ChunkKey chunkKey)
	{
		// Returns the same instance when the key is unchanged, so no new manifest is built.
		if (ChunkKeys[index] == chunkKey)
			return this;

		var chunkKeys = ChunkKeys.RemoveAt(index).Insert(index, chunkKey);
		return new WritableChunkManifest(chunkKeys, Count);
	}

	public WritableChunkManifest Padded(int chunkCount)
	{
		var count = chunkCount - Count;

		if (count <= 0)
			return this;

		// Each added key is empty at its own file index; padding Count 3 to 5 adds EmptyAt(3) and
		// EmptyAt(4).
		var newChunks = Enumerable.Range(Count, count).Select(i => ChunkKey.EmptyAt((ulong)i));
		var paddedChunks = ChunkKeys.AddRange(newChunks);
		return new WritableChunkManifest(paddedChunks, chunkCount);
	}

	private WritableChunkManifest TruncateDown(int size)
	{
		if (size >= Count)
			return this;

		var truncatedChunks = ChunkKeys.GetRange(0, size);
		return new WritableChunkManifest(truncatedChunks, size);
	}

	/// <summary>
	/// Size is a chunk count: an equal size keeps this manifest, a larger one pads with empty keys,
	/// and a smaller one keeps only the first size keys.
	/// </summary>
	public WritableChunkManifest Truncate(int size)
	{
		if (size == Count)
			return this;

		if (size > Count)
			return Padded(size);

		return TruncateDown(size);
	}

	public override string ToString()
	{
		return $"[{string.Join(',', ChunkKeys)}]";
	}
}
