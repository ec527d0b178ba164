/*
 * Signals use of a disposed in-memory chunk; ThrowIf throws it only when its condition is true.
 */
namespace FileSystemDataGateway.Memory;

public sealed class InMemoryChunkDisposedException : ObjectDisposedException {
    public InMemoryChunkDisposedException() : base("InMemoryChunk") {
    }

    [System.Diagnostics.StackTraceHidden]
    public static void ThrowIf([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(true)] bool condition) {
        if (condition)
            throw new InMemoryChunkDisposedException();
    }
}
