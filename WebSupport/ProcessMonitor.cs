/*
 * Each call starts a background task that waits for the given process to exit and then runs the
 * callback on that task.
 */
using System.Diagnostics;

namespace WebSupport;

public class ProcessMonitor : IProcessMonitor
{
    public static readonly ProcessMonitor Instance = new ProcessMonitor();

    public void Monitor(int processId, Action onProcessExited)
    {
        Task.Run(
            async () =>
            {
                Process process;

                try
                {
                    process = Process.GetProcessById(processId);
                }
                catch (ArgumentException)
                {
                    // GetProcessById throws ArgumentException when no process has this ID, so that
                    // case counts as already exited.
                    onProcessExited();
                    return;
                }

                await process.WaitForExitAsync();
                onProcessExited();
            }
        );
    }
}
