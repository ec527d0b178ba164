/*
 * Handles SMB2 WRITE. Parse slices the data out of the request payload without copying it.
 * HandleAsync first resolves the handle, taking the context's handle id when set, else the one in
 * the request. A handle naming an extended attribute writes into that attribute at the offset, and
 * any other handle goes through the file writer. The response reports how many bytes were taken.
 */
using System.Buffers.Binary;
using FileSystemDataGateway;
using FileSystemSupport;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public class Write(
    ISmbFileHandlesRepository fileHandles,
    IFileMetadata fileMetadata,
    IFileWriter fileWriter,
    IExtendedAttributesRepository extendedAttributes)
    : ISmbCommandExecutor<WriteRequest>
{
    /// <remarks>The data stays in the pooled request buffer: use it only while the request is handled.</remarks>
    public WriteRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var span = requestPayload.Span;
        // DataOffset counts from the start of the SMB2 header (MS-SMB2 2.2.21).
        var dataOffset = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]) - SmbHeader.Length;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        return new WriteRequest
        {
            Offset = BinaryPrimitives.ReadUInt64LittleEndian(span[8..]),
            FileHandleId = SmbFileHandleId.FromBytes(span[16..]),
            Data = requestPayload.Slice(dataOffset, checked((int)length)),
        };
    }

    public async Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, WriteRequest request)
    {
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        var smbFileHandle = fileHandles.RequireSmbFileHandle(fileHandleId);

        if (smbFileHandle.Attribute is { } attribute)
        {
            // The attribute store takes an int offset, so larger offsets are refused before the
            // cast.
            if (request.Offset > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(request.Offset));
            }

            // ToArray copies the data, so the attribute does not hold on to the pooled request
            // buffer.
            await extendedAttributes.SetXAttrAsync(smbFileHandle.HandlePath, attribute.AttributeName, request.Data.ToArray(), (int)request.Offset);
            // The attribute path reports the full data length as written.
            return new WriteResponse((uint)request.Data.Length);
        }

        var fileHandle = fileHandles.RequireHardFileHandle(smbFileHandle);
        var fileNode = await fileMetadata.RequireFileNodeAsync(fileHandle);
        // The pointer is disposed when the method returns, after the write has completed.
        using var pointer = CancellablePointer.From(request.Data);
        var result = await fileWriter.WriteAsync(fileHandle, fileNode, pointer, request.Offset, request.Data.Length);
        // The count is the writer's BytesTransferred, which can differ from the requested length.
        return result.MapSuccess(() => new WriteResponse((uint)result.BytesTransferred));
    }
}

public record WriteRequest : ISmbLoggable
{
    public required SmbFileHandleId FileHandleId { get; init; }
    public required ulong Offset { get; init; }
    public required ReadOnlyMemory<byte> Data { get; init; }

    /// <summary>
    /// Logs the same handle HandleAsync resolves, preferring the context's id.
    /// </summary>
    public string Log(SmbCommandContext ctx) =>
        $"fh: {(ctx.FileHandleId ?? FileHandleId).Guid}, off: {Offset}, len: {Data.Length}";
}

public record WriteResponse(uint Count) : ISmbCommandResponse
{
    /// <summary>
    /// The field value is fixed by the format at 17, while the body built below is 16 bytes.
    /// </summary>
    private const ushort StructureSize = 17;

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append16Bits(StructureSize)
            .Append16Bits(0) // Reserved
            .Append32Bits(Count)
            .Append32Bits(0) // Remaining
            .Append16Bits(0) // WriteChannelInfoOffset
            .Append16Bits(0) // WriteChannelInfoLength
            .Build();
}
