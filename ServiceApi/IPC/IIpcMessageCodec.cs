/*
 * Reads one IpcMessage from a stream asynchronously, or encodes one to bytes.
 */
namespace ServiceApi.IPC;

public interface IIpcMessageCodec
{
    Task<IpcMessage> FromStreamAsync(Stream stream, CancellationToken token);
    byte[] BuildBytes(IpcMessage ipcMessage);
}
