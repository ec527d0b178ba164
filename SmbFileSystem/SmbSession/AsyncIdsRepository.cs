/*
 * Hands out async ids counting up from one, with calls serialized by a lock on the instance.
 */
using System.Runtime.CompilerServices;

namespace SmbFileSystem.SmbSession;

public class AsyncIdsRepository: IAsyncIdsRepository
{
    private ulong _counter;

    public AsyncIdsRepository(ulong? initialValueForTest = null) => _counter = initialValueForTest ?? 0ul;

    [MethodImpl(MethodImplOptions.Synchronized)]
    public ulong Next()
    {
        _counter++;
        // Past ulong.MaxValue the increment wraps to zero, which is skipped, so zero is never
        // returned.
        if (_counter == 0)
        {
            _counter = 1;
        }
        return _counter;
    }
}
