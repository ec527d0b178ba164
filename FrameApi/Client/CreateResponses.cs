/*
 * Records for the request and response bodies of file-creation, metadata and share-link calls. The
 * internal records with a Json suffix match raw payloads with separate source and original asset
 * update fields. The public records instead carry a FrameAsset or VersionStackUpdates.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FrameApi.Client;

internal record CreateFileResponseJson
{
  public required string AssetId { get; init; }

  public required string Url { get; init; }

  public required string ExpiresAt { get; init; }

  public required string ContentType { get; init; }

  public required SourceAssetUpdates SourceAsset { get; init; }

  /// <summary>
  /// Required.Default lets Newtonsoft accept JSON where this member is missing or null, so the
  /// nullable value can stay unset.
  /// </summary>
  [JsonProperty(Required = Required.Default)]
  public required OriginalAssetUpdates? OriginalAsset { get; init; }
}

public record CreateFileResponse
{
  public required FrameAsset Asset { get; init; }

  public required string Url { get; init; }

  public required string ExpiresAt { get; init; }

  public required string ContentType { get; init; }
}

internal record CreateFileMultipartResponseJson
{
  public required string AssetId { get; init; }

  public required string ContentType { get; init; }

  /// <summary>
  /// Nullable here, unlike the single-upload response above, where the source asset is
  /// non-nullable.
  /// </summary>
  public required SourceAssetUpdates? SourceAsset { get; init; }

  [JsonProperty(Required = Required.Default)]
  public required OriginalAssetUpdates? OriginalAsset { get; init; }
}

public record CreateFileMultipartResponse
{
  public required string AssetId { get; init; }

  public required string ContentType { get; init; }

  public required VersionStackUpdates Updates { get; init; }
}

internal record CreateOpaqueMetadataResponseJson
{
  public required AssetJson Data { get; init; }
}

internal static partial class ExternalApiModels
{
internal record CreateShareLinkRequest
{
  /// <summary>
  /// System.Text.Json writes these names in camelCase.
  /// </summary>
  [JsonPropertyName("assetIds")]
  public required string[] AssetIds { get; init; }
}
}

public record CreateShareLinkResponse
{
  [JsonPropertyName("shareId")]
  public required string ShareId { get; init; }
}
