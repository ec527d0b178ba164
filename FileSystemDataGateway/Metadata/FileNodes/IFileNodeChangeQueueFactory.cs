/*
 * Creates a change queue for a file node identity, with optional dispose and association
 * callbacks.
 */
namespace FileSystemDataGateway.Metadata.FileNodes;

public interface IFileNodeChangeQueueFactory
{
    IFileNodeChangeQueue Create(
        IFileNodeIdentity fileNodeIdentity,
        TryFetchFileNode tryFetchFileNode,
        Action<FileNodeChangeQueue>? onDispose = null,
        AssociateFileNodeToChangeQueue? associateFileNodeToChangeQueue = null);
}
