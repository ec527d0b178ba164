/*
 * Declares one operation for sending an IpcMessage, returning no result.
 */
namespace ServiceApi.IPC;

public interface IIpcMessageSender
{
    void SendMessage(IpcMessage message);
}
