using FrameApi.Client;
using Newtonsoft.Json;

namespace FrameApi;

/// <summary>
/// The moved/renamed/created asset as the API returns it: either the asset alone or its whole version stack.
/// </summary>
public record SourceAssetUpdates
{
    [JsonProperty(Required = Required.Default)]
    public AssetJson? UpdatedAsset { get; init; }

    [JsonProperty(Required = Required.Default)]
    public List<AssetJson>? UpdatedVersionStack { get; init; }

    public AssetAddress? ToAssetAddress()
    {
        // Prefers UpdatedAsset, otherwise the first version stack entry. Returns null when both
        // are missing or when the account or project id is absent.
        var asset = UpdatedAsset ?? UpdatedVersionStack?.FirstOrDefault();
        if (asset?.AccountId == null || asset.ProjectId == null) return null;
        return new AssetAddress(asset.AccountId, asset.ProjectId, asset.ParentFolderId, asset.Id);
    }
}

/// <summary>
/// The asset that was replaced (made a version of, or deleted) by the operation.
/// </summary>
public record OriginalAssetUpdates
{
    public required AssetJson UpdatedAsset { get; init; }
}
