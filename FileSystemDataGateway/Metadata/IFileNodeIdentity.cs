/*
 * A file node ID whose asset ID can be tried now or awaited.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata;

public interface IFileNodeIdentity
{
    string FileNodeId { get; }

    bool TryGetAssetId([NotNullWhen(true)] out string? assetId);

    Task<string> WaitForAssetId(CancellationToken token = default);
}
