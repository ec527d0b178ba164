/*
 * Handles an exception by rethrowing it to the caller.
 */
namespace ServiceApi.IPC;

public class IpcExceptionThrower: IIpcExceptionHandler
{
    public void Handle(Exception ex)
    {
        throw ex;
    }
}
