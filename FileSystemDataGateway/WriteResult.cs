/*
 * Carries a write's status, its byte count and the file node it touched, and all three must be
 * set.
 */
namespace FileSystemDataGateway;

public record WriteResult
{
    public required WriteStatus  Status           { get; init; }
    public required int          BytesTransferred { get; init; }
    public required FileNode     FileNode         { get; init; }
}
