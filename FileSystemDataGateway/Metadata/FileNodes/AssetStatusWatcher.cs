using FileSystemDataGateway.Drives;
using FrameApi;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Asset statuses in the remote API often update slowly, and this type watches for
/// the moment when an asset's status is visible as "uploaded".
/// </summary>
public sealed class AssetStatusWatcher(
  IFrameApiClient frameApiClient,
  DriveConfig driveConfig,
  ILogger<AssetStatusWatcher> logger,
  Func<int, CancellationToken, Task>? backoffFn = null)
{
  private IFrameApiClient _frameApiClient = frameApiClient;
  private DriveConfig _driveConfig = driveConfig;
  private ILogger<AssetStatusWatcher> _logger = logger;

  // Transcoding may happen slowly in the background, so a transcoded asset also counts as uploaded.
  private static readonly string[] DesiredStatuses = ["uploaded", "transcoded"];

  private readonly int? _maxRetryAttempts = 10_000;
  private readonly Func<int, CancellationToken, Task> _retryDelay = backoffFn ?? Backoff.Default.DelayWithJitterAsync;

  /// <summary>
  /// Uses exponential backoff to wait for an asset to be uploaded, and then returns its record.
  /// </summary>
  public async Task<FrameAsset?> WaitForAssetStatus(string assetId, ulong size)
  {
    for (var i = 0; i < _maxRetryAttempts; i++)
    {
      try
      {
        var frameAsset = await _frameApiClient.GetAssetByIdAsync(_driveConfig.AccountId, _driveConfig.ProjectId,
          assetId);
        if (DesiredStatuses.Contains(frameAsset.Status) && frameAsset.Size == size)
          return frameAsset;
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Failed to wait for asset status to update (id {})", assetId);
      }

      await _retryDelay(i, CancellationToken.None);
    }

    _logger.LogError("Timed out confirming asset was uploaded (id {})", assetId);
    return null;
  }
}
