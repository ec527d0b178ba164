/*
 * Request bodies: one file path for a frame URL, and path arrays for sharing and pre-caching.
 */
namespace ServiceApi.IPC;

public record FrameUrlRequest
{
    public required string FilePath { get; init; }
}

public record ShareUrlRequest
{
    public required string[] Paths { get; init; }
}

public record PreCachePathsRequest
{
    public required string[] Paths { get; init; }
}
