/*
 * Delegate type that returns an InMemoryChunk handle when invoked.
 */
namespace FileSystemDataGateway.Memory;

public sealed partial class InMemoryChunk
{
    public delegate InMemoryChunk GetReferenceFn();
}
