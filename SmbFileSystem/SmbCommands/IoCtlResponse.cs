/*
 * Serializes an IOCTL reply into the SMB2 IOCTL response layout, appending any control data as the
 * output buffer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes.FsControlOutput;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record IoCtlResponse : ISmbCommandResponse
{
    public required FsControlFunction ControlCode { get; init; }
    public required IFsControlData? Data { get; init; }
    public required SmbFileHandleId FileHandleId { get; init; }
    
    public ReadOnlyMemory<byte> ToBytes()
    {
        // Without data the output is empty, so OutputCount is 0.
        ReadOnlyMemory<byte> dataBytes = Data?.ToBytes() ?? Array.Empty<byte>();
        // Both offsets are 112: the 64-byte SMB2 header plus the 48 fixed bytes written here.
        // Output therefore begins directly after the fixed part, and InputCount 0 means no input
        // is echoed back.
        return BinaryBuilder.LittleEndian()
            .Append16Bits(49) //StructureSize
            .AppendPadding(2) //Reserved
            .Append32Bits((uint)ControlCode) // CtlCode
            .AppendGuid(FileHandleId.Guid) // FileId
            .Append32Bits(112U)// InputOffset
            .Append32Bits(0) // InputCount
            .Append32Bits(112) // OutputOffset
            .Append32Bits((uint)dataBytes.Length)// OutputCount
            .AppendPadding(4) // Flags
            .AppendPadding(4) // Reserved
            .AppendRawBytes(dataBytes) //Output
            .Build();
    }
}
