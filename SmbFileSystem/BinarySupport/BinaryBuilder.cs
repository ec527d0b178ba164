using SmbFileSystem.FileSystemControlCodes;

namespace SmbFileSystem.BinarySupport;

/// <summary>
/// Provides control over the <term>endian-ness</term> of the binary data being built.
/// </summary>
public class BinaryBuilder
{
    private readonly IBinaryWriter _writer;
    /// <summary>
    /// Every append adds to this list in call order. Build copies it out.
    /// </summary>
    private readonly List<byte> _bytes;

    /// <param name="writer">The <see cref="IBinaryWriter"/> instance that will turn the <see cref="uint">unsigned integers</see> given to this instance into bytes.</param>
    public BinaryBuilder(IBinaryWriter writer)
    {
        _writer = writer;
        _bytes = new List<byte>();
    }

    /// <returns>A <see cref="BinaryBuilder"/> powered by a <see cref="BigEndianWriter"/>.</returns>
    public static BinaryBuilder BigEndian()
    {
        return new BinaryBuilder(BinaryWriter.BigEndian);
    }

    /// <returns>A <see cref="BinaryBuilder"/> powered by a <see cref="LittleEndianWriter"/>.</returns>
    public static BinaryBuilder LittleEndian()
    {
        return new BinaryBuilder(BinaryWriter.LittleEndian);
    }

    /// <param name="value">Value to convert to a byte and append.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with the <paramref name="value"/> appended.</returns>
    public BinaryBuilder AppendByte(byte value)
    {
        // The one-element collection expression appends exactly one byte.
        _bytes.AddRange([value]);
        return this;
    }

    /// <param name="value">Boolean value to convert to to a byte and append.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with the <paramref name="value"/> appended.</returns>
    public BinaryBuilder AppendByte(bool value)
    {
        // True is written as 1 and false as 0.
        _bytes.AddRange([(byte)(value ? 1 : 0)]);
        return this;
    }

    /// <param name="length">Length of the byte array.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with a byte array of length <paramref name="length"/> appended.</returns>
    public BinaryBuilder AppendPadding(int length)
    {
        // A length of zero appends nothing. A negative length makes Enumerable.Repeat throw
        // ArgumentOutOfRangeException.
        _bytes.AddRange(Enumerable.Repeat((byte)0, length));
        return this;
    }

    /// <param name="newBytes">Bytes to append.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with <paramref name="newBytes"/> appended.</returns>
    public BinaryBuilder AppendRawBytes(byte[] newBytes)
    {
        // A null array is skipped instead of throwing, so the output is unchanged.
        if (newBytes != null)
        {
            _bytes.AddRange(newBytes);
        }
        return this;
    }

    /// <param name="newBytes">Bytes to append.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with <paramref name="newBytes"/> appended.</returns>
    public BinaryBuilder AppendRawBytes(ReadOnlySpan<byte> newBytes)
    {
        _bytes.AddRange(newBytes);
        return this;
    }

    /// <param name="newBytes">Bytes to append.</param>
    /// <returns>The <see cref="BinaryBuilder"/> with <paramref name="newBytes"/> appended.</returns>
    public BinaryBuilder AppendRawBytes(ReadOnlyMemory<byte> newBytes)
    {
        _bytes.AddRange(newBytes.Span);
        return this;
    }

    public BinaryBuilder AppendGuid(Guid guid)
    {
        // Guid.ToByteArray has a fixed layout of its own, so the builder's byte order does not
        // apply to it.
        _bytes.AddRange(guid.ToByteArray());
        return this;
    }

    public BinaryBuilder Append16Bits(ushort value)
    {
        // Only multi-byte integers go through the writer, so only they follow the chosen byte
        // order. Bytes and raw arrays are appended as given.
        _bytes.AddRange(_writer.WriteUInt16(value));
        return this;
    }

    public BinaryBuilder Append32Bits(uint value)
    {
        _bytes.AddRange(_writer.WriteUInt32(value));
        return this;
    }

    public BinaryBuilder Append64Bits(ulong value)
    {
        _bytes.AddRange(_writer.WriteUInt64(value));
        return this;
    }

    public BinaryBuilder Append64Bits(FileId fileId)
    {
        _bytes.AddRange(_writer.WriteUInt64(fileId.Value));
        return this;
    }

    public BinaryBuilder Append64Bits(long value)
    {
        _bytes.AddRange(_writer.WriteInt64(value));
        return this;
    }

    public byte[] Build()
    {
        // Returns a new array, so later appends never change a result that was already built.
        return [.. _bytes];
    }
}
