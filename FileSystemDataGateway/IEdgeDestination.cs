/*
 * Declares no members, so it serves only as a type marker.
 */
namespace FileSystemDataGateway;

public interface IEdgeDestination
{
}
