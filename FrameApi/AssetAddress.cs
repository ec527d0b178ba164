/*
 * Value records that name an asset or a project in the API and build the relative path used in
 * requests.
 */
using System.Diagnostics.CodeAnalysis;

namespace FrameApi;

/// <summary>
/// Where an asset lives in the API: account, project and asset id (the parent is informative).
/// </summary>
public record AssetAddress
{
    public required string AccountId { get; init; }
    public required string ProjectId { get; init; }
    public string? ParentId { get; init; }
    public required string AssetId { get; init; }

    /// <summary>
    /// Used with an object initializer, which must set every required member.
    /// </summary>
    public AssetAddress() { }

    /// <summary>
    /// SetsRequiredMembers lets this constructor satisfy the required members without an
    /// initializer.
    /// </summary>
    [SetsRequiredMembers]
    public AssetAddress(string accountId, string projectId, string? parentId, string assetId)
    {
        AccountId = accountId;
        ProjectId = projectId;
        ParentId = parentId;
        AssetId = assetId;
    }

    /// <summary>
    /// ParentId is not part of the path. For example, account a, project p and asset x give
    /// "accounts/a/projects/p/assets/x".
    /// </summary>
    public string ToApiPathSegment() => $"accounts/{AccountId}/projects/{ProjectId}/assets/{AssetId}";
}

public record ProjectAddress
{
    public required string AccountId { get; init; }
    public required string ProjectId { get; init; }

    public string ToApiPathSegment() => $"accounts/{AccountId}/projects/{ProjectId}";
}
