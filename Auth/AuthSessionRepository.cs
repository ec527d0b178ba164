/*
 * Holds the signed-in session and renews it by asking a host through ISessionRefreshNotifier, then
 * waiting for the host to call SetAuthSession. A task completion source links the two:
 * RefreshAsync creates it and waits, and SetAuthSession completes it. A one-minute keep-alive
 * runner refreshes early when the access token has expired or the last refresh is over an hour
 * old. Callers asking for the session trigger a refresh only once the access token has expired.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using DateTimeSupport;

namespace Auth;

public interface IAuthSessionRepository : IAsyncDisposable
{
    void SetAuthSession(AuthSession authSession);
    Task DeleteAuthSessionAsync();
    ValueTask<AuthSession> GetAuthSessionAsync();
    ValueTask<AuthSession?> TryGetAuthSessionAsync();
}

public class AuthSessionRepository : IAuthSessionRepository
{
    public readonly BackgroundTaskRunner SessionKeepAliveRunner;

    /// <summary>
    /// Number of callers currently inside the refresh block.
    /// </summary>
    public long WaitingOnRefreshCounter => _waitingOnRefreshCounter.Get();
    public IObservableStateView<bool> IsLoggedIn { get; }

    private readonly InFlight _inFlightRefresh = new();
    private readonly ThreadSafeLong _waitingOnRefreshCounter = new(0);
    private readonly ISessionRefreshNotifier _sessionRefreshNotifier;
    private readonly ITimeSource _timeSource;
    private readonly ILogger<AuthSessionRepository> _logger;

    private readonly ObservableState<AuthSession?> _session = new();

    /// <summary>
    /// Non-null only while a refresh is waiting; it decides whether SetAuthSession completes that
    /// wait or starts the runner.
    /// </summary>
    private TaskCompletionSource? _refreshTokenTaskCompletionSource = null;
    private readonly TimeSpan _waitForTokenRefreshThreshold;
    /// <summary>
    /// A session last refreshed more than this long ago is renewed by the keep-alive even if its
    /// access token is still valid.
    /// </summary>
    private static readonly TimeSpan OptimisticRefreshIssuedAtThreshold = TimeSpan.FromHours(1);

    public AuthSessionRepository(ISessionRefreshNotifier sessionRefreshNotifier, ITimeSource timeSource, ILogger<AuthSessionRepository> logger, TimeSpan? waitForTokenRefreshThreshold = null)
    {
        _sessionRefreshNotifier = sessionRefreshNotifier;
        _timeSource = timeSource;
        _logger = logger;

        SessionKeepAliveRunner = new(
            work: KeepSessionAlive,
            interval: TimeSpan.FromMinutes(1),
            logger: logger,
            runImmediately: false
        );

        IsLoggedIn = _session.BuildMappedView(session => session != null);
        // A refresh that gets no new session within this time fails; the default is 10 seconds.
        _waitForTokenRefreshThreshold = waitForTokenRefreshThreshold ?? TimeSpan.FromSeconds(10);
    }

    public async ValueTask DisposeAsync()
    {
        await SessionKeepAliveRunner.TryStopAndWaitAsync();
        SessionKeepAliveRunner.Dispose();
    }

    public void SetAuthSession(AuthSession authSession)
    {
        _session.SetValue(authSession);
        _logger.LogInformation("Signed in with auth session");

        // On a first sign-in there is no pending refresh, so the keep-alive starts; during a
        // refresh it only releases the waiter.
        if (_refreshTokenTaskCompletionSource == null)
        {
            SessionKeepAliveRunner.TryStart();
        }
        else
        {
            _refreshTokenTaskCompletionSource.TrySetResult();
        }
    }

    public async Task DeleteAuthSessionAsync()
    {
        // The runner is stopped and awaited before the session is cleared.
        await SessionKeepAliveRunner.TryStopAndWaitAsync();
        _session.SetValue(null);
        _logger.LogInformation("Signed out");
    }

    public async ValueTask<AuthSession> GetAuthSessionAsync()
    {
        AuthSession? authSession = await TryGetAuthSessionAsync();
        // Turns a missing or unrefreshable session into NotAuthorizedException.
        return authSession ?? throw new NotAuthorizedException();
    }

    public async ValueTask<AuthSession?> TryGetAuthSessionAsync()
    {
        if (_session.Value == null)
        {
            return null;
        }

        // Example: with an expiry of 1000 and a current time of 1001, a refresh is attempted
        // first.
        if (_session.Value.ExpiresAtEpochSeconds < _timeSource.Now().ToUnixTimeSeconds())
        {
            try
            {
                await RefreshAsync();
            }
            catch
            {
                // A timed-out or failed refresh reads as signed out instead of throwing.
                return null;
            }
        }

        // Read again so that after a refresh the session set by the host is returned.
        return _session.Value;
    }

    private async Task KeepSessionAlive()
    {
        if (_session.Value == null)
        {
            return;
        }

        // Optimistically refresh if
        // - access token has expired
        // - refresh token is due for a rotation
        long refreshTokenRefreshedAtThreshold = _timeSource
            .Now()
            .Subtract(OptimisticRefreshIssuedAtThreshold)
            .ToUnixTimeSeconds();

        // Example: at time 10000 the threshold is 6400, so a session last refreshed at 6000 is
        // renewed.
        if (_session.Value.ExpiresAtEpochSeconds < _timeSource.Now().ToUnixTimeSeconds()
            || _session.Value.LastRefreshedAtEpochSeconds < refreshTokenRefreshedAtThreshold)
        {
            await RefreshAsync();
        }
    }

    #region auth-session-refresh

    private async Task RefreshAsync()
    {
        try
        {
            using (_waitingOnRefreshCounter.CountWhileHeld())
            {
                // Ask the host for a session refresh; SetAuthSession completes the wait once new tokens arrive
                await _inFlightRefresh.GetOrStartAsync(async () =>
                {
                    _logger.LogInformation("Session expired, requesting auth session refresh");

                    // Continuations run asynchronously, so completing the source does not run the
                    // waiter inline inside SetAuthSession.
                    _refreshTokenTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _sessionRefreshNotifier.SendRefreshSession();
                    _logger.LogInformation("Requested refresh, awaiting new session");
                    // Throws a TimeoutException if SetAuthSession is not called within the
                    // threshold.
                    await _refreshTokenTaskCompletionSource.Task.WaitAsync(_waitForTokenRefreshThreshold);
                    _logger.LogInformation("Refreshed user auth session");
                });
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to refresh user auth session");
            throw;
        }
        finally
        {
            // Cancels a source left unset after a failure, and clears it so the next
            // SetAuthSession is treated as a new sign-in.
            _refreshTokenTaskCompletionSource?.TrySetCanceled();
            _refreshTokenTaskCompletionSource = null;
        }
    }

    #endregion
}

public class NotAuthorizedException : Exception { }
