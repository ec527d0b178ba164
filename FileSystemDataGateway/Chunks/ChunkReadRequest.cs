/*
 * Copies one chunk-sized window of content into a native buffer owned by the caller. ReadFrom
 * copies what the source chunk actually holds and zero-fills the rest of the requested length.
 * ReadFromEmptyContent zero-fills the whole length for chunks that have no content.
 */
using FileSystemDataGateway.Memory;
using FileSystemSupport;
using static System.Runtime.InteropServices.NativeMemory;

namespace FileSystemDataGateway.Chunks;

public record ChunkReadRequest
{
    public required ChunkKey Key { get; init; }

    /// <summary>
    /// The offsets and the length have private getters, so only this record's own read methods
    /// consume them.
    /// </summary>
    public required int SourceOffset { private get; init; }

    public required int SourceLength { private get; init; }

    public required CancellablePointer DestinationPointer { get; init; }

    public required int DestinationOffset { private get; init; }

    // Should perform two operations:
    // - Read from source to indicated destination at offset
    // - Clear out rest of destination
    public unsafe void ReadFrom(InMemoryChunk source)
    {
        DestinationPointer.WithPointer(destination =>
        {
            var destinationWithOffset = destination + DestinationOffset;

            // This is the number of bytes the source can supply, bounded to the range 0 to
            // SourceLength. For example, source length 100, SourceOffset 80 and SourceLength 50
            // give 20 bytes copied and 30 cleared, and an offset past the end gives 0 copied and
            // all 50 cleared.
            var sourceRelativeLength = Math.Clamp(source.Length - SourceOffset, 0, SourceLength);
            if (sourceRelativeLength > 0)
            {
                source.WriteToDestination(SourceOffset, destinationWithOffset, sourceRelativeLength);
            }

            var lengthRequiringClear = SourceLength - sourceRelativeLength;
            if (lengthRequiringClear > 0)
            {
                var destinationToClear = destinationWithOffset + sourceRelativeLength;
                Clear((void*)destinationToClear, (nuint)lengthRequiringClear);
            }
        });
    }

    // Should perform one operations:
    // - Clear out destination
    public unsafe void ReadFromEmptyContent()
    {
        // A zero length returns before the destination pointer is ever acquired.
        if (SourceLength is 0)
        {
            return;
        }

        DestinationPointer.WithPointer(destination =>
        {
            var destinationToClear = destination + DestinationOffset;
            Clear((void*)destinationToClear, (nuint)SourceLength);
        });
    }
}
