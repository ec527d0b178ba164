/*
 * Holds a parsed query-info request and formats its log line.
 */
namespace SmbFileSystem.SmbCommands;

using System.Buffers.Binary;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.SmbSession;

public record QueryInfoRequest : ISmbLoggable
{
    public required SmbFileHandleId FileHandleId { get; init; }

    public required QueryInfoRequestSecurityAttributes SecurityAttributes { get; init; }

    public required FileSystemInformationClass FileSystemInformationClass { get; init; }

    /// <summary>
    /// Explicit implementation, so it is reachable only through ISmbLoggable; a handle id set in
    /// the context takes precedence over the one in the request.
    /// </summary>
    string ISmbLoggable.Log(SmbCommandContext ctx) =>
        $"fh: {(ctx.FileHandleId ?? this.FileHandleId).Guid}, {this.FileSystemInformationClass}";
}
