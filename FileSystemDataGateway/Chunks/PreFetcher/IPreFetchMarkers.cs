/*
 * Records read events as per-file-node prefetch markers, which can be looked up by identity or
 * cleared together.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks.PreFetcher;

public interface IPreFetchMarkers
{
    PrefetchMarker RecordRead(ReadEvent readEvent);

    bool TryGetMarker(IFileNodeIdentity fileNodeIdentity, [NotNullWhen(true)] out PrefetchMarker? marker);

    void Clear();
}
