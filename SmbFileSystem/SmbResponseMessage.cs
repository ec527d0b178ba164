/*
 * Holds one SMB response message buffer plus its status, async id and context, and writes it to a
 * stream at its declared length. Disposal runs a caller-supplied callback, so whoever builds the
 * message decides how its buffer is released.
 */
using SmbFileSystem.SmbCommands;
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem;

public sealed record SmbResponseMessage : IDisposable
{
    public SmbCommandContext? UpdatedContext { get; set; } = null;

    public SmbStatus Status { get; set; } = SmbStatus.STATUS_SUCCESS;
    public ulong? AsyncId { get; set; }

    public required byte[] Bytes { get; init; }

    public required Action OnDispose { private get; init; }

    /// <summary>
    /// The length written to the wire, which may differ from the buffer size.
    /// </summary>
    public required int Length { get; set; }

    private int AvailableBytesLength => int.Min(Length, Bytes.Length);

    private int PaddingLength => Length - AvailableBytesLength;

    /// <summary>
    /// Writes min(Length, Bytes.Length) bytes, then zeros for any shortfall: Length 100 with a
    /// 64-byte buffer writes 64 bytes plus 36 zeros, while Length 40 writes only the first 40
    /// bytes.
    /// </summary>
    public async Task WriteToAsync(Stream stream, CancellationToken token) {
        await stream.WriteAsync(Bytes.AsMemory(0, AvailableBytesLength), token);
        if (PaddingLength > 0) {
            await stream.WriteAsync(new byte[PaddingLength], token);
        }
    }

    /// <summary>
    /// The payload lands right after the SMB header region, and CopyTo throws if it does not fit in
    /// the rest of the buffer.
    /// </summary>
    public void WritePayload(ReadOnlyMemory<byte> payload) {
        payload.CopyTo(Bytes.AsMemory(SmbHeader.Length));
    }

    public void Dispose() => OnDispose();
}
