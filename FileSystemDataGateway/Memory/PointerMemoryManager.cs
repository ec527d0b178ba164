/*
 * Exposes a raw pointer and length as Memory<byte> through GetSpan without owning that memory:
 * disposing frees nothing, and pinning throws NotSupportedException.
 */
using System.Buffers;

namespace FileSystemDataGateway.Memory;

internal class PointerMemoryManager : MemoryManager<byte>
{
    private readonly unsafe void* _pointer;
    private readonly int _length;

    internal unsafe PointerMemoryManager(void* pointer, int length)
    {
        _pointer = pointer;
        _length = length;
    }

    protected override void Dispose(bool disposing)
    {
    }

    unsafe public override Span<byte> GetSpan() => new Span<byte>(_pointer, _length);

    public override MemoryHandle Pin(int elementIndex = 0) => throw new NotSupportedException();

    public override void Unpin()
    {
    }
}
