/*
 * Models an SMB2 query-directory exchange. The request record holds the parsed fields and exposes
 * its flag bits as booleans. The response record writes a fixed 8-byte body prefix into the
 * response message, just after the SMB header, and then writes each directory entry in order.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbSupport;
using static SmbFileSystem.BinarySupport.SpanBinaryExtensions;
using FileSystemDataGateway.Metadata;
using SmbFileSystem.SmbSession;
using System.Buffers.Binary;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.BinarySupport;
using FileSystemDataGateway;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;
using DateTimeSupport;
using System.Numerics;


namespace SmbFileSystem.SmbCommands;

public record QueryDirectoryRequest : ISmbLoggable
{
    public required QueryDirectoryFileInformationClass FileInformationClass { get; init; }

    public required QueryDirectoryFlags Flags { get; init; }

    public required uint FileIndex { get; init; }

    public required SmbFileHandleId FileHandleId { get; init; }

    public required uint OutputBufferLength { get; init; }
    public required string FileNamePattern { get; init; }

    /// <summary>
    /// The handle id from the command context takes precedence over the request's own id when the
    /// context has one.
    /// </summary>
    string ISmbLoggable.Log(SmbCommandContext ctx) => $"fh: {(ctx.FileHandleId ?? FileHandleId).Guid}, {FileInformationClass}, {Flags}, {FileNamePattern}, index: {FileIndex}";

    public bool ShouldUseFileIndex => Flags.HasFlag(QueryDirectoryFlags.SMB2_INDEX_SPECIFIED);

    public bool ShouldResetOffset => Flags.HasFlag(QueryDirectoryFlags.SMB2_RESTART_SCANS);

    public bool ShouldReturnSingleEntry => Flags.HasFlag(QueryDirectoryFlags.SMB2_RETURN_SINGLE_ENTRY);
}

public record QueryDirectoryResponse(SmbStatus SmbStatus, IFileSystemDirectoryInformation[] OutputBuffer)
{
    const ushort StructureSize = 9;
    const ushort BaseLength = 8;
    /// <summary>
    /// The total is computed once, when the record is constructed, from each entry's Length.
    /// </summary>
    public int OutputBufferLength { get; } = OutputBuffer.Sum(it => it.Length);
    /// <summary>
    /// For example, two entries of 100 and 60 bytes give 8 + 160 = 168 bytes.
    /// </summary>
    public int Length => BaseLength /*sizeof(StructureSize + OutputBufferOffset + OutputBufferLength)*/ + OutputBufferLength;

    public void WriteTo(SmbResponseMessage response)
    {
        var span = response.Bytes.AsSpan(SmbHeaderSupport.SmbHeader.Length);
        // The offset is counted from the start of the message, so with entries it is the header
        // length plus the 8-byte prefix. With no entries it is written as zero.
        var outputBufferOffset = (ushort)(OutputBuffer.Length != 0 ? SmbHeaderSupport.SmbHeader.Length + BaseLength : 0);
        span = span.WriteUInt16(StructureSize).WriteUInt16(outputBufferOffset).WriteUInt32((uint)OutputBufferLength);
        foreach (var sub in OutputBuffer)
        {
            // Each entry's WriteTo returns the span just past its own bytes, so the entries are
            // packed back to back in array order.
            span = sub.WriteTo(span);
        }
    }
}
