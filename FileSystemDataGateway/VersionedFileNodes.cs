namespace FileSystemDataGateway;

/// <summary>The file nodes of one version stack, head first.</summary>
public record VersionedFileNodes(IEnumerable<FileNode> Versions);
