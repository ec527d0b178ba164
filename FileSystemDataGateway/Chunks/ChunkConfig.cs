namespace FileSystemDataGateway.Chunks;

public record ChunkConfig
{
    /// <summary>
    /// Wait this much time before closing Destination Parts
    /// after there is no activity in the Chunk Channel.
    /// </summary>
    public TimeSpan WritesClosedTimeout { get; init; } = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// Chunk size in bytes; chunk N spans bytes N*MaxByteSize through (N+1)*MaxByteSize-1.
    /// </summary>
    public required int MaxByteSize { get; init; }

    public static ChunkConfig Default { get; } = new()
    {
        MaxByteSize = 5 * 1024 * 1024,
    };
}
