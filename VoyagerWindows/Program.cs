/*
 * Entry point that either runs as the WinFsp service itself or, when launched from a client,
 * starts that service through launchctl and stays alive until cancelled. The version flag is
 * checked first, then the argument serializer decides which role applies. The client role reads an
 * AES key from stdin and serializes the arguments with it. It then hands them to
 * WinFspServiceLauncher along with a liveness check that uses the same key.
 */
using System.CommandLine;
using System.CommandLine.IO;
using ConfigurationSupport;
using DateTimeSupport;
using WebSupport;
using WebSupport.Encryption;
using WinFspFileSystem;

namespace VoyagerWindows;

public static class Program
{
    public static Task<int> Main(string[] args) => RunAsync(args);

    public static async Task<int> RunAsync(string[] args, IConsole? console = null,
        CancellationToken token = default)
    {
        console ??= new SystemConsole();

        // Version flags take priority over every other argument and return before any service
        // work.
        if (args.Contains("--version") || args.Contains("-v"))
        {
            console.Out.WriteLine(VoyagerVersion.Current);
            return 0;
        }

        // Determine whether to launch the service or attempt to start the service.
        if (LaunchCtlArgSerializer.ShouldRunAsWinFspService(args))
        {
            try
            {
                var service = new LanlerioWinFspService();
                return service.Run();
            }
            catch
            {
                // Service failures are swallowed and reported only as exit code 1.
                return 1;
            }
        }

        try
        {
            return await InvokeFentaLiaViaLaunchCtl(args, console, token);
        }
        catch (Exception e)
        {
            console.Error.WriteLine("[ERROR] fentalia failed to start.");
            console.Error.WriteLine("fentalia error - " + e.Message);
            return 1;
        }
    }

    private static readonly EnvironmentDictionary EnvironmentDictionary = EnvironmentDictionary.Instance;

    private static async Task<int> InvokeFentaLiaViaLaunchCtl(string[] args, IConsole console, CancellationToken token)
    {
        // The key is the first line of process stdin; end of input throws here, and a malformed
        // key throws at the base64 decode below.
        var aesKey = await Console.In.ReadLineAsync(token) ?? throw new Exception("AES key was not provided on stdin");
        var launchctlArgs = LaunchCtlArgSerializer.Serialize(args, EnvironmentDictionary, aesKey);

        // The linked source is cancelled by the caller's token, by the parent process exiting, or
        // by Ctrl+C; any of these ends the launcher's keep-alive wait.
        using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            ProcessMonitor.Instance.Monitor(launchctlArgs.ParentProcessId, () => tokenSource.Cancel());
            Console.CancelKeyPress += (_, _) => tokenSource.Cancel();

            var registrySupport = new RegistrySupport();
            var commandRunner = new Prelude.CommandRunner();
            var ipcLivenessCheck = new IpcLivenessCheck(SystemTimeSource.Instance,
                new Aes256GcmCredentials
                {
                    Key = Convert.FromBase64String(aesKey)
                }, console);
            var launcher = new WinFspServiceLauncher(registrySupport, commandRunner, ipcLivenessCheck,
                new WindowsDiskOperations(), new ProcessMonitor());
            await launcher.RunAsync(launchctlArgs, tokenSource, () => { console.Error.WriteLine("[SUCCESS] Started"); });
            console.Error.WriteLine("Shutting down fentalia...");
            // Reached once the launcher returns after cancellation, so a normal shutdown exits
            // with 0.
            return 0;
        }
    }
}
