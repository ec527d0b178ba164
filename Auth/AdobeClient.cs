/*
 * Exchanges a session's refresh token for new tokens by posting it to the configured API's refresh
 * endpoint and reading the results from response headers rather than the body. A non-success
 * status, or any missing or malformed header, ends in an exception; otherwise a copy of the input
 * session is returned with tokens, refresh time and expiry replaced, and the user id kept.
 */
using System.Net.Http.Json;
using ConfigurationSupport;
using DateTimeSupport;
using Microsoft.Extensions.Http;

namespace Auth;

public interface IAdobeClient
{
    Task<AuthSession> RefreshAsync(AuthSession authSession);
}

public class AdobeClient(
    IHttpClientFactory httpClientFactory,
    ITimeSource timeSource,
    AppConfig appConfig
) : IAdobeClient
{
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly ITimeSource _timeSource = timeSource;
    private readonly AppConfig _appConfig = appConfig;

    public async Task<AuthSession> RefreshAsync(AuthSession authSession)
    {
        using HttpClient httpClient = _httpClientFactory.CreateClient();
        string url = _appConfig.FrameApiUrl + "/v2/auth/refresh_tokens/" + authSession.RefreshToken + "/apply";

        using HttpRequestMessage request = new(HttpMethod.Post, url);
        // Every request carries the configured preview-environment value as a header.
        request.Headers.Add("X-Preview-Environment", _appConfig.FramePreviewEnvironment);

        using HttpResponseMessage response = await httpClient.SendAsync(request);
        // Throws on any non-2xx status before headers are read.
        response.EnsureSuccessStatusCode();

        if (!response.Headers.TryGetValues("Authorization", out IEnumerable<string>? authValues))
        {
            throw new Exception("No authorization header found in token refresh");
        }

        // Only the first Authorization value is used.
        string fullAuth = authValues.FirstOrDefault()!;
        if (!fullAuth.StartsWith("Bearer"))
        {
            throw new Exception("Malformed authorization header in token refresh");
        }
        // Skips the seven characters of "Bearer " plus the space, so "Bearer abc" yields "abc".
        string accessToken = fullAuth[(7)..];

        if (!response.Headers.TryGetValues("X-Refresh-Token", out IEnumerable<string>? refreshTokens))
        {
            throw new Exception("No refresh-token header in token refresh");
        }
        string refreshToken = refreshTokens.FirstOrDefault()!;

        if (!response.Headers.TryGetValues("X-Expires", out IEnumerable<string>? expires))
        {
            throw new Exception("No expires header in token refresh");
        }
        // The expiry header must parse as an int; it is stored unchanged as the absolute expiry in
        // epoch seconds.
        if (!int.TryParse(expires.FirstOrDefault(), out int expiresInt))
        {
            throw new Exception("Invalid expires header in token refresh");
        }

        return authSession with
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            LastRefreshedAtEpochSeconds = _timeSource.Now().ToUnixTimeSeconds(),
            ExpiresAtEpochSeconds = expiresInt,
        };
    }
}
