/*
 * Checks how AuthSessionRepository handles an expired session. It asks subscribers of its refresh
 * notifier for a new session and waits a bounded time for one. One test answers from the callback
 * and the other has no listener. Both also watch the keep-alive runner around login and logout.
 */
using Auth;
using DateTimeSupport;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests.Foundation;

public class AuthTests
{
    /// <summary>
    /// Builds a session that expires expiresInSeconds from now; -60 gives one that expired a minute
    /// ago.
    /// </summary>
    private static AuthSession Session(string token, long expiresInSeconds) => new()
    {
        AccessToken = token,
        RefreshToken = "refresh",
        LastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ExpiresAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds,
        UserId = "user",
    };

    [Fact]
    public async Task ExpiredSession_AsksTheUiForARefresh_AndReturnsTheNewSession()
    {
        var notifier = new SessionRefreshNotifier();
        await using var repository = new AuthSessionRepository(notifier, SystemTimeSource.Instance,
            NullLogger<AuthSessionRepository>.Instance, TimeSpan.FromSeconds(10));
        var refreshRequests = 0;
        // The callback stores the fresh session on the same repository, which lets the pending
        // GetAuthSessionAsync finish with it. Counting calls shows one expired read raises exactly
        // one refresh request.
        notifier.SubscribeToRefreshSession(() =>
        {
            refreshRequests++;
            repository.SetAuthSession(Session("fresh", 3600));
        });

        repository.SetAuthSession(Session("stale", -60));
        // A stored session counts as logged in and starts the keep-alive runner even when it has
        // already expired.
        Assert.True(repository.IsLoggedIn.Value);
        Assert.True(repository.SessionKeepAliveRunner.IsRunnerActive);

        var session = await repository.GetAuthSessionAsync();

        Assert.Equal("fresh", session.AccessToken);
        Assert.Equal(1, refreshRequests);

        // Deleting the session stops the runner and leaves nothing for TryGetAuthSessionAsync.
        // Setting a new session starts the runner again.
        await repository.DeleteAuthSessionAsync();
        Assert.False(repository.SessionKeepAliveRunner.IsRunnerActive);
        Assert.Null(await repository.TryGetAuthSessionAsync());
        repository.SetAuthSession(Session("again", 3600));
        Assert.True(repository.SessionKeepAliveRunner.IsRunnerActive);
    }

    [Fact]
    public async Task ExpiredSession_WithNoAnswer_GivesUpAfterTheWait()
    {
        await using var repository = new AuthSessionRepository(new NullSessionRefreshNotifier(), SystemTimeSource.Instance,
            NullLogger<AuthSessionRepository>.Instance, TimeSpan.FromMilliseconds(100));
        repository.SetAuthSession(Session("stale", -60));

        // Nobody answers a NullSessionRefreshNotifier. After the 100 ms wait, TryGet returns null
        // and Get throws NotAuthorizedException. The ten-second WaitAsync only stops a hang from
        // stalling the suite.
        Assert.Null(await repository.TryGetAuthSessionAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAsync<NotAuthorizedException>(async () => await repository.GetAuthSessionAsync());
        // No caller may still be counted as waiting once both calls have given up.
        Assert.Equal(0, repository.WaitingOnRefreshCounter);
    }
}
