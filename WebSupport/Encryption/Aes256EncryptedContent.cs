/*
 * Holds a Base64 IV and ciphertext; JSON deserialization fails if either is missing.
 */
using Newtonsoft.Json;

namespace WebSupport.Encryption;

public record Aes256EncryptedContent
{
    [JsonRequired]
    public required string IV { get; init; }

    [JsonRequired]
    public required string Ciphertext { get; init; }
}
