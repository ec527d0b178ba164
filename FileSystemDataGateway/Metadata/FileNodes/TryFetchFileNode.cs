/*
 * Asynchronously fetches a file node by its identity, with cancellation.
 */
namespace FileSystemDataGateway.Metadata.FileNodes;

public delegate Task<FileNode> TryFetchFileNode(IFileNodeIdentity identity, CancellationToken token);
