/*
 * Holds the status of a read and how many bytes it moved.
 */
namespace FileSystemDataGateway;

public struct ReadResult
{
    public ReadStatus Status           { get; init; }
    public int        BytesTransferred { get; init; }
}
