using System.Runtime.CompilerServices;

namespace SmbFileSystem.BinarySupport;

public static class ByteAlignment
{
    /// <param name="length">Length of the bytes in question.</param>
    /// <param name="alignment">Alignment boundary in bytes.</param>
    /// <returns>The amount of padding required to pad <paramref name="length"/> to the given <paramref name="alignment"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Padding(int length, int alignment)
    {
        // The outer modulo turns a full block of padding into zero when the length is already
        // aligned. For example, with alignment 8, length 30 needs 2 and length 32 needs 0. An
        // alignment of zero throws DivideByZeroException.
        return (alignment - (length % alignment)) % alignment;
    }

    /// <param name="length">Length of the bytes in question.</param>
    /// <param name="alignment">Alignment boundary in bytes.</param>
    /// <returns>The amount of padding required to pad <paramref name="length"/> to the given <paramref name="alignment"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Padding(uint length, int alignment)
    {
        return (uint)Padding((int)length, alignment);
    }
}
