/*
 * Computes retry delays that grow with the cube of the request count, capped at MaxDelay, then
 * scales them by an injected jitter factor before awaiting them. NoDelayAsync matches the
 * DelayAsyncFn shape but only yields.
 */
namespace Prelude;

public class Backoff
{
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(2);
    public delegate Task DelayAsyncFn(int requestCount,
        CancellationToken token = default);

    private Func<double> _genJitter;

    public Backoff(Func<double> jitter)
    {
        _genJitter = jitter;
    }

    public static TimeSpan CalculateDelay(int requestCount)
    {
        const double staticFactor = 300;
        const double intensity = 3;

        // Example: request 2 gives 300 ms * 8 = 2.4 s, while request 8 gives 153.6 s and is capped
        // to 120 s.
        var delaySeconds = TimeSpan.FromMilliseconds(staticFactor) *
                           Math.Pow(requestCount, intensity);

        return delaySeconds > MaxDelay ? MaxDelay : delaySeconds;
    }

    public static Backoff Default { get; } = new(DefaultJitter);

    private static double DefaultJitter()
    {
        // Gives a factor in [0.5, 1.5), so a jittered delay can be up to half shorter or longer.
        return Random.Shared.NextDouble() + 0.5;
    }

    public TimeSpan CalculateDelayWithJitter(int requestCount)
    {
        return _genJitter() * CalculateDelay(requestCount);
    }

    public Task DelayWithJitterAsync(int requestCount,
        CancellationToken token = default)
    {
        return Task.Delay(CalculateDelayWithJitter(requestCount), token);
    }

    public static async Task NoDelayAsync(int requestCount,
        CancellationToken token = default)
    {
        await Task.Yield();
    }
}
