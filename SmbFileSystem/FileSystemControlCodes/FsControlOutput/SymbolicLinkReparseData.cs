using System.Buffers.Binary;
using System.Text;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FsControlOutput;

public interface IFsControlData
{
    ReadOnlyMemory<byte> ToBytes();
}

public enum ReparseTags : uint
{
    IO_REPARSE_TAG_SYMLINK = 0xA000000C,
}

public enum FsControlFunction : uint
{
    FSCTL_SET_REPARSE_POINT = 0x000900A4,
    FSCTL_GET_REPARSE_POINT = 0x000900A8,
}

/// <summary>Symbolic link reparse data buffer (MS-FSCC 2.1.2.4), paths in SMB form.</summary>
public record SymbolicLinkReparseData : IFsControlData
{
    /// <summary>
    /// Bit 0 of Flags; set when the substitute name is relative to the link's folder.
    /// </summary>
    private const uint SymlinkFlagRelative = 1;
    /// <summary>
    /// An 8-byte header (tag, length, reserved) plus 12 bytes of name offsets, lengths and Flags.
    /// Name offsets count from here, not from the buffer start.
    /// </summary>
    private const int PathBufferOffset = 20;

    public required string SubstituteName { get; init; }
    public required string PrintName { get; init; }
    public required bool IsRelative { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        var substituteName = Encoding.Unicode.GetBytes(SubstituteName);
        var printName = Encoding.Unicode.GetBytes(PrintName);
        // ReparseDataLength counts everything after the 8-byte header: 12 bytes of fields, then
        // both names. For example, names "ab" and "ab" give 12 + 4 + 4 = 20. The print name
        // follows the substitute name directly, so its offset is the substitute name's length.
        return BinaryBuilder.LittleEndian()
            .Append32Bits((uint)ReparseTags.IO_REPARSE_TAG_SYMLINK)
            .Append16Bits((ushort)(12 + substituteName.Length + printName.Length)) // ReparseDataLength
            .Append16Bits(0) // Reserved
            .Append16Bits(0) // SubstituteNameOffset
            .Append16Bits((ushort)substituteName.Length)
            .Append16Bits((ushort)substituteName.Length) // PrintNameOffset
            .Append16Bits((ushort)printName.Length)
            .Append32Bits(IsRelative ? SymlinkFlagRelative : 0)
            .AppendRawBytes(substituteName)
            .AppendRawBytes(printName)
            .Build();
    }

    /// <summary>
    /// The offset/length pairs sit at 8 and 12 and Flags at 16. A pair pointing past the buffer
    /// throws.
    /// </summary>
    public static SymbolicLinkReparseData Parse(ReadOnlySpan<byte> bytes) => new()
    {
        SubstituteName = ReadName(bytes, 8),
        PrintName = ReadName(bytes, 12),
        IsRelative = (BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]) & SymlinkFlagRelative) != 0,
    };

    /// <summary>The UTF-16 name whose offset (into the path buffer) and length stand at <paramref name="field"/>.</summary>
    private static string ReadName(ReadOnlySpan<byte> bytes, int field) =>
        Encoding.Unicode.GetString(bytes[PathBufferOffset..].Slice(
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[field..]),
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[(field + 2)..])));
}
