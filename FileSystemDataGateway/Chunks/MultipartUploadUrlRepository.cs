/*
 * Hands out multipart upload URLs and copy-part URLs for an asset's parts, fetching them from the
 * API client in batches and caching each part until its ExpiresAt. Upload-URL requests are written
 * to an unbounded channel by GetPartWithUrlsAsync and drained by a background consumer started in
 * the constructor. The consumer runs each request on its own task once a semaphore slot is free.
 * On a cache miss the handler works out the batch holding the part and requests that batch through
 * a keyed in-flight map. Copy-part lookups skip the queue: cached entries are reused and misses
 * are fetched in parallel chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Concurrency;
using FileSystemDataGateway.Drives;
using FrameApi;
using FrameApi.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileSystemDataGateway.Chunks;

public sealed class MultipartUploadUrlRepository : IMultipartUploadUrlRepository, IDisposable
{
  /// <summary>
  /// Cache key for an upload URL; as a record it compares by asset id and part number.
  /// </summary>
  public record UploadableUrlKey
  {
    public required string AssetId { get; init; }
    public required int PartNumber { get; init; }
  }
  private readonly IExpiringCache<UploadableUrlKey, CreateUrlBatchResponse.PartWithUrls> _partWithUrlsCache;

  /// <summary>
  /// Cache key for a copy URL; it includes the source asset and range, so the same part number
  /// copied from elsewhere is stored separately.
  /// </summary>
  public record CopyUrlKey
  {
    public required string AssetId { get; init; }
    public required string OriginalAssetId { get; init; }
    public required int PartNumber { get; init; }
    public required CreateUrlBatchRequest.Range Range { get; init; }
  }
  private readonly IExpiringCache<CopyUrlKey, CreateUrlBatchResponse.Part> _copyPartCache;

  /// <summary>
  /// Most parts sent in one API request, and the fixed batch length used beyond part 1000 when the
  /// total is unknown.
  /// </summary>
  private const int BatchSize = 1000;
  /// <summary>
  /// Keyed by asset and the first part of a batch, not by the requested part.
  /// </summary>
  private readonly KeyedInFlight<UploadableUrlKey, bool> _uploadablePartInFlight = new();
  private readonly SemaphoreSlim _semaphore;
  private readonly CancellationTokenSource _disposeTokenSource = new();
  private readonly DriveConfig _driveConfig;
  private readonly IFrameApiClient _frameApiClient;
  private readonly ILogger<MultipartUploadUrlRepository> _logger;

  private record GetUploadablePartRequest
  {
    public required string AssetId { get; init; }
    public required int PartNumber { get; init; }
    public required int? TotalParts { get; init; }
    /// <summary>
    /// Completing this completes the task returned to the caller of GetPartWithUrlsAsync.
    /// </summary>
    public required TaskCompletionSource<CreateUrlBatchResponse.PartWithUrls> Tcs { get; init; }
  }

  private readonly Channel<GetUploadablePartRequest> _requestChannel = Channel.CreateUnbounded<GetUploadablePartRequest>();

  /// <summary>
  /// Requests written but not yet taken by the consumer.
  /// </summary>
  public int RequestChannelCount => _requestChannel.Reader.Count;

  public MultipartUploadUrlRepository(
    DriveConfig driveConfig,
    IFrameApiClient frameApiClient,
    IExpiringCache<UploadableUrlKey, CreateUrlBatchResponse.PartWithUrls> partWithUrlsCache,
    IExpiringCache<CopyUrlKey, CreateUrlBatchResponse.Part> copyPartCache,
    ILogger<MultipartUploadUrlRepository> logger,
    int? parallelism = null)
  {
    _driveConfig = driveConfig;
    _frameApiClient = frameApiClient;
    _partWithUrlsCache = partWithUrlsCache;
    _copyPartCache = copyPartCache;
    _logger = logger;
    // Caps how many queued requests are handled at once; 5 when not given.
    _semaphore = new SemaphoreSlim(parallelism ?? 5);
    // The consumer is not awaited; it runs until Dispose cancels its token.
    Task.Run(ConsumeRequestsQueue);
  }

  public void Dispose()
  {
    _disposeTokenSource.Cancel();
    _disposeTokenSource.Dispose();
    _semaphore.Dispose();
  }

  public Task<CreateUrlBatchResponse.PartWithUrls> GetPartWithUrlsAsync(
    string assetId, int partNumber, int? totalParts = null)
  {
    // RunContinuationsAsynchronously keeps the caller's continuations from running inline on the
    // worker that sets the result.
    var tcs = new TaskCompletionSource<CreateUrlBatchResponse.PartWithUrls>(TaskCreationOptions.RunContinuationsAsynchronously);
    var request = new GetUploadablePartRequest
    {
      AssetId = assetId,
      PartNumber = partNumber,
      TotalParts = totalParts,
      Tcs = tcs,
    };
    // The channel is unbounded and is not completed here, so the write does not wait.
    _requestChannel.Writer.TryWrite(request);
    return tcs.Task;
  }

  private Task ConsumeRequestsQueue() =>
    _requestChannel.Reader.ConsumeUntilCancelledAsync(async request =>
    {
      // The slot is taken before the handler starts, so requests beyond the limit stay queued in
      // the channel.
      var slot = await _semaphore.AcquireSlotAsync();
      _ = Task.Run(async () =>
      {
        try
        {
          var result = await HandleGetUploadablePartRequestAsync(request.AssetId, request.PartNumber, request.TotalParts);
          request.Tcs.TrySetResult(result);
        }
        catch (Exception ex)
        {
          request.Tcs.SetException(ex);
        }
        finally
        {
          // Released on success and on failure alike, so a failed request does not shrink the
          // pool.
          slot.Dispose();
        }
      });
    }, _disposeTokenSource.Token, _logger);

  private async Task<CreateUrlBatchResponse.PartWithUrls> HandleGetUploadablePartRequestAsync(
    string assetId, int partNumber, int? totalParts)
  {
    // Accepted part numbers are 1 to 10000.
    ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(partNumber, 0);
    ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(partNumber, 10001);
    var key = new UploadableUrlKey
    {
      AssetId = assetId,
      PartNumber = partNumber,
    };
    if (_partWithUrlsCache.TryGetValue(key, out var cached))
    {
      return cached;
    }

    int batchStart, batchCount;
    // With a known total the batch is aligned to min(1000, total): for total 2500 and part 2100,
    // start is 2001 and count min(1000, 500) = 500; for total 7 and part 5, start 1 and count 7.
    if (totalParts is { } tp)
    {
      var adaptiveBatchSize = Math.Min(BatchSize, tp);
      batchStart = ((partNumber - 1) / adaptiveBatchSize) * adaptiveBatchSize + 1;
      batchCount = Math.Min(adaptiveBatchSize, tp - batchStart + 1);
    }
    else
    {
      (batchStart, batchCount) = ComputeBatchStartAndCount(partNumber);
    }

    // Every part in the batch maps to the same key, because it uses the batch's first part number.
    var batchKey = new UploadableUrlKey { AssetId = assetId, PartNumber = batchStart };
    await _uploadablePartInFlight.GetOrAddAsync(batchKey, () => GetUrlBatchAsync(assetId, batchStart, batchCount));
    // The in-flight result only signals completion; the part itself is read from the cache that
    // GetUrlBatchAsync filled.
    _partWithUrlsCache.TryGetValue(key, out var single);
    return single!;
  }

  /// <summary>
  /// Requests parts batchStart through batchStart + batchCount - 1 and caches each returned part
  /// under its own number.
  /// </summary>
  private async Task<bool> GetUrlBatchAsync(string assetId, int batchStart, int batchCount)
  {
    var parts = new List<CreateUrlBatchRequest.Part>(batchCount);
    for (var i = 0; i < batchCount; ++i)
    {
      parts.Add(new() { Number = batchStart + i });
    }
    var request = new CreateUrlBatchRequest { Parts = parts };
    var assetAddress = new AssetAddress
    {
      AccountId = _driveConfig.AccountId,
      ProjectId = _driveConfig.ProjectId,
      AssetId = assetId,
    };

    var response = await _frameApiClient.CreateUrlBatchAsync(assetAddress, request);
    foreach (var encodedPart in response.Parts)
    {
      // A part without upload URLs fails the call; parts cached earlier in the loop stay cached.
      if (encodedPart is not CreateUrlBatchResponse.PartWithUrls part)
      {
        throw new Exception("Expected PartWithUrls but did not get one");
      }
      var wholeKey = new UploadableUrlKey
      {
        AssetId = assetId,
        PartNumber = encodedPart.Number,
      };

      _partWithUrlsCache.Set(wholeKey, part, part.ExpiresAt);
    }
    return true;
  }

  public async Task<IReadOnlyList<CreateUrlBatchResponse.Part>> GetCopyPartBatchAsync(
    string assetId, IReadOnlyList<CopyPartSpec> specs)
  {
    foreach (var spec in specs)
    {
      ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(spec.PartNumber, 0);
      ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(spec.PartNumber, 10001);
    }

    // Results keep the order of specs: hits are filled at once, and misses keep their original
    // index.
    var result = new CreateUrlBatchResponse.Part[specs.Count];
    var pending = new List<(int Index, CopyPartSpec Spec)>();
    for (var i = 0; i < specs.Count; ++i)
    {
      var key = ToCopyUrlKey(assetId, specs[i]);
      if (_copyPartCache.TryGetValue(key, out var cached))
      {
        result[i] = cached;
        continue;
      }
      pending.Add((i, specs[i]));
    }
    if (pending.Count == 0)
    {
      return result;
    }

    // fetched follows the order of pending, so fetched[i] goes back to pending[i].Index.
    var fetched = await FetchCopyPartsAsync(assetId, pending.Select(m => m.Spec).ToList());
    for (var i = 0; i < pending.Count; ++i)
    {
      result[pending[i].Index] = fetched[i];
    }
    return result;
  }

  private async Task<IReadOnlyList<CreateUrlBatchResponse.Part>> FetchCopyPartsAsync(
    string assetId, List<CopyPartSpec> specs)
  {
    var assetAddress = new AssetAddress
    {
      AccountId = _driveConfig.AccountId,
      ProjectId = _driveConfig.ProjectId,
      AssetId = assetId,
    };

    // Specs are split into chunks of up to 1000 that are sent at once, e.g. 2500 specs as 1000,
    // 1000 and 500; WhenAll returns responses in chunk order.
    var responses = await Task.WhenAll(specs.Chunk(BatchSize).Select(async batch =>
    {
      var request = new CreateUrlBatchRequest
      {
        Parts = batch.Select(BuildPartFromSpec).ToList(),
      };
      var response = await _frameApiClient.CreateUrlBatchAsync(assetAddress, request);
      // The count check keeps the positional mapping of returned parts onto specs in line.
      if (response.Parts.Count != batch.Length)
      {
        throw new InvalidOperationException(
          $"Server returned {response.Parts.Count} copy parts for a batch of {batch.Length} requests");
      }
      return response;
    }));

    var result = new CreateUrlBatchResponse.Part[specs.Count];
    var index = 0;
    // index runs across all responses in chunk order, so the nth returned part is cached and
    // returned for specs[n].
    foreach (var response in responses)
    {
      foreach (var encodedPart in response.Parts)
      {
        if (encodedPart is not CreateUrlBatchResponse.Part copyPart)
        {
          throw new InvalidOperationException("Unexpected server response for copy part without copy urls");
        }
        _copyPartCache.Set(ToCopyUrlKey(assetId, specs[index]), copyPart, copyPart.ExpiresAt);
        result[index] = copyPart;
        index += 1;
      }
    }
    return result;
  }

  private static CreateUrlBatchRequest.Part BuildPartFromSpec(CopyPartSpec spec) => new()
  {
    Number = spec.PartNumber,
    OriginalAssetId = spec.OriginalAssetId,
    Range = spec.Range,
  };

  private static CopyUrlKey ToCopyUrlKey(string assetId, CopyPartSpec spec) => new()
  {
    AssetId = assetId,
    OriginalAssetId = spec.OriginalAssetId,
    PartNumber = spec.PartNumber,
    Range = spec.Range,
  };

  /// <summary>
  /// Fixed tiers when the total is unknown: part 1 alone, then 2–10, 11–100 and 101–1000, then
  /// blocks of 1000; part 1500 gives (1499 / 1000 * 1000 + 1, 1000) = (1001, 1000).
  /// </summary>
  private static (int, int) ComputeBatchStartAndCount(int partNumber) =>
    partNumber switch
    {
      1 => (1, 1),
      <= 10 => (2, 9),
      <= 100 => (11, 90),
      <= BatchSize => (101, 900),
      _ => ((partNumber - 1) / BatchSize * BatchSize + 1, BatchSize)
    };
}
