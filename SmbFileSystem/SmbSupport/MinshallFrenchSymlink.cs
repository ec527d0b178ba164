/*
 * Encodes and parses a symlink kept as a fixed 1067-byte ASCII text file. The file holds the
 * header, the target length, the lowercase hex MD5 of the target and the target, each followed by
 * a newline, then space padding. TryParse returns null on any mismatch.
 */
using System.Security.Cryptography;
using System.Text;

namespace SmbFileSystem.SmbSupport;

/// <summary>
/// See http://www.afp548.com/filetypes/symlink.html
/// </summary>
public record MinshallFrenchSymlink
{
    public required string Target { get; init; }

    public const int Length = 1067;

    public byte[] ToBytes()
    {
        var targetMd5Sum = Md5Sum(Target);
        // Encoding.ASCII turns non-ASCII characters into '?', and the MD5 is taken over those same
        // bytes.
        return AddPadding(Encoding.ASCII.GetBytes($"{Header}\n{Target.Length}\n{targetMd5Sum}\n{Target}\n"));
    }

    public static MinshallFrenchSymlink? TryParse(ReadOnlySpan<byte> bytes)
    {
        // Only padding after the last newline is trimmed, so spaces at the end of the target
        // survive. The final newline leaves an empty fifth element, which is why five lines are
        // expected.
        var lines = Encoding.ASCII.GetString(bytes).TrimEnd((char)SpaceCharacter).Split("\n");

        if (lines.Length != LineCount)
        {
            return null;
        }

        var header = lines[0];
        var targetLengthString = lines[1];
        var targetMd5Sum = lines[2];
        var target = lines[3];

        if (header != Header)
        {
            return null;
        }

        if (!int.TryParse(targetLengthString, out var targetLength))
        {
            return null;
        }

        // Compares character counts: for target "a/b" the length line must read "3".
        if (targetLength != target.Length)
        {
            return null;
        }

        var computedTargetMd5Sum = Md5Sum(target);

        if (targetMd5Sum != computedTargetMd5Sum)
        {
            return null;
        }

        return new MinshallFrenchSymlink
        {
            Target = target
        };
    }

    /// <summary>
    /// Content longer than 1067 bytes makes Array.Copy throw; shorter content is filled with spaces
    /// up to Length.
    /// </summary>
    private static byte[] AddPadding(byte[] content)
    {
        var padded = new byte[Length];
        Array.Copy(content, padded, content.Length);
        Array.Fill(padded, SpaceCharacter, content.Length, Length - content.Length);
        return padded;
    }

    private static string Md5Sum(string value) =>
        Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(value))).ToLower();

    private const string Header = "XSym";
    private const byte SpaceCharacter = (byte)' ';
    private const int LineCount = 5;
}
