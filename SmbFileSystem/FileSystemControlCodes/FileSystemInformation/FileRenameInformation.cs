/*
 * Converts rename information to and from its binary form: a replace flag byte, fifteen zero
 * bytes, a 32-bit name byte length, then the UTF-16 name. Parse reads the flag and name at those
 * same offsets and passes the decoded characters through
 * SmbSpecialCharactersEncoding.DecodeCharacters.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using System.Buffers.Binary;
using System.Text;
using BinarySupport;
using SmbSupport;

public record FileRenameInformation : IFileSystemInformation
{
    public required bool ReplaceIfExists { get; init; }
    public required string FileName { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        var replaceIfExists = (byte)(ReplaceIfExists ? 1 : 0);
        var fileNameEncoded = Encoding.Unicode.GetBytes(FileName);
        // Short names are padded to at least four bytes: a one-character name encodes to 2 bytes
        // and gets 2 zero bytes, while longer names get none.
        var paddingAfterFileName = int.Max(0, 4 - fileNameEncoded.Length);
        
        return BinaryBuilder.LittleEndian()
            .AppendByte(replaceIfExists)
            .AppendPadding(15)  // seven reserved bytes, 8 bytes for RootDirectory (left empty)
            .Append32Bits((uint) fileNameEncoded.Length)
            .AppendRawBytes(fileNameEncoded)
            .AppendPadding(paddingAfterFileName)
            .Build();
    }

    public static FileRenameInformation Parse(ReadOnlySpan<byte> bytes)
    {
        // Only the byte value 1 reads as true; any other value reads as false.
        var replaceIfExists = bytes[0] == 1;
        var fileNameLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]);
        // The check keeps the later cast to int from turning a large length negative.
        if (fileNameLength > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes), "File name length is too long");
        }

        // The name starts at offset 20, right after the length; the slice throws if the buffer is
        // shorter than that length says.
        var fileName = bytes.Slice(20, (int) fileNameLength).ToArray();
        var fileNameString = SmbSpecialCharactersEncoding.DecodeCharacters(
            Encoding.Unicode.GetChars(fileName)
            );

        return new FileRenameInformation()
            {
                ReplaceIfExists = replaceIfExists,
                FileName = fileNameString
            };
    }
}
