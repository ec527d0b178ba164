/*
 * Keeps a concurrent set of file node identities that callers add and remove. CleanUpAsync goes
 * over a snapshot of the set and deletes each identity's asset through the API. An identity leaves
 * the set once its asset is deleted, is already gone, or never had an asset id. Any other failure
 * is logged and the identity stays tracked, so a later call retries it.
 */
using System.Net;
using Concurrency;
using FileSystemDataGateway.Drives;
using FrameApi;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Remembers the file nodes whose create has not finished. When uploads are cancelled, the assets Frame already made
/// for them are deleted, so no half-made asset is left behind.
/// </summary>
public class UploadCancellationCleaner(IFrameApiClient frameApiClient, DriveConfig driveConfig, ILogger<UploadCancellationCleaner> logger)
    : IUploadCancellationCleaner
{
    private readonly ConcurrentSet<IFileNodeIdentity> _unfinished = new();

    public void Track(IFileNodeIdentity identity) => _unfinished.Add(identity);

    public void Untrack(IFileNodeIdentity identity) => _unfinished.Remove(identity);

    public async Task CleanUpAsync(CancellationToken token)
    {
        foreach (var identity in _unfinished.ToArray())
        {
            token.ThrowIfCancellationRequested();
            // Without an asset id there is no asset to delete.
            if (!identity.TryGetAssetId(out var assetId))
            {
                Untrack(identity);
                continue;
            }

            try
            {
                // WaitAsync stops waiting when the token fires, but the delete request itself may
                // still complete.
                await frameApiClient.DeleteAssetAsync(new DeleteAssetRequest
                {
                    AssetAddress = new AssetAddress
                    {
                        AccountId = driveConfig.AccountId,
                        ProjectId = driveConfig.ProjectId,
                        AssetId = assetId
                    }
                }).WaitAsync(token);
                Untrack(identity);
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                Untrack(identity);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Failed to delete the unfinished asset {AssetId} of fnid:{FileNodeId}", assetId, identity.FileNodeId);
            }
        }
    }
}
