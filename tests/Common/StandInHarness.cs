using System.Text.RegularExpressions;
using Auth;
using ConfigurationSupport;
using DateTimeSupport;
using FrameApiStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests;

/// <summary>
/// The Frame stand-in on an ephemeral loopback port, the app config pointing at it over this harness's own folder, and
/// a signed-in auth session. <see cref="BootAsync"/> builds them (and, in subclasses, what is wired on top) afresh.
/// </summary>
public abstract class StandInHarness : IAsyncLifetime, IAsyncDisposable
{
    /// <summary>
    /// Made when the harness is constructed, one per instance, and deleted in DisposeAsync.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("lanlerio-tests-").FullName;
    public FrameStandIn Frame { get; private set; } = null!;
    public AppConfig AppConfig { get; private set; } = null!;
    protected TestEnv Env { get; private set; } = null!;
    protected AuthSessionRepository Auth { get; private set; } = null!;
    protected StandInOptions FrameOptions { get; init; } = new() { Token = "test-token" };
    /// <summary>Changes to the app config (e.g. an unreachable websocket).</summary>
    public Func<AppConfig, AppConfig>? Config { get; init; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. Frame is started here, not in BootAsync, so it
        // outlives BootAsync reruns.
        Frame = await FrameStandIn.StartAsync(0, FrameOptions);
        await BootAsync();
    }

    protected virtual Task BootAsync()
    {
        // Rebuilt on every boot; the socket lives in Dir, so harnesses don't share one.
        Env = new TestEnv { ["PARENT_PROCESS_ID"] = "1", ["SOCKET_PATH"] = Path.Combine(Dir, "s.sock"), ["FRAME_API_URL"] = Frame.BaseUrl, ["FRAME_WEB_URL"] = Frame.BaseUrl };
        var settings = new SettingsProvider(Dir, NullLogger.Instance, SystemTimeSource.Instance, Env);
        AppConfig = new AppConfigFactory(settings, Env, Path.Combine(Dir, "state"), Path.Combine(Dir, "logs"), Path.Combine(Dir, "cache"), "key").Build() with
        {
            FrameCdnUrlRegex = new Regex(@"^http://127\.0\.0\.1:\d+/cdn/"),
        };
        // Applied after the regex, so Config can replace it too.
        AppConfig = Config?.Invoke(AppConfig) ?? AppConfig;
        Auth = new AuthSessionRepository(new NullSessionRefreshNotifier(), SystemTimeSource.Instance, NullLogger<AuthSessionRepository>.Instance);
        // Same value as the default FrameOptions.Token; if a subclass sets another token there,
        // the session still carries this one.
        SetToken("test-token");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A fresh session on each call, valid for one hour from now.
    /// </summary>
    public void SetToken(string token) => Auth.SetAuthSession(new AuthSession
    {
        AccessToken = token, RefreshToken = "r", UserId = "u",
        LastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ExpiresAtEpochSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
    });

    public virtual async ValueTask DisposeAsync()
    {
        await Frame.DisposeAsync();
        // Only IOException is swallowed; any other exception from the delete propagates.
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// xUnit's IAsyncLifetime wants a Task; this forwards to the ValueTask overload, which
    /// subclasses override.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}

/// <summary>Environment variables for a test, by name.</summary>
public sealed class TestEnv : Dictionary<string, string>, IEnvironmentDictionary
{
    public void SetEnv(Setting setting, string value) => this[setting.Name] = value;
    /// <summary>
    /// An unset name gives null.
    /// </summary>
    public string? GetEnv(Setting setting) => TryGetValue(setting.Name, out var value) ? value : null;
}
