/*
 * Runs a request delegate that receives a context and cancellation token, with or without a
 * result, taking a lazily built description and optional retry settings.
 */
namespace FrameApi.ExecuteHandler;

public interface IExecuteHandler
{
    Task<T> ExecuteAsync<T>(Func<IExecuteContext, CancellationToken, Task<T>> request, Func<string> description, CancellationToken callerCancellationToken = default, RetryConfig? retryConfig = null);
    Task ExecuteAsync(Func<IExecuteContext, CancellationToken, Task> request, Func<string> description, CancellationToken callerCancellationToken = default, RetryConfig? retryConfig = null);
}
