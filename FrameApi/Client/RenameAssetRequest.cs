/*
 * Request body for renaming an asset; System.Text.Json leaves OriginalAssetId out of the JSON when
 * it is null.
 */
using System.Text.Json.Serialization;

namespace FrameApi.Client;

internal static partial class ExternalApiModels
{
internal record RenameAssetRequest
{
    public required string Name { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalAssetId { get; init; }
}
}
