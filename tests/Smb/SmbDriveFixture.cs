using System.Diagnostics;
using Autofac;
using Lanleriofs;
using SmbFileSystem;

namespace Tests.Smb;

/// <summary>
/// A drive as the macOS/Linux start wires it (global FileSystemDataGateway services, drive scope = lanleriofs' SmbDriveServiceConfiguration)
/// over the Frame stand-in, mounted with the stubs/mount stand-ins first on PATH; smbclient is the client.
/// </summary>
public sealed class SmbDriveFixture : DriveHarness
{
    public static readonly byte[] SeededContent = "seeded by the stand-in\n"u8.ToArray();

    /// <summary>
    /// The share name is also the Frame project name (set in the constructor); the random suffix is
    /// always six digits.
    /// </summary>
    public string Share { get; } = "SMBTEST" + Random.Shared.Next(100000, 999999);
    public string LocalDir => Dir;
    public string MountState => Path.Combine(Dir, "mounts");
    public SmbServer Server => Scope.Resolve<SmbServer>();

    public SmbDriveFixture()
    {
        FrameOptions = FrameOptions with { ProjectName = Share };
        DriveServices = new SmbDriveServiceConfiguration();
    }

    protected override Task BootAsync()
    {
        // Seeded before the base boot mounts the drive; the listing test expects a.txt and docs at
        // the share root.
        Frame.Store.AddFile(Frame.RootAssetId, "a.txt", SeededContent);
        Frame.Store.AddFolder(Frame.RootAssetId, "docs");
        UseMountStandIns(MountState);
        return base.BootAsync();
    }

    /// <summary>Runs smbclient (guest) against the drive's share with the given commands, in <see cref="LocalDir"/>.</summary>
    public async Task<(int ExitCode, string Output)> SmbclientAsync(string commands)
    {
        // Started on every call: a logoff stops the server, and smbclient needs the returned port.
        var port = await Server.StartAsync();
        var start = new ProcessStartInfo("smbclient", ["//127.0.0.1/" + Share, "-p", port.ToString(), "-I", "127.0.0.1", "-N", "-c", commands])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir,
        };
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Both pipes are drained while the process runs; waiting for exit first can block once a
        // full pipe stalls smbclient.
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        await process.WaitForExitAsync(timeout.Token);
        // Stdout then stderr, so assertions see NT_STATUS texts from either stream.
        return (process.ExitCode, await output + await error);
    }
}
