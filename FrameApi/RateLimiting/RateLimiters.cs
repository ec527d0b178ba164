using System.Diagnostics.CodeAnalysis;
using System.Threading.RateLimiting;
using ConfigurationSupport;

namespace FrameApi.RateLimiting;

/// <summary>
/// The download and upload bandwidth limits, following the MAX_*_MEGABITS_PER_SECOND settings.
/// </summary>
public class RateLimiters(AppConfig appConfig) : IRateLimiters
{
    public IRateLimiter DownloadRateLimiter { get; } = new BandwidthRateLimiter(appConfig, Settings.MaxDownloadMegabitsPerSecond);
    public IRateLimiter UploadRateLimiter { get; } = new BandwidthRateLimiter(appConfig, Settings.MaxUploadMegabitsPerSecond);
}

/// <summary>
/// Limits bytes per second to the megabits per second of a setting; no limit while the setting is unset.
/// </summary>
public class BandwidthRateLimiter : IRateLimiter
{
    private const int BytesPerMegabit = 125_000;
    private readonly AppConfig _appConfig;
    private readonly Setting _setting;
    private volatile Limit? _limit;

    private sealed record Limit(int Mbps, TokenBucketRateLimiter Limiter);

    public BandwidthRateLimiter(AppConfig appConfig, Setting setting)
    {
        _appConfig = appConfig;
        _setting = setting;
        appConfig.AttachObserver(setting, OnLimitChanged);
    }

    private void OnLimitChanged()
    {
        var mbps = _appConfig.TryGetConfigValueAsInt(_setting, true);
        var old = _limit;
        _limit = mbps is > 0 ? new Limit(mbps.Value, CreateLimiter(mbps.Value * BytesPerMegabit)) : null;
        old?.Limiter.Dispose();
    }

    private static TokenBucketRateLimiter CreateLimiter(int bytesPerSecond) => new(new TokenBucketRateLimiterOptions
    {
        TokenLimit = bytesPerSecond,
        TokensPerPeriod = bytesPerSecond,
        ReplenishmentPeriod = TimeSpan.FromSeconds(1),
        QueueLimit = int.MaxValue,
        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
        AutoReplenishment = true
    });

    [MemberNotNullWhen(true, nameof(Statistics), nameof(ActiveRateLimitMbps))]
    public bool IsActive => _limit != null;

    public int? ActiveRateLimitMbps => _limit?.Mbps;

    public RateLimiterStatistics? Statistics => _limit?.Limiter.GetStatistics();

    public async ValueTask AcquireAsync(int permitCount, CancellationToken cancellationToken = default)
    {
        var limit = _limit;
        if (limit == null) return;
        // A single request may not exceed the bucket's size: take larger counts in bucket-sized slices.
        var bucket = limit.Mbps * BytesPerMegabit;
        for (var remaining = permitCount; remaining > 0; remaining -= bucket)
        {
            using var lease = await limit.Limiter.AcquireAsync(Math.Min(remaining, bucket), cancellationToken);
            if (!lease.IsAcquired) return; // the limit was replaced meanwhile
        }
    }
}
