using System.Text.Json.Serialization;

namespace FrameApi.Client;

#region Move asset request types

// DestinationParentId: When a project root folder ID is used to move an asset,
// the new parent folder will be the root folder.
internal static partial class ExternalApiModels
{
internal record MoveAssetRequest
{
    public required string DestinationParentId { get; init; }

    /// <summary>
    /// Left out of the JSON body when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalAssetId { get; init; }
}
}

#endregion

internal record MoveAssetResponseJson
{
    public required SourceAssetUpdates SourceAsset { get; init; }

    /// <summary>
    /// For Newtonsoft.Json this lets the property be missing from a response. The C# required
    /// modifier only affects initializers and System.Text.Json.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Default)]
    public required OriginalAssetUpdates OriginalAsset { get; init; }
}
