using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks.PreFetcher;

public record ReadEvent
{
    public required DateTimeOffset Timestamp { get; init; }
    public required FileNode Source { get; init; }
    public WritableChunkManifest? Manifest { get; init; }
    public required ulong SourceChunkCount { get; init; }
    public required ulong Offset { get; init; }
    public required ulong Length { get; init; }
    public IFileNodeIdentity FileIdentity => Source.FileNodeIdentity;
}
