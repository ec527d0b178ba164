using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public interface IFileSystemInformation
{
    ReadOnlyMemory<byte> ToBytes();
}

/// <summary>One entry of a QUERY_DIRECTORY output buffer.</summary>
public interface IFileSystemDirectoryInformation
{
    /// <summary>
    /// Decides whether the entry writes a nonzero next-entry offset.
    /// </summary>
    bool HasNext { get; set; }
    /// <summary>
    /// The number of bytes WriteTo writes.
    /// </summary>
    int Length { get; }

    /// <returns>The part of <paramref name="destination"/> after the written entry.</returns>
    Span<byte> WriteTo(Span<byte> destination);
}

/// <summary>
/// (InfoType &lt;&lt; 8) | FileInfoClass, as <see cref="FileSystemInformationClassBytes"/> reads the two bytes of
/// QUERY_INFO / SET_INFO (MS-SMB2 2.2.37, 2.2.39; MS-FSCC 2.4, 2.5).
/// </summary>
public enum FileSystemInformationClass : ushort
{
    /// <summary>
    /// The high byte is the InfoType (1 file, 2 file system, 3 security), the low byte the class.
    /// For example, 0x0112 is file class 0x12, and 0x0203 is file system class 3.
    /// </summary>
    FileBasicInformation = 0x0104,
    FileInternalInformation = 0x0106,
    FileRenameInformation = 0x010A,
    FileDispositionInformation = 0x010D,
    FileAllInformation = 0x0112,
    FileAllocationInformation = 0x0113,
    FileEndOfFileInformation = 0x0114,
    FileStreamInformation = 0x0116,
    FileFsSizeInformation = 0x0203,
    FileFsAttributeInformation = 0x0205,
    SecurityInformation = 0x0300,
}

public enum AlignmentRequirement : uint
{
    /// <summary>
    /// Byte alignment is the only requirement defined.
    /// </summary>
    FILE_BYTE_ALIGNMENT = 0x0,
}

[Flags]
public enum FileMode : uint
{
    /// <summary>
    /// NONE is the only mode defined.
    /// </summary>
    NONE = 0x0,
}

/// <summary>FileAllInformation (MS-FSCC 2.4.2): its parts in their wire order.</summary>
public record FileAllInformation : IFileSystemInformation
{
    public required FileBasicInformation BasicInformation { get; init; }
    public required FileStandardInformation StandardInformation { get; init; }
    public required FileInternalInformation InternalInformation { get; init; }
    public required FileEaInformation EaInformation { get; init; }
    public required FileAccessInformation AccessInformation { get; init; }
    public required FilePositionInformation PositionInformation { get; init; }
    public required FileModeInformation ModeInformation { get; init; }
    public required FileAlignmentInformation AlignmentInformation { get; init; }
    public required FileNameInformation NameInformation { get; init; }

    /// <summary>
    /// The parts are joined with no gaps, so each part's length sets where the next begins.
    /// Reordering changes the wire layout.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .AppendRawBytes(BasicInformation.ToBytes())
            .AppendRawBytes(StandardInformation.ToBytes())
            .AppendRawBytes(InternalInformation.ToBytes())
            .AppendRawBytes(EaInformation.ToBytes())
            .AppendRawBytes(AccessInformation.ToBytes())
            .AppendRawBytes(PositionInformation.ToBytes())
            .AppendRawBytes(ModeInformation.ToBytes())
            .AppendRawBytes(AlignmentInformation.ToBytes())
            .AppendRawBytes(NameInformation.ToBytes())
            .Build();
}

public record FileAccessInformation
{
    public required uint AccessFlags { get; init; }

    public ReadOnlyMemory<byte> ToBytes() => BinaryBuilder.LittleEndian().Append32Bits(AccessFlags).Build();
}

public record FileAlignmentInformation
{
    public required AlignmentRequirement AlignmentRequirement { get; init; }

    public ReadOnlyMemory<byte> ToBytes() => BinaryBuilder.LittleEndian().Append32Bits((uint)AlignmentRequirement).Build();
}

public record FileAllocationInformation : IFileSystemInformation
{
    public required ulong AllocationSize { get; init; }

    /// <summary>
    /// Always 8 bytes, the exact form Parse reads back.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() => BinaryBuilder.LittleEndian().Append64Bits(AllocationSize).Build();

    /// <summary>
    /// Reads the first 8 bytes little-endian and ignores the rest. Fewer than 8 bytes throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static FileAllocationInformation Parse(ReadOnlySpan<byte> bytes) =>
        new() { AllocationSize = BinaryPrimitives.ReadUInt64LittleEndian(bytes) };
}
