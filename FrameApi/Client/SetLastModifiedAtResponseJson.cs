/*
 * Response shape whose Data property holds one asset JSON record.
 */
namespace FrameApi.Client;

internal record SetLastModifiedAtResponseJson
{
    public required AssetJson Data { get; init; }
}
