#region

using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Metadata;

#endregion

namespace FileSystemDataGateway.FileHandles;

public interface IFileHandlesRepository
{
    /// <summary>
    ///     Create a <see cref="IHardFileHandle" /> for an existing file node. <paramref name="attribute" /> carries the
    ///     asset-scope linkage matching the FastMeta head; pass null only for test compatibility.
    /// </summary>
    IHardFileHandle CreateForExistingFileNode(
        IFileNodeIdentity fileNodeIdentity,
        string filePath,
        Metadata.FileNodes.TryFetchFileNode tryFetchFileNode,
        FileHandleAttributeData? attribute = null);

    /// <summary>
    /// New files are created asynchronously, while the directory variant below is synchronous. Both
    /// return a synthetic node alongside the handle.
    /// </summary>
    Task<(IHardFileHandle FileHandle, FileNode SyntheticFileNode)> CreateForNewFileAsync(
        IFileNodeIdentity parentFolderIdentity,
        string filePath,
        Metadata.FileNodes.TryFetchFileNode tryFetchFileNode);

    (IHardFileHandle FileHandle, FileNode SyntheticFileNode) CreateForNewDirectory(
        IFileNodeIdentity parentFolderIdentity,
        string directoryPath,
        Metadata.FileNodes.TryFetchFileNode tryFetchFileNode);

    bool TryGet(
        string fileHandleId,
        [NotNullWhen(true)] out IFileHandle? fileHandle);

    /// <summary>
    /// Non-try lookup. Use TryGet when the handle id may be unknown.
    /// </summary>
    IFileHandle Get(string fileHandleId);

    /// <summary>
    /// Attribute data is required here, unlike the optional attribute for existing file nodes.
    /// </summary>
    SymlinkFileHandle CreateForExistingSymLinkFileNode(string path, FileHandleAttributeData attributeData);
}
