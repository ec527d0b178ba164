/*
 * Holds the file times, sizes and attributes reported when a handle is closed, and serializes them
 * into a fixed-size little-endian reply body; Blank gives an all-zero reply with no flags or
 * attributes.
 */
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes;

namespace SmbFileSystem.SmbCommands;

public record CloseResponse : ISmbCommandResponse
{
    public required CloseFlags Flags { get; init; }
    public required ulong CreationTime { get; init; }
    public required ulong LastAccessTime { get; init; }
    public required ulong LastWriteTime { get; init; }
    public required ulong ChangeTime { get; init; }
    public required ulong AllocationSize { get; init; }
    public required ulong EndOfFile { get; init; }
    public required FileAttributes FileAttributes { get; init; }

    public static readonly CloseResponse Blank = new( )
    {
        Flags = CloseFlags.NONE,
        CreationTime = 0,
        LastAccessTime = 0,
        LastWriteTime = 0,
        ChangeTime = 0,
        AllocationSize = 0,
        EndOfFile = 0,
        FileAttributes = FileAttributes.NONE
    };

    /// <summary>
    /// Matches the bytes ToBytes writes: two 16-bit fields, a 32-bit zero, six 64-bit values and a
    /// 32-bit attribute field, 2+2+4+48+4 = 60.
    /// </summary>
    private const UInt16 StructureSize = 60;

    /// <summary>
    /// Field order is fixed by the wire layout, so reordering these appends changes every later
    /// offset.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes( ) =>
        BinaryBuilder
           .LittleEndian( )
           .Append16Bits( StructureSize )
           .Append16Bits( ( UInt16 )Flags )
           .Append32Bits( 0 )
           .Append64Bits( CreationTime )
           .Append64Bits( LastAccessTime )
           .Append64Bits( LastWriteTime )
           .Append64Bits( ChangeTime )
           .Append64Bits( AllocationSize )
           .Append64Bits( EndOfFile )
           .Append32Bits( ( UInt32 )FileAttributes )
           .Build( );
}
