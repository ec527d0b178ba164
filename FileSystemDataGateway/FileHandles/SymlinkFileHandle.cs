/*
 * Handle for a symlink that holds only a target path and no change queue. Closing clears IsOpen,
 * runs the callback that removes the handle from the repository, and completes synchronously.
 */
namespace FileSystemDataGateway.FileHandles;

public class SymlinkFileHandle (Action onClose) : IFileHandle
{
    public required SymLinkFileHandleDestination Destination { get; init; }
    IFileHandleDestination IFileHandle.Destination => Destination;
    public required string FileHandleId { get; init; }
    public required string PathWhenOpened { get; set; }
    
    public bool IsOpen { get; private set; } = true;
    public Task CloseAsync()
    {
        IsOpen = false;
        onClose();
        return Task.CompletedTask;
    }

    public FileHandleAttributeData? AttributeData { get; init; }
}

public record SymLinkFileHandleDestination : IFileHandleDestination
{
    public required string TargetPath { get; init; }
}
