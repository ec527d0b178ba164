/*
 * Pairs a file node id with the path it had when opened.
 */
namespace FileSystemDataGateway.ResumableUploads;

public record UploadIntent
{
    public required string PathWhenOpened { get; init; }

    public required string FileNodeId { get; init; }
}
