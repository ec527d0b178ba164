/*
 * Maps private-use characters in file names back to the characters they stand for, leaving all
 * other characters unchanged. U+F020 to U+F029 index a table of ten characters, and U+F001 to
 * U+F01F become control characters 1 to 31. The table's seventh entry is the encoded backslash
 * itself, so U+F026 stays encoded after decoding.
 */
using System.Text;

namespace SmbFileSystem.SmbSupport;

public static class SmbSpecialCharactersEncoding
{
    // Windows abhors a backslash
    public const char EncodedBackslash = '\uF026';

    public static string DecodeCharacters(char[] fileNameCharacters) =>
        new(fileNameCharacters.Select(DecodeCharacter).ToArray());

    private static char DecodeCharacter(char character) =>
        character is >= EncodedQuotationMark and <= EncodedFullStop
            ? (BaseMacCharacters[character - EncodedQuotationMark])
            : character is > EncodedControlBase and < EncodedQuotationMark
                ? (char)(character - EncodedControlBase)
                : character;

    public static bool ContainsEncodedBackslash(string fileName)
    {
        var bytes = Encoding.Unicode.GetBytes(fileName);
        var characters = Encoding.Unicode.GetChars(bytes);
        return characters.Contains(EncodedBackslash);
    }
    
    private static readonly char[] BaseMacCharacters =
    [
        '"', '*', ':', '<', '>', '?', EncodedBackslash, '|', ' ', '.'
    ];
    
    private const char EncodedControlBase = '\uF000';
    private const char EncodedQuotationMark = '\uF020';
    private const char EncodedFullStop = (char)(EncodedQuotationMark + 9);
}
