/*
 * Declares an asynchronous callback that receives a closed SmbFileHandle.
 */
namespace SmbFileSystem.SmbSession;

public interface ISmbClosedFileHandlesObserver
{
    public Task OnFileHandleClosedAsync(SmbFileHandle handle);
}
