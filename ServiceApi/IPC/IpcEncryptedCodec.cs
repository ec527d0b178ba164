/*
 * Frames each IPC message as eight fixed magic bytes, an eight-byte big-endian length, and a JSON
 * envelope holding the base64 IV and ciphertext from AES-256-GCM over the message's UTF-8 JSON.
 * FromStreamAsync reverses BuildBytes: it checks the magic, reads the length-prefixed envelope,
 * decodes the base64, decrypts with the shared Aes256Gcm instance and deserializes the IpcMessage.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using System.Text.Json;
using WebSupport.Encryption;

namespace ServiceApi.IPC;

public class IpcEncryptedCodec : IIpcMessageCodec
{
    /// <summary>
    /// An expression-bodied property, so each access builds a new array and no caller can change
    /// the stored sequence.
    /// </summary>
    private static byte[] magic_bytes_le_format => [4, 248, 16, 255, 252, 22, 249, 1];

    private readonly Aes256Gcm aes256Gcm;

    public IpcEncryptedCodec(Aes256Gcm aes256Gcm)
    {
        this.aes256Gcm = aes256Gcm;
    }

    public async Task<IpcMessage> FromStreamAsync(Stream stream, CancellationToken token)
    {
        byte[] magicBytesBuf = new byte[8];
        await stream.ReadExactlyAsync(magicBytesBuf, token);
        // The magic is checked before the length is read, so a stream with any other first eight
        // bytes is rejected at once.
        if (!((ReadOnlySpan<byte>)magic_bytes_le_format).SequenceEqual(magicBytesBuf))
        {
            throw new Exception("Invalid magic bytes");
        }
        
        byte[] lenBuf = new byte[8];
        await stream.ReadExactlyAsync(lenBuf, token);
        // The length counts the bytes of the JSON envelope, not of the decrypted message.
        var len = BinaryPrimitives.ReadUInt64BigEndian(lenBuf);
        var encryptedJsonBuf = await ReadPayloadAsync(stream, len, token);
        
        var encryptedContent = JsonSerializer.Deserialize<Aes256EncryptedContent>(encryptedJsonBuf)
            ?? throw new JsonException("Failed to deserialize encrypted JSON");
        var ciphertext = Convert.FromBase64String(encryptedContent.Ciphertext);
        var nonce = Convert.FromBase64String(encryptedContent.IV);
        // Decrypts with the nonce carried in the same envelope. BuildBytes creates a fresh random
        // nonce for every message.
        var jsonBuf = aes256Gcm.Decrypt(ciphertext, nonce);
        return JsonSerializer.Deserialize<IpcMessage>(jsonBuf)
            ?? throw new JsonException();
    }

    /// <summary>
    /// Reads at most 81920 bytes at a time into a growing buffer, so memory grows only as bytes
    /// actually arrive. A length above Array.MaxLength is rejected because the result must fit in
    /// one array, and a stream that ends early throws EndOfStreamException.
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
        var nonce = Aes256Gcm.GenerateRandomNonce();
        var ciphertext = aes256Gcm.Encrypt(msgBuffer, nonce);
        Aes256EncryptedContent encryptedContent = new()
        {
            IV = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
        };
        byte[] encryptedJsonBuf = JsonSerializer.SerializeToUtf8Bytes(encryptedContent);
        BinaryPrimitives.WriteUInt64BigEndian(lenBuf, (ulong)encryptedJsonBuf.Length);
        // Wire layout: magic (8 bytes), envelope length (8 bytes), then the envelope JSON.
        return [.. magic_bytes_le_format, .. lenBuf, .. encryptedJsonBuf];
    }
}
