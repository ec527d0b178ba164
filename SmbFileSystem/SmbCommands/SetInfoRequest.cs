/*
 * Holds a parsed SET_INFO request: its information class, its handle id and its typed input. It
 * also formats a one-line log text for the request, with a per-type summary of the input and file
 * times shown as ISO strings.
 */
using System.Diagnostics.CodeAnalysis;
using DateTimeSupport;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record SetInfoRequest : ISmbLoggable
{
    public required FileSystemInformationClass FileInformationClass { init; get; }
    public required SmbFileHandleId FileHandleId { init; get; }
    public required IFileSystemInformation Input { init; get; }

    /// <summary>
    /// Uses the same handle choice as SetInfo.HandleAsync, preferring the context's handle id, so
    /// the log names the handle that is actually acted on.
    /// </summary>
    string ISmbLoggable.Log(SmbCommandContext ctx)
    {
        return $"fh: {(ctx.FileHandleId ?? FileHandleId).Guid}, " +
               $"{FileInformationClass}, {FileSystemInformationLog.Log(Input)}";
    }
}

internal static class FileSystemInformationLog
{
    public static string Log(this IFileSystemInformation info)
    {
        // Allocation information and any unlisted type produce an empty string.
        return info switch
        {
            FileRenameInformation fileRenameInformation
                => $"name: {fileRenameInformation.FileName}, " +
                   $"replace: {fileRenameInformation.ReplaceIfExists}",
            FileEndOfFileInformation fileEndOfFileInformation
                => $"{fileEndOfFileInformation.EndOfFile}",
            FileDispositionInformation fileDispositionInformation
                => $"shouldDelete: {fileDispositionInformation.ShouldDelete}",
            FileBasicInformation fileBasicInformation
                => $"changeTime " +
                   $"{LogFileTime(fileBasicInformation.ChangeTime)}, " +
                   $"lastWriteTime: " +
                   $"{LogFileTime(fileBasicInformation.LastWriteTime)}",
            _ => "",
        };
    }

    /// <summary>
    /// A null time logs as an empty string. A non-null value is treated as a Windows file time,
    /// meaning 100-nanosecond ticks since 1601.
    /// </summary>
    private static string LogFileTime(ulong? time)
    {
        if (time is not null)
            return DateTimeOffset.FromFileTime((long)time).ToIsoString();
        return "";
    }
}
