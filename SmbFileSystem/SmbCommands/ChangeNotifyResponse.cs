/*
 * Serializes the SMB2 CHANGE_NOTIFY response body: structure size 9, output buffer offset, output
 * buffer length, then the encoded notify entries.
 */
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbHeaderSupport;
using System.Collections.Immutable;
using System.Linq;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record ChangeNotifyResponse
{
    public required SmbStatus SmbStatus { get; init; }
    public required ulong AsyncId { get; init; }
    public ImmutableList<FileNotifyInformation> Events { get; init; } = [];

    public ReadOnlyMemory<byte> ToBytes()
    {
        // 72 is the 64-byte SMB2 header plus this 8-byte fixed part, where the buffer starts; with
        // no events the offset and length are both 0.
        var outputBufferOffset = (ushort)(Events.IsEmpty ? 0 : 72);

        // Marks every entry except the last as having a successor; for three events the first two
        // get HasNext true and the third false.
        for (var i = 0; i < Events.Count; i++)
        {
            var hasNext = i < Events.Count - 1;
            Events[i].HasNext = hasNext;
        }

        // Entries are concatenated in list order after their HasNext flags are set above.
        var outputBuffer = Events.SelectMany(it => it.ToBytes().ToArray()).ToArray();

        return BinaryBuilder
            .LittleEndian()
            .Append16Bits(9)
            .Append16Bits(outputBufferOffset)
            .Append32Bits((uint)outputBuffer.Length)
            .AppendRawBytes(outputBuffer)
            .Build();
    }

    public string Log =>
        $"asyncId: {AsyncId}, [{string.Join(",", Events.Select(it => it.Log))}]";
}
