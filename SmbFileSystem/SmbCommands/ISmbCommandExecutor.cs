/*
 * Contract for a command handler: parse a typed payload, then handle it asynchronously. By default
 * it logs under its runtime type name at Information level.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SmbFileSystem.SmbCommands;

public interface ISmbCommandExecutor<TRequestPayload> : ISmbCommandParse<TRequestPayload>
{
    Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, TRequestPayload request);
    public string LogName => GetType().Name;
    public LogLevel LogLevel => LogLevel.Information;
}
