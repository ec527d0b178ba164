/*
 * Starts a named service through a launcher Windows service and a launchctl helper, then blocks
 * until cancellation. RunAsync first queries the launcher service state with PowerShell and starts
 * it if it is not running. It then runs the architecture-specific launchctl binary with quoted
 * arguments. A reply not starting with OK becomes an exception, with registry setup instructions
 * in dev mode. On success it watches the parent process, waits for the service to answer the
 * liveness check on its socket, invokes the callback and waits until the token source is
 * cancelled.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using DiskSupport;
using Prelude;
using WebSupport;

namespace VoyagerWindows;

public partial class WinFspServiceLauncher
{
    private IRegistrySupport registrySupport;
    private ICommandRunner commandRunner;
    private ILivenessCheck ipcLivenessCheck;
    private IDiskOperations diskOperations;
    private IProcessMonitor processMonitor;
    private const string LauncherServiceName = "FentaLia.Launcher";
    private const string RegistrySubKey = @"SOFTWARE\WOW6432Node\FentaLia";

    /// <summary>
    /// Selects the launchctl binary; it defaults to the current process architecture and can be
    /// overridden through the constructor.
    /// </summary>
    private readonly Architecture _architecture;


    public WinFspServiceLauncher(IRegistrySupport registrySupport, ICommandRunner commandRunner,
        ILivenessCheck ipcLivenessCheck, IDiskOperations diskOperations, IProcessMonitor processMonitor,
        Architecture? architecture = null)
    {
        this.registrySupport = registrySupport;
        this.commandRunner = commandRunner;
        this.ipcLivenessCheck = ipcLivenessCheck;
        this.diskOperations = diskOperations;
        this.processMonitor = processMonitor;
        _architecture = architecture ?? RuntimeInformation.ProcessArchitecture;
    }

    public async Task RunAsync(LaunchctlArgs args, CancellationTokenSource cancellationTokenSource,
        Action? onSuccessfulStartCallback = null)
    {
        var launcherServiceAlreadyRunning = await IsLauncherServiceAlreadyRunning();
        if (!launcherServiceAlreadyRunning)
        {
            await StartLauncherService();
        }

        var launchCtlPath = GetLaunchCtlBinaryPath();
        // Every argument passes through QuoteArgument so spaces, quotes and backslashes survive
        // Windows command-line parsing; the mode name is a fixed literal.
        var startFentaLiaService = commandRunner.Run(launchCtlPath,
            $"startWithSecret {QuoteArgument(args.ServiceName)} {QuoteArgument(args.InstanceName)} \"RunAsWinFspService\" {QuoteArgument(args.EncodedSafeArgs)} {QuoteArgument(args.SecretArgFilePath)} {QuoteArgument(args.SecretArgEncryptionKey)}");
        using (startFentaLiaService)
        {
            var stdout = await startFentaLiaService.StandardOutput.ReadToEndAsync();
            // Only stdout decides success; stderr is read only in dev mode, to build the error
            // message.
            if (!stdout.StartsWith("OK"))
            {
                if (args.IsDevMode)
                {
                    await ThrowDevFocusedSetupError(args.ServiceName, startFentaLiaService);
                }
                else
                {
                    throw new Exception($"Failed to launch fentalia service: {args.ServiceName} - stdout {stdout}");
                }
            }

            // Parent process exit cancels the shared token source, which aborts the liveness wait
            // and ends the keep-alive below.
            processMonitor.Monitor(args.ParentProcessId, cancellationTokenSource.Cancel);
            var alive = await ipcLivenessCheck.IsAlive(args.SocketPath, cancellationTokenSource.Token);
            if (!alive)
            {
                throw new Exception("fentalia never initialized");
            }

            onSuccessfulStartCallback?.Invoke();


            // Just let this be the keepAlive forever.
            var infiniteDelay = Task.Delay(Timeout.Infinite, cancellationTokenSource.Token);

            // ContinueWith absorbs the cancellation, so RunAsync completes normally instead of
            // throwing TaskCanceledException.
            await infiniteDelay.ContinueWith((_) =>
            {
            });
        }
    }

    private static string QuoteArgument(object? value)
    {
        // Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b;
        // null becomes an empty quoted argument.
        var escaped = Regex.Replace(value?.ToString() ?? string.Empty, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\ is
        // emitted as C:\dir\\ inside the quotes.
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return $"\"{escaped}\"";
    }

    private async Task StartLauncherService()
    {
        using var startLauncherService = commandRunner.Run("powershell",
            $"-NoProfile Start-Service {LauncherServiceName}");
        {
            // Any stderr output, even a warning, is treated as a failure to start.
            var stderr = await startLauncherService.StandardError.ReadToEndAsync();
            if (stderr.Length > 0)
            {
                throw new Exception($"Could not start {LauncherServiceName} - stderr {stderr}");
            }
        }
    }

    private async Task<bool> IsLauncherServiceAlreadyRunning()
    {
        using var launcherServiceStatus = commandRunner.Run("powershell",
            "-NoProfile (Get-Service FentaLia.Launcher).Status");
        // This is a case-insensitive match on the status text; if the query fails and prints
        // nothing, the result is false and a start is attempted.
        return (await launcherServiceStatus.StandardOutput.ReadToEndAsync())
            .Contains("running", StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// X86 and X64 map to their own binaries; Arm64 and every other architecture fall back to the
    /// a64 binary.
    /// </summary>
    private string LaunchCtlBinaryName() => _architecture switch
    {
        Architecture.X86 => "launchctl-x86.exe",
        Architecture.X64 => "launchctl-x64.exe",
        _ => "launchctl-a64.exe"
    };

    private static async Task ThrowDevFocusedSetupError(String serviceName, ICommandRunner.ProcessOutput startFentaLiaService)
    {
        // Always throws; the message embeds the stderr from launchctl and PowerShell commands that
        // create the service's registry entries under HKLM.
        var registryPath = $@"HKLM:\{RegistrySubKey}\Services\{serviceName}";
        var executable = Path.Combine(AppContext.BaseDirectory, "fentalia.exe");
        var stderr = await startFentaLiaService.StandardError.ReadToEndAsync();
        throw new Exception(@$"Error: {stderr}

Service ""{serviceName}"" may not registered with FentaLia service launcher.
Ensure your registry ({registryPath}) is setup for dev mode.

You can try running the following PowerShell commands as admin:
      New-Item -Path {registryPath} -Force;
      New-ItemProperty -Path {registryPath} -Name CommandLine -PropertyType String -Value ""%1 %2 %3"";
      New-ItemProperty -Path {registryPath} -Name Executable -PropertyType String -Value ""{executable}"";
      New-ItemProperty -Path {registryPath} -Name RunAs -PropertyType String -Value ""."";
      New-ItemProperty -Path {registryPath} -Name Security -PropertyType String -Value ""D:P(A;;RPWPLC;;;WD)"";
      New-ItemProperty -Path {registryPath} -Name JobControl -PropertyType DWORD -Value ""1"";
      New-ItemProperty -Path {registryPath} -Name Credentials -PropertyType DWORD -Value ""1"";");
    }
}
