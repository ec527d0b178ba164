// Stand-in for WinFsp's .NET Service base class (WinFsp's launcher runs the process as this service; it can't be
// had here): Run calls OnStart with the command line, waits for Stop or Ctrl-C/SIGTERM, then calls OnStop.
using System.Runtime.InteropServices;

namespace WinFspFileSystem.WinFspSource;

public class Service(string serviceName)
{
    private readonly ManualResetEventSlim _stopped = new();

    public int Run()
    {
        try
        {
            OnStart(Environment.GetCommandLineArgs());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{serviceName} failed to start: {ex.Message}");
            return 1;
        }

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Stop();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            Stop();
        });
        _stopped.Wait();
        OnStop();
        return 0;
    }

    public void Stop() => _stopped.Set();

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }
}
