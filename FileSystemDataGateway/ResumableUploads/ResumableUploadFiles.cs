namespace FileSystemDataGateway.ResumableUploads;

// everything one pass over the per-file-node journal folders turned up: the files on disk and the
// file node ids holding an asset-id mapping.
public sealed record ResumableUploadFiles(
    IReadOnlyCollection<string> ManifestPaths,
    IReadOnlyCollection<string> IntentPaths,
    IReadOnlyCollection<string> MappedFileNodeIds);
