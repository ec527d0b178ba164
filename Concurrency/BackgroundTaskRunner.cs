using Microsoft.Extensions.Logging;

namespace Concurrency;

/// <summary>
/// Runs <c>work</c> in a background loop, once every <c>interval</c>, until stopped. A failing run is logged and the
/// loop goes on. The runner can be started again after a stop.
/// </summary>
public sealed class BackgroundTaskRunner : IDisposable
{
    private readonly Func<CancellationToken, Task> _work;
    private readonly TimeSpan _interval;
    private readonly ILogger _logger;
    private readonly bool _runImmediately;
    private readonly object _lock = new();

    /// <summary>
    /// Replaced after each stop because a cancelled source cannot be reset; the new one lets the
    /// runner start again.
    /// </summary>
    private CancellationTokenSource _stopSource = new();
    private Task _loopTask = Task.CompletedTask;
    private bool _isActive;
    private bool _isDisposed;

    public BackgroundTaskRunner(Func<CancellationToken, Task> work, TimeSpan interval, ILogger logger, bool runImmediately = true)
    {
        _work = work;
        _interval = interval;
        _logger = logger;
        _runImmediately = runImmediately;
    }

    public BackgroundTaskRunner(Func<Task> work, TimeSpan interval, ILogger logger, bool runImmediately = true)
        : this(_ => work(), interval, logger, runImmediately)
    {
    }

    public BackgroundTaskRunner(Action work, TimeSpan interval, ILogger logger, bool runImmediately = true)
        : this(FromAction(_ => work()), interval, logger, runImmediately)
    {
    }

    public BackgroundTaskRunner(Action<CancellationToken> work, TimeSpan interval, ILogger logger, bool runImmediately = true)
        : this(FromAction(work), interval, logger, runImmediately)
    {
    }

    public bool IsRunnerActive
    {
        get { lock (_lock) return _isActive; }
    }

    public bool TryStart()
    {
        lock (_lock)
        {
            if (_isDisposed || _isActive)
            {
                return false;
            }

            _isActive = true;
            // Taken under the lock, so a running loop keeps its own token after TryStop swaps in a
            // new source.
            var token = _stopSource.Token;
            _loopTask = Task.Run(() => RunLoopAsync(token));
            return true;
        }
    }

    public bool TryStop()
    {
        lock (_lock)
        {
            var wasActive = _isActive;
            _isActive = false;
            _stopSource.Cancel();
            // After dispose no fresh source is made, so the stop source stays cancelled.
            if (!_isDisposed)
            {
                _stopSource = new CancellationTokenSource();
            }

            return wasActive;
        }
    }

    public async Task TryStopAndWaitAsync()
    {
        Task loopTask;
        // Reading the loop task and stopping share one lock, so a concurrent TryStart cannot slip
        // a new loop in between. The nested lock in TryStop re-enters on the same thread.
        lock (_lock)
        {
            loopTask = _loopTask;
            TryStop();
        }

        // Waits for a work run in progress as well; work that ignores its token delays this
        // return.
        await loopTask;
    }

    /// <summary>Runs <c>work</c> once in the background now, apart from the loop; a stop or dispose cancels it.</summary>
    public void StartTaskOnce(CancellationToken token = default)
    {
        CancellationTokenSource linked;
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            // Linked so that a stop, a dispose or the caller's token each cancel this run.
            linked = CancellationTokenSource.CreateLinkedTokenSource(_stopSource.Token, token);
        }

        _ = Task.Run(async () =>
        {
            using (linked)
            {
                await RunOnceAsync(linked.Token);
            }
        });
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _isActive = false;
            _stopSource.Cancel();
        }
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        try
        {
            if (!_runImmediately)
            {
                // With runImmediately off, the first run waits one full interval.
                await Task.Delay(_interval, token);
            }

            while (!token.IsCancellationRequested)
            {
                await RunOnceAsync(token);
                // The interval counts from the end of a run, so runs never overlap. For example, a
                // 1-minute interval and a 10-second run start runs 70 seconds apart.
                await Task.Delay(_interval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task RunOnceAsync(CancellationToken token)
    {
        try
        {
            await _work(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Background task failed");
        }
    }

    private static Func<CancellationToken, Task> FromAction(Action<CancellationToken> work) => token =>
    {
        work(token);
        return Task.CompletedTask;
    };
}
