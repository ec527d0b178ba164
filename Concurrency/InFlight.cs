/*
 * Lets concurrent callers share one pending operation. While a started operation is unfinished,
 * callers get its task instead of starting another. StartAsync builds a completion source and
 * installs it into the shared field with a compare-exchange against null; only the caller that
 * wins calls the start delegate. A continuation copies the delegate's outcome into that source and
 * then clears the field, so the next call after completion starts fresh. The non-generic InFlight
 * adapts Task-returning work onto InFlight<bool>.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Concurrency;

public sealed class InFlight<TResult>
{
    private readonly TaskCheckPoint? _checkpoint;

    private TaskCompletionSource<TResult>? _completionSource;

    public InFlight()
    {
    }

    internal InFlight(TaskCheckPoint checkpoint)
    {
        _checkpoint = checkpoint;
    }
    
    public Task<TResult> GetOrStartAsync(Func<Task<TResult>> startTaskAsync)
    {
        // Fast path that skips the delegate when a source is already stored. The null check and
        // the install are separate steps, so StartAsync checks again atomically.
        return _completionSource?.Task ?? StartAsync(startTaskAsync);
    }
    
    internal record TaskCheckPoint
    {
        public Action<Action<TaskCompletionSource<TResult>>>? BeforeStartNewExchange { get; init; }
        
        public Action<TaskCompletionSource<TResult>>? AfterExchange { get; init; }
    }
    
    // IMPORTANT: laid this out not as best practice but for the tests. one entrypoint in and then we mutate complationSource by trying to get another one which is in flight or building a new continuation.
    private Task<TResult> StartAsync(Func<Task<TResult>> startTaskAsync)
    {
        // Asynchronous continuations keep awaiting callers' code from running inline on the thread
        // that completes this source, such as the ContinueWith below.
        var nextCompletionSource = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        
        // The hook gets a setter that writes straight into the field. A source placed there makes
        // the exchange below fail, so the call returns that source's task.
        _checkpoint?.BeforeStartNewExchange?.Invoke(value =>
        {
            _completionSource = value;
        });
        
        // A caller that loses the race returns the winner's task, and its own new source is
        // dropped without ever completing.
        var previousCompletionSource = Interlocked.CompareExchange(ref _completionSource, nextCompletionSource, null);
        if (previousCompletionSource is not null)
        {
            return previousCompletionSource.Task;
        }
        
        _checkpoint?.AfterExchange?.Invoke(_completionSource);
        
        Task<TResult> startTask;
        
        try
        {
            startTask = startTaskAsync();
        }
        catch (Exception ex)
        {
            // This only clears the field if it still holds this source, so a start that throws
            // leaves nothing behind to answer later calls.
            Interlocked.CompareExchange(ref _completionSource, null, nextCompletionSource);
            nextCompletionSource.TrySetException(ex);
            return Task.FromException<TResult>(ex);
        }
        
        // The result is set before the field is cleared. A caller arriving in between gets the
        // already completed task.
        startTask.ContinueWith(sourceTask =>
        {
            if (sourceTask.IsFaulted)
            {
                // InnerException unwraps the AggregateException, so waiters see the delegate's own
                // exception.
                nextCompletionSource.SetException(sourceTask.Exception.InnerException ?? sourceTask.Exception);
            }
            else if (sourceTask.IsCanceled)
            {
                nextCompletionSource.SetCanceled();
            }
            else
            {
                nextCompletionSource.SetResult(sourceTask.Result);
            }

            // after recording that the response has come in we can clear the exchange
            Interlocked.CompareExchange(ref _completionSource, null, nextCompletionSource);
        });
        
        return nextCompletionSource.Task;
    }
}

public sealed class InFlight
{
    private readonly InFlight<bool> _base = new();

    public Task GetOrStartAsync(Func<Task> startTaskAsync)
    {
        // Wraps the work so it returns true. The caller sees it only as a plain Task.
        return _base.GetOrStartAsync(async () =>
        {
            await startTaskAsync();
            return true;
        });
    }
}
