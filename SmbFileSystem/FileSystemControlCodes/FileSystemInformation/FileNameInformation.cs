/*
 * Encodes a file name as UTF-16 little-endian text preceded by its byte count as a 32-bit value,
 * so "ab" gives length 4, then four bytes.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using System.Text;
using BinarySupport;

public record FileNameInformation 
{
    public required string FileName { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        var fileNameEncoded = Encoding.Unicode.GetBytes(FileName);
        return BinaryBuilder.LittleEndian()
            .Append32Bits((uint)fileNameEncoded.Length)
            .AppendRawBytes(fileNameEncoded)
            .Build();
    }
}
