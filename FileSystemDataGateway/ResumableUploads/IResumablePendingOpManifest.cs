/*
 * Declares the pending-operation kinds and the read-only fields that every pending-op manifest
 * exposes.
 */
#nullable enable

namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// Values start at 1, so a default value of 0 matches no named member.
/// </summary>
public enum ResumablePendingOpType
{
    Rename = 1,
    Delete = 2,
    CreateDirectory = 3,
    CreateSymlink = 4,
    SetLastModifiedAt = 5,
    CreateFile = 6,
}

public interface IResumablePendingOpManifest
{
    ResumablePendingOpType Type { get; }
    string Id { get; }
    string FileNodeId { get; }
    int SchemaVersion { get; }
    DateTimeOffset Timestamp { get; }
    string PathWhenOpened { get; }
}
