/*
 * Serves SMB read commands. Parse pulls the length, offset, file handle and minimum count from the
 * request body, and HandleAsync builds the reply inside the response buffer. A handle bound to an
 * extended attribute is read through the attribute repository, and any other handle through the
 * file reader on its hard handle. Both paths write the same fixed fields and add to the
 * response.Length that HandleAsync first sets to the header size.
 */
namespace SmbFileSystem.SmbCommands;

using System.Buffers.Binary;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using Microsoft.Extensions.Logging;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;
using FileSystemSupport;

public class Read(
    ISmbFileHandlesRepository fileHandles,
    IFileReader fileReader,
    IExtendedAttributesRepository extendedAttributes,
    ILogger<Read> logger)
    : ISmbCommandParse<ReadRequest>
{
    public const int ResponseStructureSize = 17;

    /// <summary>
    /// Data begins 0x50 (80) bytes into the response message, and both read paths place it here.
    /// </summary>
    public const ushort ResponseDataOffset = 0x50;

    public static int ExpectedResponseLength(ReadRequest request)
    {
        // Total message size a reply to this request can need. For example, a Length of 4096 gives
        // 80 + 4096 = 4176. A total above int.MaxValue is refused with STATUS_NOT_SUPPORTED.
        var expectedResponseLength = Read.ResponseDataOffset + request.Length;
        if (expectedResponseLength > int.MaxValue)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
        }

        return (int)expectedResponseLength;
    }

    public ReadRequest Parse(ReadOnlyMemory<byte> payload)
    {
        var span = payload.Span;

        // Fixed little-endian layout of the request body: Length at byte 4, Offset at byte 8, a
        // 16-byte file handle id at byte 16, and MinimumCount at byte 32.
        return new ReadRequest
        {
            Length = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
            Offset = BinaryPrimitives.ReadUInt64LittleEndian(span[8..]),
            FileHandleId = SmbFileHandleId.FromBytes(span[16..]),
            MinimumCount = BinaryPrimitives.ReadUInt32LittleEndian(span[32..])
        };
    }

    public async Task HandleAsync(SmbCommandContext ctx, ReadRequest request, SmbResponseMessage response)
    {
        // Start the length at the header size so each path can add its body and data bytes to it.
        response.Length = SmbHeader.Length;

        // A handle id carried in the context overrides the one in the request.
        var fileHandleId = ctx.FileHandleId ?? request.FileHandleId;
        var smbFileHandle = fileHandles.RequireSmbFileHandle(fileHandleId);

        if (smbFileHandle.Attribute != null)
        {
            await this.ReadFromAttribute(request, response, smbFileHandle);
            return;
        }

        var fileHandle = fileHandles.RequireHardFileHandle(smbFileHandle);
        await this.ReadContentAsync(fileHandle, request, response);
    }

    private async Task ReadFromAttribute(ReadRequest request, SmbResponseMessage response, SmbFileHandle handle)
    {
        if (handle.FileNodeId == null)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
        }

        var attribute = handle.Attribute;
        if (attribute == null)
        {
            throw new SmbException(SmbStatus.STATUS_UNSUCCESSFUL);
        }

        // The attribute repository takes an int offset and the copy below uses an int count, so
        // both values must fit in an int.
        if (request.Offset > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(request.Offset));
        }

        if (request.Length > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(request.Length));
        }

        var result = await extendedAttributes.TryGetXAttrAsync(handle.HandlePath, attribute.AttributeName, (int)request.Offset);
        if (result == null)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
        }

        // An empty result means nothing lies at or past the offset, so the reply is end-of-file
        // with a zero data length.
        if (result.Length == 0)
        {
            response.Status = SmbStatus.STATUS_END_OF_FILE;
            Read.WriteBaseFieldsForResponse(response, dataLength: 0);
            return;
        }

        // Send at most what the client asked for: for example, 300 attribute bytes against a
        // 100-byte request send 100.
        var responseDataLength = (uint)result.Length;
        if (request.Length < responseDataLength)
        {
            responseDataLength = request.Length;
        }

        Read.WriteBaseFieldsForResponse(response, responseDataLength);

        var responseData = response.Bytes.AsSpan(Read.ResponseDataOffset);

        new ReadOnlySpan<byte>(result, 0, (int)responseDataLength)
            .CopyTo(responseData);
        response.Length += (int)responseDataLength;
    }

    private static void WriteBaseFieldsForResponse(SmbResponseMessage response, uint dataLength)
    {
        var responseSpan = response.Bytes.AsSpan(SmbHeader.Length);
        BinaryWriter.LittleEndian.WriteUInt16(Read.ResponseStructureSize)
            .CopyTo(responseSpan);
        BinaryWriter.LittleEndian.WriteUInt16(Read.ResponseDataOffset)
            .CopyTo(responseSpan[2..]);
        BinaryWriter.LittleEndian.WriteUInt32(dataLength)
            .CopyTo(responseSpan[4..]);

        // Counts the 16 fixed body bytes that precede the data at ResponseDataOffset.
        response.Length += 16;
    }

    private async Task ReadContentAsync(IHardFileHandle fileHandle, ReadRequest request, SmbResponseMessage response)
    {
        // The reader writes directly into the response buffer after the fixed fields, and the
        // pointer is disposed when the method returns.
        using var outputBuffer = CancellablePointer.From(response.Bytes.AsMemory(Read.ResponseDataOffset));
        var result = await fileReader.ReadAsync(fileHandle, request.Offset, request.Length, outputBuffer);
        switch (result.Status)
        {
            case ReadStatus.NotFound:
                throw new SmbException(SmbStatus.STATUS_NOT_FOUND);
            case ReadStatus.AccessDenied:
                throw new SmbException(SmbStatus.STATUS_ACCESS_DENIED);
            case ReadStatus.EndOfSource:
                response.Status = SmbStatus.STATUS_END_OF_FILE;
                Read.WriteBaseFieldsForResponse(response, dataLength: 0);
                return;
            // Any other status counts as success: the transferred byte count is both added to the
            // length and written as the data length.
            default:
                response.Length += result.BytesTransferred;
                Read.WriteBaseFieldsForResponse(response, (uint)result.BytesTransferred);
                return;
        }
    }
}
