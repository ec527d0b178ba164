namespace FrameApi.ExecuteHandler;

public readonly record struct NetworkDelay(TimeSpan Period);

/// <summary>
/// Timings gathered while one request is executed (and retried).
/// </summary>
public class ExecuteMetrics
{
    /// <summary>
    /// Taken when the context is created: once per ExecuteAsync call, before the first attempt.
    /// </summary>
    public DateTimeOffset StartTime { get; } = DateTimeOffset.UtcNow;
    public Dictionary<string, NetworkDelay?> MovesNetworkDelays { get; } = new();
    public TimeSpan? LatestDownloadNetworkDelay { get; set; }
    public TimeSpan? LatestUploadNetworkDelay { get; set; }
}
