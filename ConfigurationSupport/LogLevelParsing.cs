/*
 * Maps exact lowercase log-level names to LogLevel. Any other spelling, such as "Debug", or null
 * gives null, and AppConfigFactory then uses Debug.
 */
using Microsoft.Extensions.Logging;

namespace ConfigurationSupport;

public static class LogLevelParsing
{
    public static LogLevel? TryParse(string? logLevel)
    {
        return logLevel switch
        {
            "trace" => LogLevel.Trace,
            "debug" => LogLevel.Debug,
            "information" => LogLevel.Information,
            "warning" => LogLevel.Warning,
            "error" => LogLevel.Error,
            "critical" => LogLevel.Critical,
            _ => null,
        };
    }
}
