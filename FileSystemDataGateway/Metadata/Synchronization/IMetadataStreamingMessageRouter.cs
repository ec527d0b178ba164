/*
 * Routes an update given a parent asset ID and an asset ID; disposable.
 */
namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataStreamingMessageRouter : IDisposable
{
    void RouteUpdate(string parentAssetId, string assetId);
}
