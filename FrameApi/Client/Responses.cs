/*
 * Records that Newtonsoft.Json fills from Frame.io API replies: single assets, download links,
 * paged asset lists, projects and version stacks, with lowercase property names matching the JSON.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace FrameApi.Client;

public record GetAssetResponse
{
    public required AssetJson data { get; init; }
}

public record AssetDownloadUrl
{
    public required string Url { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

public record GetAssetListResponse
{
    public required List<AssetJson> data { get; init; }

    /// <summary>
    /// Required.Default lets the JSON omit links or set it to null, so code reading it must check
    /// for null.
    /// </summary>
    [JsonProperty(Required = Required.Default)]
    public PageInfo? links { get; init; }

    public record PageInfo
    {
        /// <summary>
        /// When next is absent, this page gives no link to a further page.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string? next { get; init; }
    }
}

public record GetProjectResponse
{
    public required string ProjectId { get; init; }
    public required string Name { get; init; }
    public required Asset RootAsset { get; init; }

    public record Asset
    {
        public required string Id { get; init; }
        /// <summary>
        /// Kept as the raw JSON string, unlike ExpiresAt, which is parsed into a DateTimeOffset.
        /// </summary>
        public required string UpdatedAt { get; init; }
    }
}

#region Version Stack

public record GetVersionStackResponse
{
    public required List<AssetJson> data { get; init; }

    [JsonProperty(Required = Required.Default)]
    public PageInfo? links { get; init; }

    public record PageInfo
    {
        [JsonProperty(Required = Required.Default)]
        public string? next { get; init; }
    }
}

#endregion
