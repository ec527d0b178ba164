/*
 * Pairs a drive with the id of an asset within it.
 */
namespace ServiceApi;

public record OpenFileOrFolderMessageBody {
    public required DriveMessageBody Drive { get; init; }
    public required string AssetId { get; init; }
}
