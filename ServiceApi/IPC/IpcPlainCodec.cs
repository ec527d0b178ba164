/*
 * Frames IPC messages as an eight-byte big-endian length followed by the message's UTF-8 JSON,
 * with no magic bytes and no encryption. FromStreamAsync reads exactly that layout back, and reads
 * the payload in chunks as the encrypted codec does.
 */
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text;
using System.Linq;

namespace ServiceApi.IPC;

public class IpcPlainCodec : IIpcMessageCodec
{
    private readonly ILogger logger;

    public IpcPlainCodec(ILogger logger)
    {
        this.logger = logger;
    }
    
    public async Task<IpcMessage> FromStreamAsync(Stream stream, CancellationToken token)
    {
        byte[] lenBuf = new byte[8];
        await stream.ReadExactlyAsync(lenBuf, token);
        var len = BinaryPrimitives.ReadUInt64BigEndian(lenBuf);
        // Trace logging records each framing step, including the whole deserialized message.
        logger.LogTrace("Length buffer read, length {Length}", len);
        var jsonBuf = await ReadPayloadAsync(stream, len, token);
        var msg = JsonSerializer.Deserialize<IpcMessage>(jsonBuf)
            ?? throw new JsonException();
        logger.LogTrace("Payload buffer read, message {IpcMessage}", msg);
        return msg;
    }

    /// <summary>
    /// Rejects lengths above Array.MaxLength and copies at most 81920 bytes per read. A stream that
    /// closes before the declared length throws EndOfStreamException.
    /// </summary>
    private static async Task<byte[]> ReadPayloadAsync(Stream stream, ulong len, CancellationToken token)
    {
        if (len > (ulong)Array.MaxLength)
        {
            throw new InvalidDataException("Message length exceeds the maximum array length");
        }

        using var payload = new MemoryStream();
        var chunk = new byte[81920];
        var remaining = (long)len;
        while (remaining > 0)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, remaining)), token);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            payload.Write(chunk, 0, read);
            remaining -= read;
        }
        return payload.ToArray();
    }

    public byte[] BuildBytes(IpcMessage ipcMessage)
    {
        var msgString = JsonSerializer.Serialize(ipcMessage);
        var msgBuffer = Encoding.UTF8.GetBytes(msgString);
        var lenBuf = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(lenBuf, (ulong)msgBuffer.Length);
        // For example, a 20-byte JSON message produces eight length bytes ending in 0x14, then the
        // 20 JSON bytes, for 28 bytes in total.
        var fullBuffer = lenBuf.Concat(msgBuffer).ToArray();
        return fullBuffer;
    }
}
