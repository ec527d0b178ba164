using System;
using System.Threading;
using System.Threading.Tasks;

namespace Concurrency;

public static class TaskExtensions
{
    /// <summary>
    /// Attempt to synchronously wait with a cancellation token method that throws cancellation exceptions
    /// </summary>
    public static void WaitForResult(
        this Task task, CancellationToken token = default)
    {
        task.Wait(token);
    }
    
    public static T WaitForResult<T>(this Task<T> task,
        CancellationToken token = default)
    {
        if (token.IsCancellationRequested)
        {
            throw new OperationCanceledException("Task was already cancelled");
        }

        task.Wait(token);

        return task.Result;
    }
}
