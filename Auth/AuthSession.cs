/*
 * Immutable session state holding tokens, the last refresh time and expiry in Unix seconds, and
 * the user id.
 */
namespace Auth;

public record AuthSession
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required long LastRefreshedAtEpochSeconds { get; init; }
    public required long ExpiresAtEpochSeconds { get; init; }
    public required string UserId { get; init; }
}
