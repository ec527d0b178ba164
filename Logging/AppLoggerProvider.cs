/*
 * Creates AppLogger instances that share one scope provider and send each formatted line to the
 * writer's WriteLine.
 */
using DateTimeSupport;
using Logging.LogWriter;
using Microsoft.Extensions.Logging;

namespace Logging;

public sealed class AppLoggerProvider : ILoggerProvider
{
    private readonly LoggerExternalScopeProvider _scopeProvider;

    private readonly Logging.LogWriter.ILogWriter _logWriter;

    public AppLoggerProvider(Logging.LogWriter.ILogWriter logWriter)
    {
        this._logWriter = logWriter;
        _scopeProvider = new LoggerExternalScopeProvider();
    }

    /// <summary>
    /// Dispose leaves the writer open.
    /// </summary>
    public void Dispose() { }

    public ILogger CreateLogger(string categoryName)
    {
        // Only characters that are not lowercase letters are kept, e.g. "Logging.LogCleaner"
        // becomes "L.LC".
        var category = new string(categoryName.Where(it => !char.IsLower(it)).ToArray());

        return new AppLogger(_scopeProvider, category, _logWriter.WriteLine);
    }
}
