using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Passed to the AssetStreamProcessor to carry data about content updates and try to ensure
/// consistent tracking of related mutations that occur when chunks are uploaded.
/// </summary>
public record AssetContentUpdates
{
  /// <summary>
  /// Required here, unlike in FileNodeUpdatesRequest: this record always names the uploading file
  /// and carries a manifest.
  /// </summary>
  public required UploadingFile FileNodeIdentity { get; init; }
  public required ulong FileSize { get; init; }
  public required WritableChunkManifest ChunkManifest { get; init; }
}
