/*
 * Writes values into a span supplied by the caller, always in little-endian order. Each method
 * returns the part of the span after the bytes it wrote, so a buffer can be filled field by field
 * by chaining calls: buffer.AsSpan().WriteUInt32(a).WriteUInt64(b) fills the first 12 bytes. A
 * span that is too short for the value makes the call throw.
 */
using SmbFileSystem.FileSystemControlCodes;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace SmbFileSystem.BinarySupport;

public static class SpanBinaryExtensions
{
    public static Span<byte> WriteUInt16(this Span<byte> span, ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(span, value);
        return span[sizeof(ushort)..];
    }

    public static Span<byte> WriteUInt32(this Span<byte> span, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(span, value);
        return span[sizeof(uint)..];
    }

    public static Span<byte> WriteUInt64(this Span<byte> span, ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(span, value);
        return span[sizeof(ulong)..];
    }

    public static Span<byte> WriteFileId(this Span<byte> span, FileId fileId)
    {
        // These are the same eight bytes WriteUInt64 would write, taken from the FileId's Value.
        BinaryPrimitives.WriteUInt64LittleEndian(span, fileId.Value);
        return span[sizeof(ulong)..];
    }

    public static Span<byte> WriteByte(this Span<byte> span, byte value)
    {
        span[0] = value;
        return span[1..];
    }

    public static Span<byte> WriteUInt128(this Span<byte> span, UInt128 value)
    {
        BinaryPrimitives.WriteUInt128LittleEndian(span, value);
        return span[16..];
    }

    public static Span<byte> WriteBytes(this Span<byte> span, ReadOnlyMemory<byte> value)
    {
        // The memory is first copied to a temporary array and then into span. The returned span
        // skips value.Length bytes.
        value.ToArray().CopyTo(span);
        return span[value.Length..];
    }

    public static Span<byte> WriteBytes(this Span<byte> span, byte[] value)
    {
        value.CopyTo(span);
        return span[value.Length..];
    }
}
