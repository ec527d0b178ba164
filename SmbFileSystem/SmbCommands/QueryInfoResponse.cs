/*
 * Serializes a query-info reply as a fixed little-endian prefix followed by the bytes of the
 * optional file-system information.
 */
namespace SmbFileSystem.SmbCommands;

using System.Collections.Immutable;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.SmbHeaderSupport;

public record QueryInfoResponse(SmbStatus SmbStatus) : ISmbCommandResponse
{
    private const ushort StructureSize = 9;

    /// <summary>
    /// Position, from the start of the message, where the output buffer is declared to begin (0x48
    /// = 72).
    /// </summary>
    private const ushort OutputBufferOffset = 0x48;

    public IFileSystemInformation? Output { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        // With no Output, the length field is 0 and nothing follows the 8-byte prefix.
        var outputBytes = this.Output?.ToBytes().ToArray() ?? [];

        return BinaryBuilder.LittleEndian()
            .Append16Bits(QueryInfoResponse.StructureSize)
            .Append16Bits(QueryInfoResponse.OutputBufferOffset)
            .Append32Bits((uint)outputBytes.Length)
            .AppendRawBytes(outputBytes)
            .Build();
    }
}
