/*
 * Turns each log call into one text line and hands it to a callback. Log writes a level tag, a
 * timestamp and the category, then the formatted message, then the exception if there is one, then
 * the active scopes. Scopes are pushed to and read from the injected IExternalScopeProvider, so
 * every logger built with the same provider sees the same scopes. IsEnabled accepts every level
 * except None.
 */
using Microsoft.Extensions.Logging;

namespace Logging;

public class AppLogger(
    IExternalScopeProvider scopeProvider,
    string category,
    Action<string> onMessage
) : ILogger
{
    IDisposable? ILogger.BeginScope<TState>(TState state)
    {
        // The returned disposable pops this scope when it is disposed.
        return scopeProvider.Push(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // The "None" level means disabled
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter
    )
    {
        // DateTimeOffset.Now carries the machine's local offset, not UTC.
        var ts = DateTimeSupport.DateTimeOffsetExtensions.ToIsoString(DateTimeOffset.Now);

        var builder = new System.Text.StringBuilder();
        // For example, a Warning in category "L.LC" starts the line as "warn [<timestamp>] [L.LC]
        // ".
        builder.Append(GetLogLevelString(logLevel)).Append(" [").Append(ts).Append("] ");
        builder.Append("[");
        builder.Append(category);
        builder.Append("] ");
        builder.Append(formatter(state, exception));

        if (exception != null)
        {
            // The exception's ToString output goes on its own line after the message.
            builder.Append('\n').Append(exception);
        }

        // Append scopes
        scopeProvider.ForEachScope(
            (scope, accumulator) =>
            {
                // Each kept scope adds "\n => " plus its text to the same builder, so scopes
                // follow in the provider's order. Null scopes and scopes whose text begins with
                // these request markers are dropped.
                var s = scope?.ToString();

                // ASP.NET Core request data, which should not be considered as scopes
                if (
                    s == null
                    || s.StartsWith("ConnectionId:")
                    || s.StartsWith("RequestPath:")
                    || s.StartsWith("HTTP ")
                )
                {
                    return;
                }

                accumulator.Append("\n => ");
                accumulator.Append(scope);
            },
            builder
        );

        onMessage(builder.ToString());
    }

    /// <summary>
    /// None and any undefined level throw ArgumentOutOfRangeException.
    /// </summary>
    private static string GetLogLevelString(LogLevel logLevel) =>
        logLevel switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => throw new ArgumentOutOfRangeException(nameof(logLevel)),
        };
}
