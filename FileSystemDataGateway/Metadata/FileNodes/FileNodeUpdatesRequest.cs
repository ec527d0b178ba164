using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Passed to the AssetStreamProcessor to carry data about content updates and try to ensure
/// consistent tracking of related mutations that occur when chunks are uploaded. This
/// generic request type is also used implicitly to represent requests to simply "create a file",
/// even if the file is empty and no "content updates" were actually requested by the caller.
/// </summary>
public record FileNodeUpdatesRequest
{
  public required ulong FileSize { get; init; }
  /// <summary>
  /// Optional, unlike in AssetContentUpdates; callers must handle null before touching chunks.
  /// </summary>
  public WritableChunkManifest? ChunkManifest { get; init; }
}
