namespace FileSystemDataGateway.Metadata.Cache;

/// <summary>
/// Non-head assets are sometimes stored as the head asset in a version stack cache entry, if they
/// were added to a version stack either locally (as a result of the user editing easily cached
/// metadata, for example) or if they were refreshed by a call to the remote version stack
/// endpoint.
/// </summary>
public record VersionStack
{
  /// <summary>
  /// Immutable ids in version stack, in descending order of uploadedAt, with the head first and
  /// the tail last.
  /// </summary>
  public required IReadOnlyList<string> AssetIds { get; init; }
}
