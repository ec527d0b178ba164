/*
 * Small checks of the support libraries: Json.Parse rejecting incomplete input, Aes256Gcm round
 * trips and tamper detection, and ProcessMonitor's exit callback for a short-lived child process.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using JsonSupport;
using Newtonsoft.Json;
using WebSupport;
using WebSupport.Encryption;
using Xunit;

namespace Tests.Foundation;

public class SupportTests
{
    private record Message(string Type, int Size);

    [Fact]
    public void JsonParse_RequiresEveryProperty()
    {
        Assert.Equal(new Message("a", 1), Json.Parse<Message>("""{"Type":"a","Size":1}"""));
        Assert.Throws<JsonSerializationException>(() => Json.Parse<Message>("""{"Type":"a"}"""));
        // A missing Size and a bare JSON null both throw, instead of yielding a default value or a
        // null record.
        Assert.Throws<JsonSerializationException>(() => Json.Parse<Message>("null"));
    }

    [Fact]
    public void Aes256Gcm_RoundTrips_AndDetectsTampering()
    {
        var aes = new Aes256Gcm(Aes256GcmCredentials.Generate());
        var nonce = Aes256Gcm.GenerateRandomNonce();
        var plain = Encoding.UTF8.GetBytes("secret message");

        var sealedBytes = aes.Encrypt(plain, nonce);
        // The output is the ciphertext, the same length as the input, plus the authentication tag.
        Assert.Equal(plain.Length + Aes256Gcm.TagLengthBytes, sealedBytes.Length);
        Assert.Equal(plain, aes.Decrypt(sealedBytes, nonce));

        // Flipping one bit makes the tag check fail. Flipping it back restores the bytes, so the
        // failure under the other key comes from the key alone.
        sealedBytes[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => aes.Decrypt(sealedBytes, nonce));
        var otherKey = new Aes256Gcm(Aes256GcmCredentials.Generate());
        sealedBytes[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => otherKey.Decrypt(sealedBytes, nonce));
    }

    [Fact]
    public async Task ProcessMonitor_CallsBackWhenTheProcessExits()
    {
        // Runs sleep for 0.3 s, which needs a sleep executable on the path.
        using var process = Process.Start("sleep", "0.3");
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        ProcessMonitor.Instance.Monitor(process.Id, () => exited.TrySetResult());

        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(process.HasExited);
    }
}
