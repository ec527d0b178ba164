using Newtonsoft.Json;

namespace FrameApi.Client;

/// <summary>
/// Required.Default lets Newtonsoft accept a response without OriginalAsset, which then stays null.
/// </summary>
internal record RenameAssetResponseJson
{
    /// <summary>
    /// The asset record of the renamed asset
    /// </summary>
    public required SourceAssetUpdates SourceAsset { get; init; }

    /// <summary>
    /// Information about the original asset after the asset rename operation
    /// </summary>
    [JsonProperty(Required = Required.Default)]
    public required OriginalAssetUpdates OriginalAsset { get; init; }
}
