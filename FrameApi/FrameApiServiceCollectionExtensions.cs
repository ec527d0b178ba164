using Concurrency;
using ConfigurationSupport;
using FrameApi.Client;
using FrameApi.ExecuteHandler;
using FrameApi.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using static Prelude.Backoff;

namespace FrameApi;

public static class FrameApiServiceCollectionExtensions
{
    /// <summary>
    /// 10000 retries allow up to 10001 attempts of up to 3 minutes each. In practice caller
    /// cancellation is what ends a long outage.
    /// </summary>
    const int MaxRetriesDefault = 10000;

    public static IServiceCollection AddFrameApiServices(
        this IServiceCollection services,
        TimeSpan? nonUploadConnectTimeout = null
    )
    {
        services.AddSingleton<RetryConfig>(provider =>
        {
            var appConfig = provider.GetRequiredService<AppConfig>();
            // The configured value is used when present. When the setting yields null, the default
            // applies.
            var maxRetries = appConfig.TryGetConfigValueAsInt(Settings.FrameApiMaxRetries) ?? MaxRetriesDefault;
            // If a request hands its attempt token to the HTTP call, the shorter of this 3 minutes
            // and the client's Timeout cuts the attempt off first.
            return new RetryConfig(maxRetries, Default.DelayWithJitterAsync, TimeSpan.FromMinutes(3));
        });

        services.AddSingleton<ISocketFactory, SocketFactory>();
        services.AddSingleton<IHeadVersionResolver, HeadVersionResolver>();
        // ExecuteHandlerWithRetries is built from the RetryConfig singleton registered above.
        services.AddSingleton<IExecuteHandler, ExecuteHandlerWithRetries>();

        services
            .AddHttpClient("ContentDownloadFrameApiClient", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(100);
            })
            .UseSocketsHttpHandler(
                builder => builder.Configure(
                    (handler, provider) =>
                    {
                        // Without a value the handler keeps its default connect timeout.
                        if (nonUploadConnectTimeout != null)
                        {
                            handler.ConnectTimeout = nonUploadConnectTimeout.Value;
                        }

                        var socketFactory = provider.GetRequiredService<ISocketFactory>();
                        // Every new connection of this client is opened through ISocketFactory
                        // instead of the handler's own socket code.
                        handler.ConnectCallback = async (context, token) =>
                            await socketFactory.ConnectAsync(context.DnsEndPoint, token);
                    }
                ));

        // This one intentionally uses the default HTTP settings from the HttpClient.
        // For requests that do not read data from the streams provided at all, any routers that have dead sockets
        // don't get noticed until the request times out.
        // This means that stalled requests would fail with a timeout after the time period set in the client configuration.
        // A lower timeout like 100s allows us to detect these dead sockets and retry requests much faster.
        // The downside is that even for very large uploads (the default if no content stream was provided), the
        // initial request to read the response headers must complete before the timeout occurs.
        // Using the response headers timeout option doesn't work for large file uploads, as it appears to apply to
        // the time until the first header bytes are sent by the server, not the complete response logic.
        services
            .AddHttpClient("ApiRequestFrameApiClient", client =>
            {
                // 100 s ends a call on a stalled socket and frees it for a retry.
                client.Timeout = TimeSpan.FromSeconds(100);
            });

        // This one intentionally does NOT use the custom socket factory, since it requires writing data to the
        // server. Any dead sockets will fail at later attempts to write data into the stream and will be able to
        // be detected at that time.
        services
            .AddHttpClient("ContentUploadFrameApiClient", client =>
            {
                // The whole upload, body included, must finish within 6 hours. Retries only start
                // after that.
                client.Timeout = TimeSpan.FromHours(6);
            });

        services.AddSingleton<IFrameApiClient, FrameApiClient>();

        services.AddSingleton<IVersionInfo, RuntimeVersionInfo>();

        return services;
    }
}
