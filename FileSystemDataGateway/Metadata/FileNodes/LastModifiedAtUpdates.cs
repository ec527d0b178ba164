namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Passed to the AssetStreamProcessor to carry data about content updates and try to ensure
/// consistent tracking of related mutations that occur when chunks are uploaded.
/// </summary>
internal sealed record LastModifiedAtUpdates
{
  public required IFileNodeIdentity FileNodeIdentity { get; init; }
  /// <summary>
  /// DateTimeOffset keeps the offset, so timestamps from different zones compare correctly.
  /// </summary>
  public required DateTimeOffset LastModifiedAt { get; init; }
}
