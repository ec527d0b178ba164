/*
 * Contract for running a callback once a process, given by its ID, exits.
 */
namespace WebSupport;

public interface IProcessMonitor
{
    void Monitor(int processId, Action onProcessExited);
}
