/*
 * Shared contract for open handles of both kinds. HandlePath gives a symlink handle's target path
 * and any other handle's path at opening.
 */
namespace FileSystemDataGateway.FileHandles;

public interface IFileHandle
{
    IFileHandleDestination Destination { get; }
    string FileHandleId { get; }
    string PathWhenOpened { get; set; }
    string HandlePath => this is SymlinkFileHandle symlinkFileHandle ? symlinkFileHandle.Destination.TargetPath : PathWhenOpened;
    bool IsOpen { get; }

    Task CloseAsync();
    
    FileHandleAttributeData? AttributeData { get; init; }
}

public record FileHandleAttributeData
{
    public required string AttributeName { get; init; }
    public required string FilePath { get; init; }
}
