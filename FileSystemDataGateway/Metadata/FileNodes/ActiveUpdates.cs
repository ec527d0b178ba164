namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// The PathWhenOpened is used to help match file handles to SingleWriter processors, which
/// are bound to the initial file name.
/// </summary>
internal sealed record ActiveUpdates
{
  /// <summary>
  /// Init-only, so it keeps the name from open time even if the file is later renamed.
  /// </summary>
  public required string PathWhenOpened { get; init; }
  
  public required LastModifiedAtUpdates LastModifiedAtUpdates { get; init; }

  public required ContentChange ContentChange { get; init; }
}
