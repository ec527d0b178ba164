/*
 * Builds, after the base harness boots, a service provider holding the FrameApi client, the app
 * config and auth session from StandInHarness, rate limiters, and an HTTP client factory whose
 * clients all carry RecordingHandler. Every request sent through those clients is logged as
 * "METHOD path" in Requests, and a FailOnce predicate set there turns the next matching request
 * into a 500 response. The real IHttpClientFactory registration is pulled out and wrapped in
 * ProxyHttpClientFactory, which the container then serves under both its own type and
 * IHttpClientFactory. Disposal runs in reverse of setup: provider, then auth, then the base
 * harness.
 */
using Auth;
using ConfigurationSupport;
using FrameApi;
using FrameApi.RateLimiting;
using Microsoft.Extensions.DependencyInjection;

namespace Tests.FrameApi;

/// <summary>
/// The Frame stand-in on an ephemeral loopback port, and the FrameApi client wired as FileSystemDataGateway wires it
/// (AddFrameApiServices, RateLimiters, IHttpClientFactory decorated by ProxyHttpClientFactory).
/// Every request the client sends passes <see cref="Requests"/>, which records it and can fail it once.
/// </summary>
public sealed class FrameApiFixture : StandInHarness
{
    /// <summary>
    /// Set only in BootAsync, so Services and Client work only after boot.
    /// </summary>
    private ServiceProvider _provider = null!;

    public IServiceProvider Services => _provider;
    /// <summary>
    /// Resolved from the container on each access rather than cached here.
    /// </summary>
    public IFrameApiClient Client => _provider.GetRequiredService<IFrameApiClient>();
    /// <summary>
    /// Exists before BootAsync runs, so the handler lambda registered there captures this same
    /// recorder for the container's whole lifetime.
    /// </summary>
    public RequestRecorder Requests { get; } = new();

    protected override async Task BootAsync()
    {
        await base.BootAsync();
        // Set before the container is built and before any service is resolved, so the client sees
        // a retry limit of 1.
        Env.SetEnv(Settings.FrameApiMaxRetries, "1");
        var services = new ServiceCollection().AddFrameApiServices();
        services.AddLogging();
        services.AddSingleton(AppConfig);
        services.AddSingleton<IAuthSessionRepository>(Auth);
        services.AddSingleton<IRateLimiters, RateLimiters>();
        // ConfigureHttpClientDefaults adds a fresh RecordingHandler to every HttpClient the
        // factory builds, named or typed.
        services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new RecordingHandler(Requests)));
        // Single throws unless exactly one registration exists, and its ImplementationFactory must
        // be set because it is invoked below to build the inner factory.
        var inner = services.Single(d => d.ServiceType == typeof(IHttpClientFactory));
        services.Remove(inner);
        // The removed descriptor's factory is called with the same provider, so the inner factory
        // still resolves its own dependencies before ProxyHttpClientFactory wraps it with
        // AppConfig.
        services.AddSingleton(sp => new ProxyHttpClientFactory((IHttpClientFactory)inner.ImplementationFactory!(sp), AppConfig));
        // Forwarding to the ProxyHttpClientFactory singleton makes both service types yield one
        // instance.
        services.AddSingleton<IHttpClientFactory>(sp => sp.GetRequiredService<ProxyHttpClientFactory>());
        _provider = services.BuildServiceProvider();
    }

    public AssetAddress Address(string assetId) => new(Frame.AccountId, Frame.ProjectId, null, assetId);

    public override async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        await Auth.DisposeAsync();
        await base.DisposeAsync();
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
            // Comparing with != true sends the request on when FailOnce is null or returns false;
            // only an explicit true injects the failure.
            if (recorder.FailOnce?.Invoke(request) != true) return await base.SendAsync(request, token);
            // Cleared before responding, so only one request fails per assignment.
            recorder.FailOnce = null;
            if (request.Content != null) await request.Content.ReadAsByteArrayAsync(token);
            return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError) { Content = new StringContent("injected") };
        }
    }
}
