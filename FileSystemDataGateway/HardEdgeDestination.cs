/*
 * Destination that refers to a node by its identity instead of by a path.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway;

public record HardEdgeDestination : IEdgeDestination
{
    public required IFileNodeIdentity FileNodeIdentity { get; init; }
}
