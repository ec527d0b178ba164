/*
 * Contract for a command reply: its serialized bytes, plus default success status and no context
 * update unless overridden.
 */
using System;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbCommands;

public interface ISmbCommandResponse
{
    ReadOnlyMemory<byte> ToBytes();
    public SmbStatus SmbStatus => SmbStatus.STATUS_SUCCESS;
    public SmbCommandContext? UpdatedContext => null;
}
