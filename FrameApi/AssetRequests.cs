/*
 * Request records for deleting, renaming and moving assets, setting a last-modified time and
 * creating share links. Each one addresses its target through AssetAddress or ProjectAddress, with
 * required members for what every call needs and nullable ones for optional fields.
 */
namespace FrameApi;

public record DeleteAssetRequest
{
    public required AssetAddress AssetAddress { get; init; }
}

public record RenameAssetRequest
{
    public required AssetAddress AssetAddress { get; init; }
    public required string NewName { get; init; }
    public string? DestinationParentId { get; init; }
    public string? OriginalDestinationAssetId { get; init; }
}

public record MoveAssetRequest
{
    public required AssetAddress AssetAddress { get; init; }
    public required string DestinationParentId { get; init; }
    public string? OriginalDestinationAssetId { get; init; }
    public string? DesiredVersionNameSuffix { get; init; }
    /// <summary>"downloaded" or "uploaded": which network delay metric the move records.</summary>
    public string? MoveSource { get; init; }
}

public record SetLastModifiedAtRequest
{
    public required AssetAddress AssetAddress { get; init; }
    public required DateTimeOffset LastModifiedAt { get; init; }
}

public record CreateShareLinkRequest
{
    public required ProjectAddress ProjectAddress { get; init; }
    /// <summary>
    /// One share link can cover several assets of the same project.
    /// </summary>
    public required string[] AssetIds { get; init; }
}
