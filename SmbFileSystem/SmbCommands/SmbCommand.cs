/*
 * Holds one command: its request header, an optional target file handle and the delegate that runs
 * it.
 */
using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record SmbCommand : ISmbCommand
{
    public required SmbHeader RequestHeader { get; init; }
    public required SmbFileHandleId? FileHandleId { get; init; }
    public required ExecuteCommandFunc ExecuteAsync { get; init; }
}
