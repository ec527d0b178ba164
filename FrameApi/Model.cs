/*
 * Immutable records describe assets, projects and checksums from the remote API, along with a
 * registry of asset type values. FrameAsset derives its flags from Type, DeletedAt and Status, and
 * turns itself back into the client JSON form. FrameAssetTypes fills a name lookup while its
 * static fields initialize, so Parse and TryParse hand back those registered instances. Checksum
 * hashes a whole stream with MD5 and stores the result as lowercase hex.
 */
using System.Security.Cryptography;
using DateTimeSupport;

#pragma warning disable S3903, MA0049

namespace FrameApi;

#pragma warning disable CA1720

public record FrameAsset
{
    public required string Id { get; init; }

    public required string ParentFolderId { get; init; }
    public required string Name { get; init; }
    public required FrameAssetType Type { get; init; }
    public required ulong Size { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }

    public required DateTimeOffset? LastModifiedAt { get; init; }
    public required DateTimeOffset? DeletedAt { get; init; }

    public required string Status { get; init; }

    public OpaqueMetadataWrapper? OpaqueMetadata { get; init; }

    /// <summary>
    /// Both accessors return null when the asset carries no opaque metadata.
    /// </summary>
    public SymlinkMetadata? SymlinkSource => OpaqueMetadata?.SymlinkMetadata;
    public EncryptionMetadata? EncryptionMetadata => OpaqueMetadata?.EncryptionMetadata;

    public bool IsFolder => Type == FrameAssetTypes.Folder;
    public bool IsFile => Type == FrameAssetTypes.File;
    public bool IsDeleted => DeletedAt != null;

    /// <summary>
    /// Files and version stacks whose status is still "created" count as uploading; folders never
    /// do, whatever their status.
    /// </summary>
    public bool IsUploading()
    {
        return (Type == FrameAssetTypes.File || Type == FrameAssetTypes.VersionStack) && Status == "created";
    }

    public bool IsLockFile()
    {
        return LockFilePredicate.IsLockFile(Name);
    }

    /// <summary>Stands for "no original asset at the destination" (no asset has this id).</summary>
    public const string RootVersionAssetId = "";

    /// <summary>
    /// Colons in the name become slashes. Opaque metadata is serialized only for the Parsed
    /// variant; any other variant is written as null.
    /// </summary>
    public Client.AssetJson ToAssetJson() => new()
    {
        Id = Id,
        ParentFolderId = ParentFolderId,
        Name = Name.Replace(':', '/'),
        Type = Type.Name,
        Size = Size,
        CreatedAt = CreatedAt.ToIsoString(),
        UpdatedAt = UpdatedAt.ToIsoString(),
        LastModifiedAt = LastModifiedAt?.ToIsoString(),
        DeletedAt = DeletedAt?.ToIsoString(),
        Status = Status,
        OpaqueMetadata = (OpaqueMetadata as OpaqueMetadataWrapper.Parsed)?.Serialize()
    };
}

#pragma warning restore CA1720

public record FrameAssetWithId
{
    public required string Id { get; init; }
    public required FrameAsset FrameAsset { get; init; }
}

public record Checksum
{
    public enum HashAlgorithm
    {
        MD5,
    }

    public string Value { get; }
    public HashAlgorithm Algorithm { get; }

    Checksum(string value, HashAlgorithm algorithm)
    {
        Value = value;
        Algorithm = algorithm;
    }

    /// <summary>
    /// Two checksums are equal when both the hex string and the algorithm match; GetHashCode
    /// combines the same two values so hashing agrees with equality.
    /// </summary>
    public virtual bool Equals(Checksum? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Value == other.Value && Algorithm == other.Algorithm;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Value, Algorithm);
    }

    /// <summary>
    /// The stream is rewound to position 0 first, so it must be seekable and its whole content is
    /// hashed whatever its current position. An unsupported algorithm value throws.
    /// </summary>
    public static Checksum Calculate(Stream input, HashAlgorithm algorithm)
    {
        input.Seek(0, SeekOrigin.Begin);
        switch (algorithm)
        {
            case HashAlgorithm.MD5:
                using (var md5 = MD5.Create())
                {
                    return FromHashBytes(md5.ComputeHash(input), algorithm);
                }
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, null);
        }
    }

    /// <summary>
    /// Each byte becomes two lowercase hex digits, e.g. bytes 0x0A, 0xFF give "0aff".
    /// </summary>
    public static Checksum FromHashBytes(byte[] hashBytes, HashAlgorithm algorithm)
    {
        return new Checksum(string.Join("", hashBytes.Select(b => b.ToString("x2"))), algorithm);
    }
}

public record FrameProject
{
    public required string ProjectId { get; init; }

    public required string Name { get; init; }

    public required string RootAssetId { get; init; }

    public required DateTimeOffset RootAssetUpdatedAt { get; init; }
}

/// <summary>
/// ToString returns only Name rather than the record's generated property listing.
/// </summary>
public record FrameAssetType(string Name)
{
    override public String ToString()
    {
        return Name;
    }
}

public static class FrameAssetTypes
{
    /// <summary>
    /// This is declared above the public fields because static initializers run in textual order,
    /// so the dictionary already exists when Define is called.
    /// </summary>
    static readonly Dictionary<string, FrameAssetType> TypeLookup = new();

    /// <summary>
    /// Dictionary.Add throws on a repeated name, so each type name can be registered only once.
    /// </summary>
    static FrameAssetType? Define(string name)
    {
        var result = new FrameAssetType(name);
        TypeLookup.Add(name, result);
        return result;
    }

    public static readonly FrameAssetType File = Define("FILE")!;
    public static readonly FrameAssetType Folder = Define("FOLDER")!;
    public static readonly FrameAssetType VersionStack = Define("VERSION_STACK")!;

    /// <summary>
    /// Lookup is case-sensitive, so "file" does not match "FILE". Unknown names return null here,
    /// while Parse throws instead.
    /// </summary>
    public static FrameAssetType? TryParse(string name)
    {
        TypeLookup.TryGetValue(name, out var result);
        return result;
    }

    public static FrameAssetType Parse(string name)
    {
        if (!TypeLookup.TryGetValue(name, out var result))
        {
            throw new Exception($"Could not parse asset type: {name}");
        }

        return result;
    }
}
