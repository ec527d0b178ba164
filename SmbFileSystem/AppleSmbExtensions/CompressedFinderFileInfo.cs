/*
 * Packs the Finder details of a file into 16 bytes and reads them back from a 60-byte buffer. The
 * layout matches the directory variant except that type and creator fill the first 8 bytes. Parse
 * falls back to an all-zero value when the buffer is not exactly 60 bytes long.
 */
using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.AppleSmbExtensions;

public record CompressedFinderFileInfo : ICompressedFinderInfo
{
    public static CompressedFinderFileInfo Blank => new()
    {
        FinderType = 0,
        FinderCreator = 0,
        FinderFlags = 0,
        FinderDateAdded = 0,
        FinderExtFlags = 0,
    };

    public required uint FinderType { get; init; }
    public required uint FinderCreator { get; init; }
    public required ushort FinderFlags { get; init; }
    public required uint FinderDateAdded { get; init; }
    public required ushort FinderExtFlags { get; init; }

    /// <summary>
    /// Layout is 32-bit type, 32-bit creator, 16-bit flags, 32-bit date added and 16-bit extended
    /// flags, little-endian, 16 bytes in all.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append32Bits(FinderType)
            .Append32Bits(FinderCreator)
            .Append16Bits(FinderFlags)
            .Append32Bits(FinderDateAdded)
            .Append16Bits(FinderExtFlags)
            .Build();
    }

    public static CompressedFinderFileInfo Parse(byte[] bytes)
    {
        // A buffer of any other length, including an empty one, gives Blank rather than an
        // exception.
        if (bytes.Length != 60)
        {
            return Blank;
        }

        var span = new ReadOnlySpan<byte>(bytes);

        // Reads from offsets 16, 20, 24, 36 and 40, all little-endian; flags, date added and
        // extended flags share their offsets with the directory variant.
        var finderType = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(16));
        var finderCreator = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(20));
        var finderFlags = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(24));
        var finderDateAdded = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(36));
        var finderExtFlags = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(40));

        return new CompressedFinderFileInfo
        {
            FinderType = finderType,
            FinderCreator = finderCreator,
            FinderFlags = finderFlags,
            FinderDateAdded = finderDateAdded,
            FinderExtFlags = finderExtFlags,
        };
    }
}
