namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// One part of the destination file.
/// </summary>
public record ResumablePart
{
    public required int PartIndex { get; init; }

    public required string PartId { get; init; }

    public required string SourceAssetId { get; init; }

    public required ResumableChunk[] Chunks { get; init; }

    /// <summary>
    /// Required only forces the property to be assigned; a part assigned null here has IsCopy
    /// false.
    /// </summary>
    public bool IsCopy => SourceAssetId is not null;
}

/// <summary>
/// One chunk of a part.
/// </summary>
public record ResumableChunk
{
    public required int SizeBytes { get; init; }

    public bool IsEmpty { get; init; }
}
