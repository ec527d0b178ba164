namespace FrameApi.Client;

internal record SetLastModifiedAtRequest
{
    public required string LastModifiedAt { get; init; }
}
