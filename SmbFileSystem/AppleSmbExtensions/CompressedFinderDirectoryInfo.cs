/*
 * Packs the Finder details of a directory into 16 bytes and reads them back from a 60-byte buffer.
 * Parse takes flags, date added and extended flags from fixed offsets. ToBytes zero-fills the
 * first 8 bytes, where the file variant holds its type and creator.
 */
using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.AppleSmbExtensions;

public record CompressedFinderDirectoryInfo : ICompressedFinderInfo
{
    public static CompressedFinderDirectoryInfo Blank => new()
    {
        FinderFlags = 0,
        FinderDateAdded = 0,
        FinderExtFlags = 0,
    };

    public required ushort FinderFlags { get; init; }
    public required uint FinderDateAdded { get; init; }
    public required ushort FinderExtFlags { get; init; }

    /// <summary>
    /// Layout is 8 zero bytes, 16-bit flags, 32-bit date added, then 16-bit extended flags,
    /// little-endian.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append64Bits(0)
            .Append16Bits(FinderFlags)
            .Append32Bits(FinderDateAdded)
            .Append16Bits(FinderExtFlags)
            .Build();
    }

    public static CompressedFinderDirectoryInfo Parse(byte[] bytes)
    {
        // Any length other than 60 gives an all-zero value rather than an exception.
        if (bytes.Length != 60)
        {
            return Blank;
        }

        var span = new ReadOnlySpan<byte>(bytes);

        // Offsets 24, 36 and 40 in the 60-byte buffer; every byte not read here is ignored.
        var finderFlags = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(24));
        var finderDateAdded = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(36));
        var finderExtFlags = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(40));

        return new CompressedFinderDirectoryInfo
        {
            FinderFlags = finderFlags,
            FinderDateAdded = finderDateAdded,
            FinderExtFlags = finderExtFlags,
        };
    }
}
