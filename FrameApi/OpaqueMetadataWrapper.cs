/*
 * Wraps optional symlink and encryption metadata in a versioned JSON envelope. The builders create
 * a Parsed record at the latest version. Serialize turns the two metadata objects into camel-case
 * JSON, XORs its UTF-8 bytes with a fixed repeating key, Base64-encodes the result and stores it
 * in a data property next to the version. Deserialize reverses these steps, but returns version 1
 * envelopes exactly as read, with the metadata taken straight from the outer JSON. Any exception
 * while reading yields Unparseable instead of propagating, and TryDeserialize reports false for
 * anything that is not Parsed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace FrameApi;

public abstract partial record OpaqueMetadataWrapper
{
    public virtual int Version { get; init; }

    public virtual SymlinkMetadata? SymlinkMetadata { get; init; }

    public virtual EncryptionMetadata? EncryptionMetadata { get; init; }
    /// <summary>
    /// Holds the encoded payload on the wire form only; builder-made records leave it null.
    /// </summary>
    internal virtual string? Data { get; init; }

    /// <summary>
    /// Version stamped by both builders and by Serialize, whatever version a record was read with.
    /// </summary>
    private const int LatestVersion = 2;

    public static Parsed BuildForSymlink(bool isRootedAtVolume, string sourcePath)
    {
        return new Parsed
        {
            Version = LatestVersion,
            SymlinkMetadata = new SymlinkMetadata
            {
                IsRooted = isRootedAtVolume,
                SourcePath = sourcePath,
            }
        };
    }

    public static Parsed BuildForEncryption(byte[] encryptionKey)
    {
        return new Parsed
        {
            Version = LatestVersion,
            EncryptionMetadata = new EncryptionMetadata
            {
                Key = encryptionKey,
            }
        };
    }
}

public abstract partial record OpaqueMetadataWrapper
{
    public static OpaqueMetadataWrapper? Deserialize(string? json)
    {
        // Missing input means no metadata and gives null, which is distinct from Unparseable.
        if (string.IsNullOrEmpty(json)) return null;

        try
        {
            // Newtonsoft matches property names case-insensitively, so the camel-case names
            // written by Serialize are read back without the camel-case settings.
            var parsed = JsonConvert.DeserializeObject<Parsed>(json);
            // The JSON literal null deserializes to null and is treated as unreadable.
            if (parsed == null) return new Unparseable();
            // Version 1 has no obfuscated payload nested within the serialized string, so it is returned as is
            if (parsed.Version == 1) return parsed;

            // A non-1 envelope without data keeps only its version, so any metadata written inline
            // is dropped.
            if (parsed.Data == null)
            {
                return new Parsed { Version = parsed.Version };
            }

            // Invalid Base64, or text that is not valid JSON after unmasking, throws and lands in
            // the catch below.
            var xor = Xor(Convert.FromBase64String(parsed.Data!));
            var endValue = JsonConvert.DeserializeObject<ObfuscatedPayload>(Encoding.UTF8.GetString(xor));

            // If the decoded text is the literal null, endValue is null and both metadata
            // properties stay null.
            return new Parsed
            {
                Version = parsed.Version,
                SymlinkMetadata = endValue?.SymlinkMetadata,
                EncryptionMetadata = endValue?.EncryptionMetadata
            };
        }
        catch
        {
            return new Unparseable();
        }
    }

    public static bool TryDeserialize(string? json, [NotNullWhen(returnValue: true)] out OpaqueMetadataWrapper? opaqueMetadata)
    {
        // Both a null result and Unparseable produce false with a null out value.
        if (Deserialize(json) is not Parsed parsed)
        {
            opaqueMetadata = null;
            return false;
        }

        opaqueMetadata = parsed;
        return true;
    }

    private static readonly JsonSerializerSettings CamelCaseSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static string Obfuscate(object payload)
    {
        var innerSerialized = JsonConvert.SerializeObject(payload, CamelCaseSettings);
        return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(innerSerialized)));
    }

    /// <summary>
    /// XOR is its own inverse, so the same call both masks and unmasks. With a key of n bytes,
    /// input position i uses key byte i mod n, so position n reuses key byte 0.
    /// </summary>
    private static byte[] Xor(byte[] input)
    {
        var xorKey = "XOR_KEY_PLACEHOLDER"u8.ToArray();
        var outBytes = input
            .Select((byte b, int pos) => (byte)(b ^ xorKey[pos % xorKey.Length]))
            .ToArray();

        return outBytes;
    }

    /// <summary>
    /// Inner shape that is encoded into data; null metadata is left out of its JSON.
    /// </summary>
    private record ObfuscatedPayload
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SymlinkMetadata? SymlinkMetadata { get; init; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EncryptionMetadata? EncryptionMetadata { get; init; }
    }

    public sealed record Parsed : OpaqueMetadataWrapper
    {
        /// <summary>
        /// The required keyword forces every initializer to set the version.
        /// </summary>
        public override required int Version { get; init; }
        /// <summary>
        /// The explicit name data is used for both writing and reading; the property is left out of
        /// the JSON when null.
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        internal override string? Data { get; init; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public override SymlinkMetadata? SymlinkMetadata { get; init; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public override EncryptionMetadata? EncryptionMetadata { get; init; }

        /// <summary>
        /// Writes the latest version even for a record read as version 1. The metadata moves into
        /// data, so the outer metadata properties are null and omitted.
        /// </summary>
        public string Serialize()
        {
            var obfuscatedPayload = new ObfuscatedPayload
            {
                SymlinkMetadata = SymlinkMetadata,
                EncryptionMetadata = EncryptionMetadata,
            };
            var payload = Obfuscate(obfuscatedPayload);

            return JsonConvert.SerializeObject(new Parsed
            {
                Version = LatestVersion,
                Data = payload,
            }, CamelCaseSettings);
        }
    }

    /// <summary>
    /// Returned for input that could not be read; its properties keep their defaults.
    /// </summary>
    public sealed record Unparseable : OpaqueMetadataWrapper;
}
