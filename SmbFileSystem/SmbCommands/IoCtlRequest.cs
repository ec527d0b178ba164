/*
 * Parsed IOCTL request: control code, file handle id and optional decoded control data, with a
 * one-line log rendering.
 */
using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.FileSystemControlCodes.FsControlOutput;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public record IoCtlRequest : ISmbLoggable
{
    public required FsControlFunction ControlCode { get; init; }
    public required SmbFileHandleId FileHandleId { get; init; }
    public required IFsControlData Data { get; init; }

    string ISmbLoggable.Log(SmbCommandContext ctx)
    {
        // The same handle precedence as HandleAsync is applied, so the log shows the handle
        // actually used. Absent data renders as empty text.
        SmbFileHandleId fileHandleId = ctx.FileHandleId ?? FileHandleId;
        return $"fh: {fileHandleId.Guid}, {ControlCode}, {Data?.Log()}";
    }
}
