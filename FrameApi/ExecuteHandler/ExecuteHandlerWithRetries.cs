using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using static Prelude.Backoff;

namespace FrameApi.ExecuteHandler;

/// <summary>
/// Configure the retry behavior of the execute handler.
/// </summary>
/// <param name="MaxRetries">Maximum number of retries on HTTP request failure.</param>
/// <param name="BackoffDelayFn">Delay before next retry.</param>
/// <param name="MaxRequestDuration">Maximum duration of a single HTTP request.</param>
public record RetryConfig(int MaxRetries, DelayAsyncFn BackoffDelayFn, TimeSpan MaxRequestDuration);

/// <summary>
/// Execute a request with retries, backoff, and cancellation.
/// </summary>
/// <param name="defaultRetryConfig">Configure HTTP request retry behavior. This configuration can be overriden in <see cref="ExecuteHandlerWithRetries.ExecuteAsync{T}"/> or <see cref="ExecuteHandlerWithRetries.ExecuteAsync"/>.</param>
/// <param name="logger">Logger.</param>
public sealed class ExecuteHandlerWithRetries(RetryConfig defaultRetryConfig, ILogger<ExecuteHandlerWithRetries> logger) : IExecuteHandler
{
    #region Fields
    private RetryConfig _defaultRetryConfig = defaultRetryConfig;
    private readonly ILogger<ExecuteHandlerWithRetries> _logger = logger;
    #endregion

    /// <inheritdoc cref="ExecuteAsync{T}"/>
    public async Task ExecuteAsync(
        Func<IExecuteContext, CancellationToken, Task> request,
        Func<string> description,
        CancellationToken callerCancellationToken,
        RetryConfig retryConfig = null)
    {
        // Since this overload doesn't have a response type, ignore the response.
        await ExecuteAsync<bool>(
            request: async (ctx, token) =>
            {
                // The placeholder true lets this overload reuse the generic retry loop.
                await request(ctx, token);
                return true;
            },
            description: description,
            callerCancellationToken: callerCancellationToken,
            retryConfig: retryConfig);
    }

    /// <inheritdoc />
    public async Task<T> ExecuteAsync<T>(Func<IExecuteContext, CancellationToken, Task<T>> request, Func<string> description, 
        CancellationToken callerCancellationToken, RetryConfig retryConfig = null)
    {
        // A null argument means the config passed to the constructor.
        retryConfig ??= _defaultRetryConfig;
        
        // Ensure that each execute call produces contextually-tagged log entries.
        // - Use GUID because the trace ID is shared across multiple execute calls if they are nested within the same parent operation.
        ExecuteContext executeContext = new(Guid.NewGuid().ToString());

        // retryCount counts failed attempts. With MaxRetries 2 there are attempts 1, 2 and 3, then
        // the error is rethrown.
        int retryCount = 0;
        while (true)
        {
            int currentAttempt = retryCount + 1;
            // This is checked before every attempt, so a cancel during backoff stops the loop
            // here.
            if (callerCancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("[{ExecuteId}] Request cancelled before {CurrentAttempt} requests", 
                    executeContext.RequestId, currentAttempt);
                throw new TaskCanceledException($"Request cancelled before {currentAttempt} requests");
            }
            
            // A new timeout source is made for each attempt, so every attempt gets the full
            // MaxRequestDuration.
            try
            {
                using CancellationTokenSource timeoutTokenSource = new(retryConfig.MaxRequestDuration);
                using CancellationTokenSource combinedTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        callerCancellationToken,
                        timeoutTokenSource.Token
                    );
                _logger.LogTrace("[{ExecuteId}] Executing request (attempt {CurrentAttempt}) {RequestDescription}", 
                    executeContext.RequestId, currentAttempt, description());
                // The token fires on either caller cancellation or this attempt's timeout.
                T response = await request(executeContext, combinedTokenSource.Token);
                // A success after a retry is logged at Debug so recoveries stand out from routine
                // Trace entries.
                _logger.Log(currentAttempt > 1 ? LogLevel.Debug : LogLevel.Trace,
                    "[{ExecuteId}] Completed request (attempt {CurrentAttempt}) {RequestDescription}", 
                    executeContext.RequestId, currentAttempt, description());
                return response;
            }
            catch (OperationCanceledException oce) when (callerCancellationToken.IsCancellationRequested)
            {
                // Only caller cancellation lands here. A cancel caused by the per-attempt timeout
                // falls to the general catch and is retried.
                _logger.LogInformation("[{ExecuteId}] Request cancelled after {CurrentAttempt} requests", 
                    executeContext.RequestId, currentAttempt);
                throw new TaskCanceledException($"Request cancelled after {currentAttempt} requests", oce);
            }
            catch (Exception ex)
            {
                // Logged at Error on every failure, including ones that will be retried.
                _logger.LogError(ex, "[{ExecuteId}] Failed HTTP Request (attempt {CurrentAttempt} of {MaxAttempts}) {RequestDescription}",
                    executeContext.RequestId, currentAttempt, retryConfig.MaxRetries + 1, description());

                // Abort on certain exceptions.
                if (ex is ObjectDisposedException)
                {
                    // Retrying after ObjectDisposedException would reuse the disposed object, so
                    // retries stop.
                    executeContext.Abort();
                }
                // The request delegate can call Abort on its context. The flag is never cleared,
                // so it holds for the rest of this call.
                if (executeContext.AbortRequested)
                {
                    _logger.LogError(ex, "[{ExecuteId}] Failed after {CurrentAttempt} requests, not retrying", 
                        executeContext.RequestId, currentAttempt);
                    throw;
                }
                
                // MaxRetries 0 or less means a single attempt.
                if (retryCount >= retryConfig.MaxRetries)
                {
                    _logger.LogError(ex, "[{ExecuteId}] Failed after {CurrentAttempt} requests", 
                        executeContext.RequestId, currentAttempt);                    throw;
                }
                
                // The delay gets the 1-based number of the attempt that failed and the caller's
                // token. An exception thrown by the delay leaves the loop without a retry.
                await retryConfig.BackoffDelayFn(currentAttempt, callerCancellationToken);
                retryCount++;
            }
        }
    }
}

/// <summary>
/// Execution context for a single request sent to the remote API.
/// </summary>
/// <param name="RequestId">Trace ID for this execution.</param>
public record ExecuteContext(string RequestId) : IExecuteContext
{
    /// <summary>
    /// Get whether the user has requested to stop retries.
    /// </summary>
    public bool AbortRequested { get; private set; }

    /// <summary>
    /// Flag the request to stop retries.
    /// </summary>
    public void Abort()
    {
        // Once set, this stays set for the rest of the ExecuteAsync call.
        AbortRequested = true;
    }

    /// <summary>
    /// One instance per ExecuteAsync call, shared by all of its attempts.
    /// </summary>
    public ExecuteMetrics Metrics { get; } = new();

    private readonly Dictionary<string, object> _values = new();

    /// <summary>
    /// An existing key is overwritten.
    /// </summary>
    public void AddValue(string key, object value) => _values[key] = value;
}
