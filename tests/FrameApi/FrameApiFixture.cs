using Auth;
using ConfigurationSupport;
using DateTimeSupport;
using FrameApi;
using FrameApi.RateLimiting;
using FrameApiStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.FrameApi;

/// <summary>
/// The Frame stand-in on an ephemeral loopback port, and 007's client wired as 013 wires it
/// (AddFrameApiServices, RateLimiters, IHttpClientFactory decorated by ProxyHttpClientFactory).
/// Every request the client sends passes <see cref="Requests"/>, which records it and can fail it once.
/// </summary>
public sealed class FrameApiFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("frameapi-tests-").FullName;
    private ServiceProvider _provider = null!;
    private AuthSessionRepository _auth = null!;

    public FrameStandIn Frame { get; private set; } = null!;
    public AppConfig AppConfig { get; private set; } = null!;
    public IServiceProvider Services => _provider;
    public IFrameApiClient Client => _provider.GetRequiredService<IFrameApiClient>();
    public RequestRecorder Requests { get; } = new();

    public async Task InitializeAsync()
    {
        Frame = await FrameStandIn.StartAsync(0, new StandInOptions { Token = "test-token" });
        var env = new Env();
        env.SetEnv(Settings.ParentProcessId, "1");
        env.SetEnv(Settings.SocketPath, Path.Combine(_dir, "s.sock"));
        env.SetEnv(Settings.FrameApiUrl, Frame.BaseUrl);
        env.SetEnv(Settings.FrameWebUrl, Frame.BaseUrl);
        env.SetEnv(Settings.FrameApiMaxRetries, "1");
        var settings = new SettingsProvider(_dir, NullLogger.Instance, SystemTimeSource.Instance, env);
        AppConfig = new AppConfigFactory(settings, env, _dir, _dir, _dir, "key").Build() with
        {
            FrameCdnUrlRegex = new Regex(@"^http://127\.0\.0\.1:\d+/cdn/")
        };

        _auth = new AuthSessionRepository(new NullSessionRefreshNotifier(), SystemTimeSource.Instance, NullLogger<AuthSessionRepository>.Instance);
        SetToken("test-token");

        var services = new ServiceCollection().AddFrameApiServices();
        services.AddLogging();
        services.AddSingleton(AppConfig);
        services.AddSingleton<IAuthSessionRepository>(_auth);
        services.AddSingleton<IRateLimiters, RateLimiters>();
        services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new RecordingHandler(Requests)));
        var inner = services.Single(d => d.ServiceType == typeof(IHttpClientFactory));
        services.Remove(inner);
        services.AddSingleton(sp => new ProxyHttpClientFactory((IHttpClientFactory)inner.ImplementationFactory!(sp), AppConfig));
        services.AddSingleton<IHttpClientFactory>(sp => sp.GetRequiredService<ProxyHttpClientFactory>());
        _provider = services.BuildServiceProvider();
    }

    public void SetToken(string token) => _auth.SetAuthSession(new AuthSession
    {
        AccessToken = token, RefreshToken = "r", UserId = "u",
        LastRefreshedAtEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ExpiresAtEpochSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
    });

    public AssetAddress Address(string assetId) => new(Frame.AccountId, Frame.ProjectId, null, assetId);

    public async Task DisposeAsync()
    {
        await _provider.DisposeAsync();
        await _auth.DisposeAsync();
        await Frame.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private sealed class Env : IEnvironmentDictionary
    {
        private readonly Dictionary<string, string> _values = new();
        public void SetEnv(Setting setting, string value) => _values[setting.Name] = value;
        public string? GetEnv(Setting setting) => _values.GetValueOrDefault(setting.Name);
    }

    public sealed class RequestRecorder
    {
        private readonly List<string> _seen = [];
        /// <summary>The next request matching this fails with 500 after its body was read.</summary>
        public Func<HttpRequestMessage, bool>? FailOnce { get; set; }

        public void Add(string request) { lock (_seen) _seen.Add(request); }
        public int Count(string prefix) { lock (_seen) return _seen.Count(s => s.StartsWith(prefix, StringComparison.Ordinal)); }
        public void Clear() { lock (_seen) _seen.Clear(); }
    }

    private sealed class RecordingHandler(RequestRecorder recorder) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            recorder.Add($"{request.Method} {request.RequestUri!.AbsolutePath}");
            if (recorder.FailOnce?.Invoke(request) != true) return await base.SendAsync(request, token);
            recorder.FailOnce = null;
            if (request.Content != null) await request.Content.ReadAsByteArrayAsync(token);
            return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError) { Content = new StringContent("injected") };
        }
    }
}
