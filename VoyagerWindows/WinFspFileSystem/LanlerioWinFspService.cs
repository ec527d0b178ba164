/*
 * Runs the program as a WinFsp service. OnStart reads the launch arguments and the key from the
 * console, copies the recognized environment settings, then builds a ServiceStart and runs it
 * without waiting. The service stops itself when that run ends. OnStop disposes the ServiceStart
 * synchronously.
 */
using ConfigurationSupport;
using FileSystemDataGateway;
using ServiceApi;
using VoyagerWindows;

namespace WinFspFileSystem;

// The service role: WinFsp's launcher runs "fentalia.exe RunAsWinFspService <safeArgs> <secretFile>" with the
// secret file's key on stdin.
public class LanlerioWinFspService() : WinFspSource.Service("fentalia")
{
    private ServiceStart? _start;

    protected override void OnStart(string[] args)
    {
        var (argType, aesKey) = LaunchCtlArgSerializer.Deserialize(new SystemConsoleReadWriter(), args);
        foreach (var (name, value) in argType.EnvVars)
        {
            // Names that are not known settings are skipped.
            if (Settings.TryParse(name) is { } setting)
            {
                EnvironmentDictionary.Instance.SetEnv(setting, value);
            }
        }

        _start = ServiceStart.Create(aesKey, ServiceStart.DefaultAppDir, new WindowsMountPointLocation(),
            new WinFspDriveServiceConfiguration());
        // ContinueWith fires whether the run succeeds, faults or is cancelled, so any end stops
        // the service.
        _start.RunAsync().ContinueWith(_ => Stop());
    }

    protected override void OnStop()
    {
        // _start is null when the service is stopped before OnStart has set it.
        _start?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
