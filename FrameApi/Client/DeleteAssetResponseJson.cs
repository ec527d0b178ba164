/*
 * Delete response wrapper whose Data holds an AssetJson value.
 */
namespace FrameApi.Client;

internal record DeleteAssetResponseJson
{
    public required AssetJson Data { get; init; }
}
