/*
 * Holds a session's access and refresh tokens and its user id, with refresh and expiry times in
 * epoch seconds.
 */
namespace ServiceApi;

public record AuthSessionRecord {
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required int LastRefreshedAtEpochSeconds { get; init; }
    public required int ExpiresAtEpochSeconds { get; init; }
    public required string UserId { get; init; }
}
