using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Concurrency;

public static class TaskExtensions
{
    /// <summary>
    /// Attempt to synchronously wait with a cancellation token method that throws cancellation exceptions
    /// </summary>
    public static void WaitForResult(
        this Task task, CancellationToken token = default)
    {
        // The token only stops the waiting, not the task. A faulted task throws AggregateException
        // here.
        task.Wait(token);
    }
    
    public static T WaitForResult<T>(this Task<T> task,
        CancellationToken token = default)
    {
        // Checked first so a cancelled token throws even when the task has already finished.
        if (token.IsCancellationRequested)
        {
            throw new OperationCanceledException("Task was already cancelled");
        }

        task.Wait(token);

        return task.Result;
    }

    /// <summary>Awaits a fire-and-forget task and logs its failure; cancellation is not logged.</summary>
    public static async Task LogFaultedAsync(this Task task, ILogger logger, string message)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.LogError(e, message);
        }
    }
}
