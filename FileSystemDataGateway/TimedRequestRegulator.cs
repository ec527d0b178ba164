/*
 * Adjusts request concurrency from measured request durations. TimedRequestRate is pure
 * arithmetic: each duration is folded into a running average, a new concurrency target is picked
 * by comparing that average with an upper bound, and the target is smoothed by a second running
 * average. TimedRequestRegulator owns a DynamicSemaphore whose total slot count is the floor of
 * MaxInFlightRequests. Callers take slots from it and report durations through MonitorRequestAsync
 * or StartMonitorRequest. Each report replaces RequestRateParams under a lock and resizes the
 * semaphore.
 */
using System.Runtime.CompilerServices;
using Concurrency;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway;

public static class TimedRequestRate
{
    /// <summary>
    /// Holds two running averages, each with its own window weight.
    /// RequestTimeMillisRunningAverageUpperBound is the duration the average is compared against.
    /// MaxInFlightRequests is the raw target that becomes the slot count, and the inflight lower
    /// and upper bounds clamp it.
    /// </summary>
    public record Params
    {
        public long RequestTimeMillisRunningAverage { get; init; }
        public long RequestTimeMillisRunningAverageWindowSize { get; init; }
        public long RequestTimeMillisRunningAverageUpperBound { get; init; }
        public double MaxInFlightRequests { get; init; }
        public double MaxInflightRequestsRunningAverage { get; init; }
        public double MaxInflightRequestsRunningAverageWindowSize { get; init; }
        public long MaxInflightRequestsUpperBound { get; init; }
        public long MaxInflightRequestsLowerBound { get; init; }
    }

    /// <summary>
    /// Both the average and its bound start at 16000 ms, and concurrency starts at 5 slots. For
    /// example, a first 4000 ms sample gives an average of (16000*15+4000)/16 = 15250. That is
    /// below the bound, so the target becomes min(128, 5+1) = 6.
    /// </summary>
    public static Params InitialParamsForChunks()
    {
        return new Params
        {
            RequestTimeMillisRunningAverage = 16000,
            RequestTimeMillisRunningAverageWindowSize = 15,
            RequestTimeMillisRunningAverageUpperBound = 16000,

            MaxInFlightRequests = 5,
            MaxInflightRequestsRunningAverage = 5,
            MaxInflightRequestsRunningAverageWindowSize = 20,
            MaxInflightRequestsUpperBound = 128,
            MaxInflightRequestsLowerBound = 2
        };
    }

    /// <summary>
    /// The average and its bound both start at the target duration, so the first sample decides the
    /// direction. Concurrency starts at 10, and the lower bound defaults to 5 when none is given.
    /// </summary>
    public static Params InitialParamsForCustomDuration(
        long targetRequestDurationMillis,
        int? minInFlightRequests = null)
    {
        var requiredMinInFlightRequests = minInFlightRequests ?? 5;
        return new Params
        {
            RequestTimeMillisRunningAverage = targetRequestDurationMillis,
            RequestTimeMillisRunningAverageWindowSize = 15,
            RequestTimeMillisRunningAverageUpperBound = targetRequestDurationMillis,

            MaxInFlightRequests = 10,
            MaxInflightRequestsRunningAverage = 10,
            MaxInflightRequestsRunningAverageWindowSize = 20,
            MaxInflightRequestsUpperBound = 128,
            MaxInflightRequestsLowerBound = requiredMinInFlightRequests
        };
    }

    public static Params AdjustParams(long requestDurationMillis, Params currentParams)
    {
        // This uses long arithmetic, so the division truncates. The old average is weighted by the
        // window size and the new sample by one. For example, 16000 with window 15 and a 32000 ms
        // sample gives 272000/16 = 17000.
        var newRequestTimeMillisRunningAverage = (
            currentParams.RequestTimeMillisRunningAverage * currentParams.RequestTimeMillisRunningAverageWindowSize +
            requestDurationMillis) / (currentParams.RequestTimeMillisRunningAverageWindowSize + 1);

        // The new raw target is derived from the smoothed concurrency average, not from the
        // previous raw target, so single samples move it by at most about one slot.
        var newMaxInFlightRequests = NextMaxInflightRequestsForCurrentSample(
            currentParams,
            newRequestTimeMillisRunningAverage);

        // do the same running average calc for MaxInflightRequests
        var newMaxInflightRequestsRunningAverage = (
            currentParams.MaxInflightRequestsRunningAverageWindowSize *
            currentParams.MaxInflightRequestsRunningAverage +
            newMaxInFlightRequests) / (currentParams.MaxInflightRequestsRunningAverageWindowSize + 1);

        // Window sizes and bounds carry over unchanged. Only the two averages and the raw target
        // change.
        return currentParams with
        {
            MaxInFlightRequests = newMaxInFlightRequests,
            MaxInflightRequestsRunningAverage = newMaxInflightRequestsRunningAverage,
            RequestTimeMillisRunningAverage = newRequestTimeMillisRunningAverage
        };
    }

    /// <summary>
    /// Above the bound, concurrency is cut: the smoothed average is divided by how many whole times
    /// the bound fits into the average, minus one, but never below the lower bound. Below the
    /// bound, concurrency becomes the smoothed average plus one, capped at the upper bound. Exactly
    /// at the bound, the raw target is kept. For example, with an average of 40000, a bound of
    /// 16000 and a smoothed value of 10, the multiple is 2, so the result is max(2, 10/2-1) = 4.
    /// </summary>
    internal static double NextMaxInflightRequestsForCurrentSample(
        Params currentParams,
        long newRequestTimeMillisRunningAverage)
    {
        var newMaxInFlightRequests = currentParams.MaxInFlightRequests;

        // should we decrease concurrency?
        if (newRequestTimeMillisRunningAverage > currentParams.RequestTimeMillisRunningAverageUpperBound)
        {
            // A zero bound would divide by zero, so the multiple falls back to 1. Any average from
            // 1 to 2 times the bound also gives 1, so the cut is just one slot.
            var multiple = currentParams.RequestTimeMillisRunningAverageUpperBound == 0L
                ? 1L
                : newRequestTimeMillisRunningAverage / currentParams.RequestTimeMillisRunningAverageUpperBound;
            newMaxInFlightRequests =
                Math.Max(
                    currentParams.MaxInflightRequestsLowerBound,
                    currentParams.MaxInflightRequestsRunningAverage / multiple - 1);
        }

        // should we increase concurrency?
        if (newRequestTimeMillisRunningAverage < currentParams.RequestTimeMillisRunningAverageUpperBound)
        {
            newMaxInFlightRequests =
                Math.Min(
                    currentParams.MaxInflightRequestsUpperBound,
                    currentParams.MaxInflightRequestsRunningAverage + 1);
        }

        return newMaxInFlightRequests;
    }
}

public sealed class StopWatchFactory : IStopWatchFactory
{
    /// <summary>
    /// Each call returns a stopwatch that is already running.
    /// </summary>
    public IStopWatch Create()
    {
        return new AppStopWatch();
    }
}

public sealed class AppStopWatch : IStopWatch
{
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();

    public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;
}

/// <summary>
/// This class regulates how many requests are in flight at any given time.
/// It does this by adjusting the total number of slots in the semaphore.
/// It uses the timing of requests to inform it of whether it should increase or decrease the number of in flight requests.
/// If the average request time goes up, it decreases the number of in flight requests.
/// If the average request time goes down, it increases the number of in flight requests.
/// </summary>
public class TimedRequestRegulator : ITimedRequestRegulator, ITimedRequestMonitor
{
    private readonly ILogger _logger;
    private readonly string _regulatorNameToLog;
    private readonly IStopWatchFactory _factory;
    public TimedRequestRate.Params RequestRateParams { get; private set; }
    public int AvailableSlots => _dynamicSemaphore.AvailableSlots;
    public int TargetTotalSlots => _dynamicSemaphore.TargetTotalSlots;
    public int SlotsInUse => _dynamicSemaphore.SlotsInUse;

    private readonly DynamicSemaphore _dynamicSemaphore = new();

    /// <summary>
    /// Construction goes through the ForChunks and ForCustomDuration factories. The semaphore
    /// starts at the floor of the initial MaxInFlightRequests: 5 for chunks and 10 for custom
    /// durations.
    /// </summary>
    private TimedRequestRegulator(
        TimedRequestRate.Params requestRateParams,
        string regulatorNameToLog,
        ILogger logger,
        IStopWatchFactory? factory = null)
    {
        _regulatorNameToLog = regulatorNameToLog;
        _logger = logger;
        RequestRateParams = requestRateParams;
        _dynamicSemaphore.SetTotalSlotCount(Convert.ToInt32(Math.Floor(requestRateParams.MaxInFlightRequests)));
        _factory = factory ?? new StopWatchFactory(); //for testing
    }

    public static TimedRequestRegulator ForChunks(
        string regulatorNameToLog,
        ILogger logger,
        IStopWatchFactory? factory = null)
    {
        var requestRateParams = TimedRequestRate.InitialParamsForChunks();
        return new TimedRequestRegulator(requestRateParams, regulatorNameToLog, logger, factory);
    }

    // targetRequestDurationMillis describes how long one iteration is - e.g., each page is going to wait up to 30 seconds
    public static TimedRequestRegulator ForCustomDuration(
        long targetRequestDurationMillis,
        string regulatorNameToLog,
        ILogger logger,
        int? minInFlightRequests = null,
        IStopWatchFactory? factory = null)
    {
        // The given duration becomes both the starting average and the upper bound, so requests
        // slower than it shrink concurrency and faster ones grow it.
        var requestRateParams = TimedRequestRate.InitialParamsForCustomDuration(
            targetRequestDurationMillis,
            minInFlightRequests);
        return new TimedRequestRegulator(requestRateParams, regulatorNameToLog, logger, factory);
    }

    public IDisposable? TryAcquireSlot() => _dynamicSemaphore.TryAcquireSlot();

    public Task<IDisposable> AcquireSlotAsync(CancellationToken token = default) =>
        _dynamicSemaphore.AcquireSlotAsync(token);

    /// <summary>
    /// Only times the request and feeds the result into the rate; it does not take a slot itself.
    /// The scaling factor turns a batched request into a per-unit duration: a 3000 ms request with
    /// factor 3 reports 1000 ms. A factor of zero or less throws before the request starts.
    /// </summary>
    public async Task MonitorRequestAsync(Func<Task> request, int scalingFactor = 1)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(scalingFactor, 0);
        var stopwatch = _factory.Create();
        try
        {
            await request();
            var duration = stopwatch.ElapsedMilliseconds / scalingFactor;
            duration = Math.Max(duration, 1); //1 millis minimum duration, to avoid divide by zero in AdjustParams()
            AdjustRequestRate(duration);
        }
        catch
        {
            // A failed request reports at least the current running average, and then twice that.
            // For example, a failure after 500 ms with an average of 16000 reports 32000. That
            // raises the average to 17000, above the bound, so concurrency drops. The bare catch
            // applies this to every exception, and throw rethrows the same exception.
            var duration = stopwatch.ElapsedMilliseconds / scalingFactor;
            duration = Math.Max(duration, RequestRateParams.RequestTimeMillisRunningAverage);
            // enforce a penalty for failed requests, to encourage throttling
            AdjustRequestRate(duration * 2);
            throw;
        }
    }

    /// <summary>
    /// Timing starts now and is reported when the returned object's callback runs. Unlike
    /// MonitorRequestAsync, this path uses Stopwatch directly instead of the factory, and applies
    /// no scaling, no 1 ms minimum and no failure penalty.
    /// </summary>
    public IDisposable StartMonitorRequest()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        return new DisposeNotifier(() => AdjustRequestRate(stopwatch.ElapsedMilliseconds));
    }

    /// <summary>
    /// Synchronized locks on the instance, so concurrent reports cannot interleave their
    /// read-modify-write of RequestRateParams.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void AdjustRequestRate(long requestDurationMillis)
    {
        RequestRateParams = TimedRequestRate.AdjustParams(requestDurationMillis, RequestRateParams);
        // Fractional targets are floored, so 6.9 gives 6 slots. The change is only logged when it
        // differs from the current target, but the count is set on every report.
        var newTotalSlots = Convert.ToInt32(Math.Floor(RequestRateParams.MaxInFlightRequests));
        if (newTotalSlots != _dynamicSemaphore.TargetTotalSlots)
        {
            _logger.LogTrace(
                "Adjusting {Name} max total in flight requests to {Total}",
                _regulatorNameToLog,
                newTotalSlots);
        }

        _dynamicSemaphore.SetTotalSlotCount(newTotalSlots);
    }
}
