/*
 * Turns a symbolic link's names and relative flag into the reparse buffer and back. ToByteArray
 * puts the substitute name straight after the 20-byte header and the print name after it, while
 * FromByteArray follows whatever offsets the buffer holds, so it also reads names stored in the
 * other order.
 */
using System.Buffers.Binary;
using System.Text;

namespace WinFspFileSystem
{
    // A Windows symbolic-link reparse buffer: tag, data length, reserved, substitute/print name offsets and lengths
    // (u16, bytes), flags (u32, 1 = relative), then the UTF-16 names.
    public class ReparseData
    {
        private const uint SymlinkTag = 0xA000000C;
        private const int HeaderSize = 20;
        private const uint RelativeFlag = 1;

        public ReparseData(string printName, string substituteName, bool isRelative)
        {
            PrintName = printName;
            SubstituteName = substituteName;
            IsRelative = isRelative;
        }

        public string PrintName { get; }
        public string SubstituteName { get; }
        public bool IsRelative { get; }

        public byte[] ToByteArray()
        {
            var substitute = Encoding.Unicode.GetBytes(SubstituteName);
            var print = Encoding.Unicode.GetBytes(PrintName);
            var bytes = new byte[HeaderSize + substitute.Length + print.Length];
            var span = bytes.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(span, SymlinkTag);
            // The length counts everything after the first 8 bytes: substitute and print names of
            // 4 characters (8 bytes each) make a 36-byte buffer that records 28 here.
            BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)(bytes.Length - 8));
            // Offsets are measured from the header end, so the substitute name starts at 0 and the
            // print name at the substitute's byte length.
            BinaryPrimitives.WriteUInt16LittleEndian(span[8..], 0);
            BinaryPrimitives.WriteUInt16LittleEndian(span[10..], (ushort)substitute.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(span[12..], (ushort)substitute.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(span[14..], (ushort)print.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(span[16..], IsRelative ? RelativeFlag : 0);
            substitute.CopyTo(span[HeaderSize..]);
            print.CopyTo(span[(HeaderSize + substitute.Length)..]);
            return bytes;
        }

        public static ReparseData? FromByteArray(byte[] bytes)
        {
            var span = bytes.AsSpan();
            if (span.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(span) != SymlinkTag)
            {
                return null;
            }

            return new ReparseData(Name(span, 12), Name(span, 8),
                (BinaryPrimitives.ReadUInt32LittleEndian(span[16..]) & RelativeFlag) != 0);

            // Reads the offset at `at` and the length two bytes on; fields that point past the
            // buffer make Slice throw rather than give null.
            static string Name(ReadOnlySpan<byte> buffer, int at) => Encoding.Unicode.GetString(buffer.Slice(
                HeaderSize + BinaryPrimitives.ReadUInt16LittleEndian(buffer[at..]),
                BinaryPrimitives.ReadUInt16LittleEndian(buffer[(at + 2)..])));
        }
    }
}
