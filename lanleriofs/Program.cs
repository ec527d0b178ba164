using ConfigurationSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Prelude;
using ServiceApi;

namespace Lanleriofs;

/// <summary>
/// Runs the service on macOS and Linux: the AES key comes on the first line of stdin, the settings from the
/// environment (SOCKET_PATH, PARENT_PROCESS_ID, FRAME_API_URL, ...). Serves IPC until the parent process exits.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Contains("--version") || args.Contains("-v"))
        {
            Console.WriteLine(VoyagerVersion.Current);
            return 0;
        }

        var aesKey = Console.In.ReadLine();
        if (string.IsNullOrEmpty(aesKey))
        {
            Console.Error.WriteLine("AES key was not provided on stdin");
            return 1;
        }

        IMountPointLocation mountPointLocation = PlatformSupport.Instance.IsMacOs
            ? new MacOsMountPointLocation()
            : new LinuxMountPointLocation();

        ServiceStart start;
        try
        {
            start = ServiceStart.Create(
                aesKey,
                ServiceStart.DefaultAppDir,
                mountPointLocation,
                new SmbDriveServiceConfiguration());
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("lanleriofs failed to start: " + e.Message);
            return 1;
        }

        await using (start)
        {
            await start.RunAsync();
        }
        return 0;
    }
}
