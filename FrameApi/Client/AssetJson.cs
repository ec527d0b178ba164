using System.Text;
using Newtonsoft.Json;

namespace FrameApi.Client;

public partial record AssetJson
{
    [JsonProperty(Required = Required.Default)]
    public string? AccountId { get; init; }

    [JsonProperty(Required = Required.Default)]
    public string? ProjectId { get; init; }

    /// <param name="parentFolderId">The folder the asset was listed in; the JSON's parent when not given.</param>
    public FrameAsset ToFrameAsset(string? parentFolderId = null)
    {
        // CreatedAt and UpdatedAt are parsed unconditionally, so a null or malformed value throws.
        // The other dates may be null, and a null Size becomes 0.
        return new FrameAsset
        {
            Id = Id,
            ParentFolderId = parentFolderId ?? ParentFolderId,
            // `/` becomes `:` because Windows does not support `/`; NFC to match the server's form.
            Name = Name.Replace('/', ':').Normalize(NormalizationForm.FormC),
            Type = FrameAssetTypes.Parse(Type),
            Size = Size ?? 0,
            CreatedAt = DateTimeOffset.Parse(CreatedAt),
            LastModifiedAt = LastModifiedAt != null ? DateTimeOffset.Parse(LastModifiedAt) : null,
            UpdatedAt = DateTimeOffset.Parse(UpdatedAt),
            DeletedAt = DeletedAt != null ? DateTimeOffset.Parse(DeletedAt) : null,
            Status = Status,
            OpaqueMetadata = OpaqueMetadataWrapper.Deserialize(OpaqueMetadata)
        };
    }
}

public record SourceAssetWithoutVersionStack
{
    public required AssetJson UpdatedAsset { get; init; }
}

internal record CreateAssetRequest
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? OriginalAssetId { get; init; }
    public bool? OriginalAssetIdIsZeroBytes { get; init; }
    public string? OpaqueMetadata { get; init; }
}

/// <summary>
/// Byte range of a part copy source; <see cref="End"/> is exclusive.
/// </summary>
public record CopySourceRange
{
    public required long Start { get; init; }
    public required long End { get; init; }

    /// <summary>Parses the API's inclusive <c>bytes=S-E</c> form.</summary>
    public static CopySourceRange? Parse(string? value)
    {
        if (value == null) return null;
        var bounds = value.Replace("bytes=", "").Split('-');
        // Example: "bytes=0-99" gives Start 0 and End 100. A value without '-' throws
        // IndexOutOfRangeException, and non-numeric bounds throw FormatException.
        return new CopySourceRange { Start = long.Parse(bounds[0]), End = long.Parse(bounds[1]) + 1 };
    }
}
