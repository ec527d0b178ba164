/*
 * Wraps an IHttpClientFactory so that clients can be routed through an authenticated proxy.
 * SetProxyAsync builds a handler with the proxy and its credentials, tests it with a HEAD request
 * to the configured API URL, and stores it only if that test does not throw, so a failed test
 * keeps the earlier setting. While a proxy is set, CreateClient returns new clients that share
 * that single handler, wrapped so that a 407 surfaces as ProxyAuthenticationException. ClearProxy
 * returns to the inner factory.
 */
using System.Net;
using ConfigurationSupport;

namespace FrameApi;

public class ProxyAuthenticationException : Exception
{
    public ProxyAuthenticationException() : base("Proxy authentication failed (407)") { }
}

public class ProxyHttpClientFactory(IHttpClientFactory inner, AppConfig appConfig) : IHttpClientFactory
{
    /// <summary>
    /// One handler is shared by every proxied client, so individual clients must not dispose it.
    /// </summary>
    private SocketsHttpHandler? _proxyHandler;
    private bool _hasProxy;
    private readonly AppConfig _appConfig = appConfig;

    public async Task SetProxyAsync(string url, string username, string password)
    {
        var handler = new SocketsHttpHandler
        {
            Proxy = new WebProxy(url)
            {
                Credentials = new NetworkCredential(username, password)
            }
        };

        // Only exceptions fail the test: any response other than 407, including error statuses, is
        // accepted.
        await EnsureValidProxyAsync(handler, _appConfig.FrameApiUrl);

        _proxyHandler = handler;
        _hasProxy = true;
    }

    private static async Task EnsureValidProxyAsync(SocketsHttpHandler handler, string frameApiUrl)
    {
        // Disposing the test client disposes only the wrapper, whose Dispose does nothing, so the
        // handler survives and can be stored.
        using var testClient = new HttpClient(new ProxyAuthHandler(handler)) { Timeout = TimeSpan.FromSeconds(10) };
        using var request = new HttpRequestMessage(HttpMethod.Head, frameApiUrl);
        await testClient.SendAsync(request);
    }

    public void ClearProxy()
    {
        _proxyHandler = null;
        _hasProxy = false;
    }

    public HttpClient CreateClient(string name)
    {
        if (!_hasProxy)
            return inner.CreateClient(name);

        // Setting disposeHandler to false, together with the no-op Dispose, keeps the shared
        // handler alive when these clients are disposed. The named upload client gets six hours;
        // all others get 100 seconds.
        return new HttpClient(new ProxyAuthHandler(_proxyHandler!), disposeHandler: false)
        {
            Timeout = name == "ContentUploadFrameApiClient"
                ? TimeSpan.FromHours(6)
                : TimeSpan.FromSeconds(100)
        };
    }

    private class ProxyAuthHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.ProxyAuthenticationRequired || ex.Message.Contains("407"))
            {
                throw new ProxyAuthenticationException();
            }

            // A 407 can also arrive as an ordinary response instead of an exception.
            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                throw new ProxyAuthenticationException();

            return response;
        }

        /// <summary>
        /// Left empty so that the base class never disposes the shared inner handler.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }
}
