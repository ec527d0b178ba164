using System.Buffers;

namespace SmbFileSystem.FileSystem;

public interface IByteArrayAllocator
{
    byte[] Allocate(int size);
    void Return(byte[] array);
}

/// <summary>
/// Response buffers from a pool of arrays up to <c>maxSize</c> bytes; larger ones (big READ responses) are allocated
/// outside the pool, and the pool drops them on return.
/// </summary>
public class ByteArrayPoolAllocator(int maxSize) : IByteArrayAllocator
{
    /// <summary>
    /// Keeps at most 50 arrays per size bucket. Rent can return an array longer than asked for, so
    /// callers must track the requested size, not array.Length.
    /// </summary>
    private readonly ArrayPool<byte> _pool = ArrayPool<byte>.Create(maxSize, 50);

    public byte[] Allocate(int size) => _pool.Rent(size);

    public void Return(byte[] array) => _pool.Return(array);
}
