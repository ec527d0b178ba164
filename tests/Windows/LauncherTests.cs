/*
 * Exercises the Windows launcher's start-up path: the version flag, the secret handoff through
 * LaunchCtlArgSerializer, how WinFspServiceLauncher starts the service, and a live IPC liveness
 * ping against a running ServiceStart. Fakes replace the registry, the process runner, the
 * liveness check and the process monitor, so the launcher runs without touching real services.
 * FakeCommandRunner records every command, so tests assert on exactly what would have run. Only
 * the liveness test builds a real service host, on a fresh pipe path with a random AES key.
 */
using System.CommandLine.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Autofac;
using DateTimeSupport;
using FileSystemDataGateway;
using Prelude;
using ServiceApi;
using ServiceApi.Ipc;
using VoyagerWindows;
using WebSupport;
using WebSupport.Encryption;
using WinFspFileSystem;
using Xunit;

namespace Tests.Windows;

public class LauncherTests
{
    [Fact]
    public async Task VersionFlagPrintsTheVersion()
    {
        var console = new TestConsole();
        // RunAsync takes the console, so the version text lands in TestConsole instead of process
        // stdout.
        Assert.Equal(0, await VoyagerWindows.Program.RunAsync(["--version"], console));
        Assert.Equal("1.219.0", console.Out.ToString()!.Trim());
    }

    [Fact]
    public void ServiceRoleReadsBackTheLaunchArgumentsAndSecret()
    {
        var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Serialize stores the secret in the file at SecretArgFilePath and returns the key that
        // reads it back; --devMode changes the service name, and ParentProcessId is read from
        // PARENT_PROCESS_ID in Env.
        var launch = LaunchCtlArgSerializer.Serialize(["--devMode"], Env(), aesKey);
        Assert.Equal("fentaliadev", launch.ServiceName);
        Assert.Equal(4242, launch.ParentProcessId);

        // Deserialize reads the key from the console's stdin, so the key and a newline are fed in
        // as typed input.
        var console = new StdinConsole(launch.SecretArgEncryptionKey + "\n");
        var (argType, secret) = LaunchCtlArgSerializer.Deserialize(console,
            ["fentalia.exe", LaunchCtlArgSerializer.RunAsWinFspServiceFlag, launch.EncodedSafeArgs, launch.SecretArgFilePath]);

        Assert.Equal(aesKey, secret);
        // OK is written to stdout once the secret is recovered, and the file is gone afterward.
        Assert.Equal("OK", console.Out.ToString());
        Assert.False(File.Exists(launch.SecretArgFilePath));
        // The service watches the launcher, not the UI.
        Assert.Equal(Environment.ProcessId.ToString(), argType.EnvVars["PARENT_PROCESS_ID"]);
        Assert.Equal("http://127.0.0.1:9", argType.EnvVars["FRAME_API_URL"]);
    }

    [Fact]
    public void ServiceRoleAnswersKoAndDeletesTheSecretOnAWrongKey()
    {
        var launch = LaunchCtlArgSerializer.Serialize([], Env(), "secret");
        // The key given here is not the one Serialize returned.
        var console = new StdinConsole(Convert.ToBase64String(new byte[32]));

        Assert.ThrowsAny<Exception>(() => LaunchCtlArgSerializer.Deserialize(console,
            ["fentalia.exe", LaunchCtlArgSerializer.RunAsWinFspServiceFlag, launch.EncodedSafeArgs, launch.SecretArgFilePath]));
        // On failure Deserialize writes KO and the exception propagates, yet the secret file is
        // still removed.
        Assert.Equal("KO", console.Out.ToString());
        Assert.False(File.Exists(launch.SecretArgFilePath));
    }

    [Fact]
    public async Task LauncherStartsTheServiceThroughLaunchCtlThenReportsSuccess()
    {
        // launcherStatus answers the powershell status query and launchCtlOut answers the
        // launchctl executable.
        var runner = new FakeCommandRunner(launcherStatus: "Running", launchCtlOut: "OK");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var started = false;

        // The success callback cancels cts, which ends RunAsync; the 20-second timeout bounds the
        // test if success never comes.
        await NewLauncher(runner).RunAsync(LaunchArgs(), cts, () =>
        {
            started = true;
            cts.Cancel();
        });

        Assert.True(started);
        // The service reports Running, so no Start-Service command is issued.
        Assert.DoesNotContain(runner.Calls, call => call.Args.Contains("Start-Service"));
        var launchCtl = Assert.Single(runner.Calls, call => call.File.EndsWith(".exe"));
        // The path is the registry InstallDir plus bin, with the x64 name picked from the
        // architecture NewLauncher passes.
        Assert.Equal(Path.Combine(InstallDir, "bin", "launchctl-x64.exe"), launchCtl.File);
        // The arguments are the LaunchArgs fields quoted in order: service name, instance name,
        // role, encoded arguments, secret path and key.
        Assert.Equal("startWithSecret \"fentalia\" \"fentalia\" \"RunAsWinFspService\" \"e30=\" \"C:\\s\\secret\" \"k\"",
            launchCtl.Args);
    }

    [Fact]
    public async Task LauncherStartsFentaLiaLauncherAndFailsWhenLaunchCtlRefuses()
    {
        // Stopped makes the launcher run Start-Service first; a KO reply from launchctl then makes
        // RunAsync throw.
        var runner = new FakeCommandRunner(launcherStatus: "Stopped", launchCtlOut: "KO not registered");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var error = await Assert.ThrowsAsync<Exception>(() => NewLauncher(runner).RunAsync(LaunchArgs(), cts));

        Assert.Contains("Failed to launch fentalia service", error.Message);
        Assert.Contains(runner.Calls, call => call.Args == "-NoProfile Start-Service FentaLia.Launcher");
    }

    [Fact]
    public async Task LivenessPingIsAnsweredByTheRunningServer()
    {
        var dir = Directory.CreateTempSubdirectory("lanlerio-windows-").FullName;
        var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // A Guid in the pipe name keeps runs from sharing a path.
        var env = new TestEnv
        {
            ["PARENT_PROCESS_ID"] = Environment.ProcessId.ToString(), ["FRAME_API_URL"] = "http://127.0.0.1:9",
            ["SOCKET_PATH"] = $@"\\.\pipe\lanlerio-{Guid.NewGuid():N}"
        };
        // await using disposes the service when the block ends, before the temp directory is
        // deleted.
        await using (var start = ServiceStart.Create(aesKey, dir, new WindowsMountPointLocation(), new WinFspDriveServiceConfiguration(),
                         [new NamedPipeModule()], new NoProcessMonitor(), env))
        {
            // RunAsync is left unawaited so the check can run while the service serves.
            _ = start.RunAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The credentials use the same AES key handed to ServiceStart.
            var check = new IpcLivenessCheck(SystemTimeSource.Instance,
                new Aes256GcmCredentials { Key = Convert.FromBase64String(aesKey) });
            Assert.True(await check.IsAlive(start.AppConfig.SocketPath, cts.Token));
        }

        Directory.Delete(dir, true);
    }

    // Server picks the named-pipe transport only on Windows; .NET serves \\.\pipe\X as a Unix socket elsewhere.
    private sealed class NamedPipeModule : Module
    {
        /// <summary>
        /// The resolver type is looked up by name in the Server assembly and registered as the
        /// single IIpcPathResolver.
        /// </summary>
        protected override void Load(ContainerBuilder builder) =>
            builder.RegisterType(typeof(Server).Assembly.GetType("ServiceApi.Ipc.WindowsIpcPathResolver")!)
                .As<IIpcPathResolver>().SingleInstance();
    }

    private const string InstallDir = @"C:\Program Files\FentaLia";

    /// <summary>
    /// X64 is fixed so the expected launchctl file name holds on any machine.
    /// </summary>
    private static WinFspServiceLauncher NewLauncher(FakeCommandRunner runner) =>
        new(new FakeRegistry(), runner, new AliveCheck(), new WindowsDiskOperations(), new NoProcessMonitor(),
            Architecture.X64);

    private static LaunchctlArgs LaunchArgs() => new()
    {
        EncodedSafeArgs = "e30=", ServiceName = "fentalia", InstanceName = "fentalia", IsDevMode = false,
        ParentProcessId = 1, SecretArgEncryptionKey = "k", SecretArgFilePath = @"C:\s\secret",
        SocketPath = @"\\.\pipe\ui"
    };

    /// <summary>
    /// Gives 4242 as PARENT_PROCESS_ID, which Serialize reports back as ParentProcessId.
    /// </summary>
    private static TestEnv Env() => new()
    {
        ["PARENT_PROCESS_ID"] = "4242", ["SOCKET_PATH"] = @"\\.\pipe\ui", ["FRAME_API_URL"] = "http://127.0.0.1:9"
    };

    private sealed class StdinConsole(string stdin) : TestConsole, IConsoleReadWriter
    {
        public int Read(char[] buffer)
        {
            // Copies the whole stdin string in one read and returns its length; the buffer must be
            // at least that long.
            stdin.CopyTo(0, buffer, 0, stdin.Length);
            return stdin.Length;
        }
    }

    private sealed class FakeCommandRunner(string launcherStatus, string launchCtlOut) : ICommandRunner
    {
        public List<(string File, string Args)> Calls { get; } = [];

        public ICommandRunner.ProcessOutput Run(string fileName, string? arguments = null)
        {
            Calls.Add((fileName, arguments ?? ""));
            // Powershell calls containing Status get launcherStatus, other powershell calls such
            // as Start-Service get empty output, and any other file gets launchCtlOut.
            return ICommandRunner.ProcessOutput.Build(fileName == "powershell"
                ? arguments!.Contains("Status") ? launcherStatus : ""
                : launchCtlOut);
        }

        public ICommandRunner.ProcessOutput Run(string fileName, IReadOnlyDictionary<string, string> environment,
            string? arguments = null) => throw new NotSupportedException();

        public void Run(string fileName, bool useShellExecute) => throw new NotSupportedException();
    }

    private sealed class FakeRegistry : IRegistrySupport
    {
        public string? GetStringValueAt(string subKey, string valueName) =>
            subKey == @"SOFTWARE\WOW6432Node\FentaLia" && valueName == "InstallDir" ? InstallDir : null;
    }

    private sealed class AliveCheck : ILivenessCheck
    {
        /// <summary>
        /// Always alive, so the launcher never waits on the socket.
        /// </summary>
        public Task<bool> IsAlive(string socketPath, CancellationToken token) => Task.FromResult(true);
    }

    private sealed class NoProcessMonitor : IProcessMonitor
    {
        /// <summary>
        /// Never calls back, so no process exit is ever reported.
        /// </summary>
        public void Monitor(int processId, Action onProcessExited) { }
    }
}
