/*
 * Replaces all logging providers with the given one, drops messages below the chosen level, and
 * silences the ASP.NET Core and HttpClient categories entirely.
 */
using Microsoft.Extensions.Logging;

namespace Logging;

public static class LoggingBuilderExtensions
{
    public static void ConfigureLogging(
        this ILoggingBuilder builder,
        LogLevel logLevel,
        ILoggerProvider loggerProvider
    )
    {
        builder
            .ClearProviders()
            .AddProvider(loggerProvider)
            .AddFilter((_, level) => level >= logLevel)
            .SetMinimumLevel(logLevel)
            .AddFilter("Microsoft.AspNetCore", LogLevel.None)
            .AddFilter("System.Net.Http.HttpClient", LogLevel.None)
            .AddFilter("Microsoft.Extensions.Http.DefaultHttpClientFactory", LogLevel.None);
    }
}
