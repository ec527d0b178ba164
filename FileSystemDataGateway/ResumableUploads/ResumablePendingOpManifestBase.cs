using System;

namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// Base manifest to handle the identification and validation
/// of pending operations such as renames during the uOL
/// </summary>
public abstract record ResumablePendingOpManifestBase : IResumablePendingOpManifest
{
    /// <summary>
    /// The identifying type of this pending operation.
    /// </summary>
    public abstract ResumablePendingOpType Type { get; }

    /// <summary>
    /// Unique ID for the manifest JSON file.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Schema Version identifying this manifest type.
    /// Increment to indicate breaking changes.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Timestamp when the manifest json file was created.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// File Path To validate staleness of this operation.
    /// </summary>
    public required string PathWhenOpened { get; init; }

    /// <summary>
    /// File node ID to validate the file with when processing the pending operation.
    /// </summary>
    public required string FileNodeId { get; init; }
}

/// <summary>
/// Manifest of a single rename op during UOL.
/// </summary>
public sealed record ResumableRenameOpManifest : ResumablePendingOpManifestBase
{
    /// <summary>
    /// Fixed per concrete type rather than stored, so the value can never disagree with the record
    /// class and an object initializer cannot change it. Having no backing field, it also takes no
    /// part in the record's synthesized value equality; the record type itself already separates a
    /// rename manifest from other manifest kinds.
    /// </summary>
    public override ResumablePendingOpType Type => ResumablePendingOpType.Rename;

    /// <summary>
    /// The parent node id before the rename.
    /// </summary>
    public required string SourceParentFileNodeId { get; init; }
    /// <summary>
    /// The name of the node being renamed.
    /// </summary>
    public required string OldName { get; init; }
    /// <summary>
    /// The parent node id for the node that will be renamed.
    /// </summary>
    public required string DestinationParentFileNodeId { get; init; }
    /// <summary>
    /// The new node name.
    /// </summary>
    public required string NewName { get; init; }
    /// <summary>
    /// The node being renamed
    /// </summary>
    public required string OriginalFileNodeId { get; init; }
}
