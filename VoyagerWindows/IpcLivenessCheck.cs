/*
 * Checks whether a service answers on a Windows named pipe by sending it an encrypted "ping" and
 * reading back an encrypted status. IsAlive retries TryGetServiceStatusCode every check interval
 * until a reply says ok, the 60-second limit passes, or the token is cancelled. Each attempt opens
 * its own pipe connection. Each message is framed as the 8 magic bytes, an 8-byte big-endian
 * length, then a JSON envelope holding the base64 IV and the AES-256-GCM ciphertext.
 */
using System.Buffers.Binary;
using System.CommandLine;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DateTimeSupport;
using ServiceApi.IPC;
using WebSupport.Encryption;

namespace VoyagerWindows;

public class IpcLivenessCheck(
    ITimeSource timeSource,
    Aes256GcmCredentials aes256GcmCredentials,
    IConsole? console = null,
    TimeSpan? connectionTimeout = null,
    TimeSpan? checkInterval = null
) : ILivenessCheck
{
    public static readonly TimeSpan MaxTimeout = TimeSpan.FromSeconds(60);
    private readonly TimeSpan _connectionTimeout = connectionTimeout ?? TimeSpan.FromSeconds(1);
    private readonly TimeSpan _checkInterval = checkInterval ?? TimeSpan.FromMilliseconds(500);
    private readonly Aes256Gcm _aes256Gcm = new(aes256GcmCredentials);

    public async Task<bool> IsAlive(string socketPath, CancellationToken token = default)
    {
        var startTime = timeSource.UtcNow();
        // Elapsed time is checked before each attempt, so one slow attempt can push the total a
        // little past MaxTimeout. A token that is already cancelled means no attempt is made and
        // the method returns false.
        while (timeSource.UtcNow() - startTime < MaxTimeout && !token.IsCancellationRequested)
        {
            if (await TryGetServiceStatusCode(socketPath, _aes256Gcm, token))
            {
                return true;
            }

            // Task.Delay throws if the token is cancelled during the wait, so cancellation here
            // ends IsAlive with an exception rather than false.
            await Task.Delay(_checkInterval, token);
        }

        return false;
    }

    private async Task<bool> TryGetServiceStatusCode(
        string socketPath,
        Aes256Gcm aes256Gcm,
        CancellationToken token
    )
    {
        try
        {
            // socketPath must start with the local pipe prefix, for example \\.\pipe\svc becomes
            // svc. A shorter string throws, and the catch below turns that into false.
            var pipeName = socketPath[@"\\.\pipe\".Length..];
            await using var pipeStream = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous
            );
            await pipeStream.ConnectAsync(_connectionTimeout, token);
            var length = new byte[8];
            var pingId = Guid.NewGuid();
            var pingStringUnencrypted = JsonSerializer.Serialize(
                new
                {
                    id = pingId.ToString(),
                    type = "ping",
                    body = new { },
                }
            );
            var bytesToEncrypt = Encoding.UTF8.GetBytes(pingStringUnencrypted);
            // A fresh random nonce for each message means the same key never reuses a nonce across
            // pings.
            var iv = Aes256Gcm.GenerateRandomNonce();
            var encryptedBytes = aes256Gcm.Encrypt(bytesToEncrypt, iv);
            var encryptedString = JsonSerializer.SerializeToUtf8Bytes(
                new Aes256EncryptedContent
                {
                    IV = Convert.ToBase64String(iv),
                    Ciphertext = Convert.ToBase64String(encryptedBytes),
                }
            );
            // The length counts only the JSON envelope bytes, for example 120 bytes gives 00 00 00
            // 00 00 00 00 78.
            BinaryPrimitives.WriteUInt64BigEndian(length, (ulong)encryptedString.Length);
            byte[] magic = [0x04, 0xF8, 0x10, 0xFF, 0xFC, 0x16, 0xF9, 0x01];
            var finalBytes = magic.Concat(length).Concat(encryptedString).ToArray();
            await pipeStream.WriteAsync(finalBytes, token);
            var readMagic = new byte[8];
            await pipeStream.ReadExactlyAsync(readMagic, token);
            // The reply must use the same framing and magic bytes. A mismatch throws, and the
            // catch returns false.
            if (!readMagic.SequenceEqual(magic))
            {
                throw new Exception("Magic bytes in server response did not match!");
            }
            var readLength = new byte[8];
            await pipeStream.ReadExactlyAsync(readLength, token);
            var intLength = BinaryPrimitives.ReadUInt64BigEndian(readLength);
            var messageBytes = new byte[intLength];
            await pipeStream.ReadExactlyAsync(messageBytes, token);
            var encryptedResponse =
                JsonSerializer.Deserialize<Aes256EncryptedContent>(
                    Encoding.UTF8.GetString(messageBytes)
                ) ?? throw new JsonException("Failed to deserialize encrypted JSON");
            var decryptedResponseBytes = aes256Gcm.Decrypt(
                Convert.FromBase64String(encryptedResponse.Ciphertext),
                Convert.FromBase64String(encryptedResponse.IV)
            );
            var serviceStatus = JsonSerializer.Deserialize<IpcMessage>(decryptedResponseBytes);
            // Only a decrypted body whose ok entry is true counts as alive. A null message or null
            // ok value gives false.
            return serviceStatus?.body["ok"]?.GetValue<bool>() ?? false;
        }
        catch (Exception e)
        {
            if (console is not null)
            {
                console.Error.Write($"Liveness check caught exception {e}");
            }

            return false;
        }
    }
}
