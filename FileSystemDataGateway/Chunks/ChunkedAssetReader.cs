/*
 * Reads one chunk of a Frame asset as a stream by turning the chunk index into an HTTP byte range
 * and asking the Frame client for that range. The client is given a callback that supplies a
 * download URL. The URL comes from an expiring cache keyed by asset id or, on a cache miss or a
 * forced refresh, from a new request whose result is cached until the URL's own expiry.
 */
using Concurrency;
using FrameApi;
using FrameApi.Client;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using System.Net.Http.Headers;

namespace FileSystemDataGateway.Chunks;

public class ChunkedAssetReader : IChunkedAssetReader
{
    private readonly DriveConfig _driveConfig;
    private readonly ChunkConfig _chunkConfig;
    private readonly IFrameApiClient _frameApiClient;
    private readonly IExpiringCache<string, AssetDownloadUrl> _assetDownloadUrls;
    private readonly KeyedInFlight<ChunkKey, AssetDownloadUrl> _inFlight = new();

    public ChunkedAssetReader(DriveConfig driveConfig, ChunkConfig chunkConfig, IFrameApiClient frameApiClient, IExpiringCache<string, AssetDownloadUrl> assetDownloadUrls)
    {
        _driveConfig = driveConfig;
        _chunkConfig = chunkConfig;
        _frameApiClient = frameApiClient;
        _assetDownloadUrls = assetDownloadUrls;
    }

    public async Task<Stream> ReadAsync(ChunkKey key)
    {
        // Multiplying the int MaxByteSize by a long keeps the offset in 64 bits; with the default
        // 5242880 bytes, index 2 gives start 10485760 and inclusive end 15728639.
        long start = _chunkConfig.MaxByteSize * (long)key.ChunkIndex;
        long end = _chunkConfig.MaxByteSize * ((long)key.ChunkIndex + 1) - 1;
        var range = new RangeHeaderValue(start, end);

        string assetId = AssertHasAssetId(key.FileNodeIdentity);
        return await _frameApiClient.GetAssetContentsAsync(
            async forceRefresh => await GetOrAddDownloadUrlAsync(key, forceRefresh),
            assetId,
            range);
    }

    private async Task<AssetDownloadUrl> GetOrAddDownloadUrlAsync(ChunkKey key, bool forceRefresh)
    {
        string assetId = AssertHasAssetId(key.FileNodeIdentity);

        // Never even reach for _inFlight if we can retrieve from cache
        if(!forceRefresh && _assetDownloadUrls.TryGetValue(assetId, out var url))
            return url;

        // Fetches go through _inFlight keyed by the full ChunkKey, while the cache is keyed only
        // by asset id.
        AssetDownloadUrl downloadUrl = await _inFlight.GetOrAddAsync(key, 
            () => _frameApiClient.GetAssetDownloadUrlAsync(
                _driveConfig.AccountId, 
                _driveConfig.ProjectId, 
                assetId));
        _assetDownloadUrls.Set(assetId, downloadUrl, downloadUrl.ExpiresAt);
        return downloadUrl;
    }

    private string AssertHasAssetId(IFileNodeIdentity identity)
    {
        if (identity.TryGetAssetId(out var assetId))
            return assetId;
        throw new Exception($"Can't read fileNode {identity.FileNodeId} from Frame because it has no assetId");
    }

}
