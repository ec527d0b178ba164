using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using MacOsSystemHelper;
using Microsoft.Extensions.Logging;
using MountSupport;
using Prelude;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem;

public class MacOsSmbVolumeConfig(DriveConfig driveConfig, IMountPointLocation mountPointLocation)
{
    /// <summary>The server listens on IPv4 loopback only; the mount URL and the tree-connect path name it so.</summary>
    public string HostName => "127.0.0.1";

    public string MountName { get; } = driveConfig.MountPointName;

    public string MountPoint { get; } = mountPointLocation.GetMountPoint(driveConfig);

    /// <summary>Where symlink targets rooted at the volume live on the client.</summary>
    public string SymlinksRoot => MountPoint;
}

public interface IMacOsSmbVolume : IVolume;

/// <summary>
/// The drive as an SMB volume on macOS: the in-process SMB server on loopback, mounted by the OS's SMB client at
/// /Volumes/&lt;name&gt; and listed in the Finder sidebar. A client LOGOFF (Finder eject) stops the server, which
/// leaves the volume unmounted.
/// </summary>
public class MacOsSmbVolume : IMacOsSmbVolume
{
    // Looked up on PATH, so that stand-ins can take their place where macOS's tools are missing.
    private const string MountTool = "mount_smbfs";
    private const string UnmountTool = "umount";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    private readonly MacOsSmbVolumeConfig _config;
    private readonly SmbServer _smbServer;
    private readonly ICommandRunner _commandRunner;
    private readonly IMacOsSystemHelper _macOsSystemHelper;
    private readonly ISmbFileHandlesRepository _fileHandles;
    private readonly ILogger<MacOsSmbVolume> _logger;
    private readonly MountHelper _mountHelper;
    /// <summary>
    /// Serializes MountAsync, UnmountAsync and the server-stop callback, so Status changes never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Only set once TryConfigureMacSmb returns without throwing; after that it is not run again
    /// for this instance.
    /// </summary>
    private bool _isMacSmbConfigured;

    public string MountPoint => _config.MountPoint;
    public MountStatus Status { get; private set; } = MountStatus.Unmounted;

    public MacOsSmbVolume(
        MacOsSmbVolumeConfig config,
        SmbServer smbServer,
        ICommandRunner commandRunner,
        IMacOsSystemHelper macOsSystemHelper,
        ISmbFileHandlesRepository fileHandles,
        ILogger<MacOsSmbVolume> logger)
    {
        _config = config;
        _smbServer = smbServer;
        _commandRunner = commandRunner;
        _macOsSystemHelper = macOsSystemHelper;
        _fileHandles = fileHandles;
        _logger = logger;
        _mountHelper = new MountHelper(commandRunner, logger);
        // Registered here so that every server stop, including one caused by a client LOGOFF, goes
        // through OnServerStoppedAsync.
        _smbServer.OnStop(OnServerStoppedAsync);
    }

    public async Task MountAsync(TimeSpan? timeout = null)
    {
        await _gate.WaitAsync();
        try
        {
            // Only an unmounted volume mounts; a call while mounted does nothing.
            if (Status != MountStatus.Unmounted) return;

            _logger.LogInformation("Mounting SMB volume at {MountPoint}...", MountPoint);
            Status = MountStatus.Mounting;
            try
            {
                if (!_isMacSmbConfigured)
                {
                    _mountHelper.TryConfigureMacSmb();
                    _isMacSmbConfigured = true;
                }

                // The server starts first because its port goes into the mount URL.
                var port = await _smbServer.StartAsync();
                _mountHelper.Create(MountPoint, Environment.UserName);
                var url = $"//guest@{_config.HostName}:{port}/{Uri.EscapeDataString(_config.MountName.ToUpper())}";
                await RunToolAsync(MountTool, $"-N {url} {Quote(MountPoint)}", timeout);
                _macOsSystemHelper.AddFinderFavorite(_config.MountName, MountPoint);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error mounting SMB volume at {MountPoint}", MountPoint);
                // Set before stopping the server, so the stop callback, which waits on the gate,
                // finds Unmounted and skips cleanup.
                Status = MountStatus.Unmounted;
                await TryStopServerAsync();
                TryDeleteMountPoint();
                // The cleanup steps above log their own failures, so the mount error is the one
                // rethrown.
                throw;
            }

            Status = MountStatus.Mounted;
            _logger.LogInformation("Successfully mounted SMB volume at {MountPoint}", MountPoint);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnmountAsync(TimeSpan? timeout = null)
    {
        await _gate.WaitAsync();
        try
        {
            // Only a mounted volume unmounts. If umount fails the exception propagates, Status
            // stays Mounted and the server keeps running.
            if (Status != MountStatus.Mounted) return;

            _logger.LogInformation("Unmounting SMB volume from {MountPoint}...", MountPoint);
            await RunToolAsync(UnmountTool, Quote(MountPoint), timeout);
            // Set before StopAsync so the stop callback sees Unmounted and does not repeat
            // CleanUp.
            Status = MountStatus.Unmounted;
            await _smbServer.StopAsync();
            CleanUp();
            _logger.LogInformation("Successfully unmounted SMB volume from {MountPoint}", MountPoint);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The server stopped on a client LOGOFF (the volume was ejected): the volume is no longer mounted.</summary>
    private async Task OnServerStoppedAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (Status != MountStatus.Mounted) return;

            _logger.LogInformation("SMB server stopped; volume {MountPoint} was unmounted by the client", MountPoint);
            Status = MountStatus.Unmounted;
            CleanUp();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error cleaning up after the SMB server stopped");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Clearing the handles keeps handles from this mount out of the next one.
    /// </summary>
    private void CleanUp()
    {
        TryDeleteMountPoint();
        _macOsSystemHelper.RemoveFinderFavorite(_config.MountName);
        _fileHandles.Clear();
    }

    private async Task RunToolAsync(string tool, string arguments, TimeSpan? timeout)
    {
        // Standard output and error are read while waiting for exit, so a full pipe cannot stall
        // the tool. Without a timeout the wait is 60 seconds.
        using var output = _commandRunner.Run(tool, arguments);
        var standardError = output.StandardError.ReadToEndAsync();
        var run = Task.WhenAll(output.ReturnCode(), output.StandardOutput.ReadToEndAsync(), standardError);
        if (await Task.WhenAny(run, Task.Delay(timeout ?? DefaultTimeout)) != run)
        {
            throw new MountException($"{tool} {arguments} timed out");
        }

        var returnCode = await output.ReturnCode();
        if (returnCode != 0)
        {
            throw new MountException($"{tool} {arguments} failed ({returnCode}): {(await standardError).Trim()}");
        }
    }

    private async Task TryStopServerAsync()
    {
        try
        {
            await _smbServer.StopAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error stopping the SMB server");
        }
    }

    private void TryDeleteMountPoint()
    {
        try
        {
            _mountHelper.Delete(MountPoint);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting mount point {MountPoint}", MountPoint);
        }
    }

    /// <summary>
    /// Wraps the argument in double quotes and backslash-escapes embedded ones. For example,
    /// /Volumes/A"B becomes "/Volumes/A\"B".
    /// </summary>
    private static string Quote(string argument) => "\"" + argument.Replace("\"", "\\\"") + "\"";
}
