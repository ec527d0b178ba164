/*
 * Declares a single-method contract that returns a string identifier on each NextId call.
 */
#nullable enable
namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IPhoenixIdProvider
{
    string NextId();
}
