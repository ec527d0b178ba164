/*
 * Request body carrying the new last-modified time as a string.
 */
namespace FrameApi.Client;

internal static partial class ExternalApiModels
{
internal record SetLastModifiedAtRequest
{
    public required string LastModifiedAt { get; init; }
}
}
