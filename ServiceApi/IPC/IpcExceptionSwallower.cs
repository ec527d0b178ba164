/*
 * Handles exceptions by discarding every one, with no effect.
 */
namespace ServiceApi.IPC;

public class IpcExceptionSwallower : IIpcExceptionHandler
{
    public void Handle(Exception ex)
    {
    }
}
