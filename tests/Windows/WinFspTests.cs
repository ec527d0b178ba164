/*
 * Tests WinFspVolume's drive-letter mounting against a fake IFileSystemHost, and ReparseData's
 * symlink encoding. FakeHost refuses one letter and LettersInUse reports C and Z as busy. The
 * volume must try the requested letter first, land on Y, record that mount point in
 * VolumeMountPointRepository and clear it on unmount. Off Windows the volume is built without its
 * constructor and has its fields set by reflection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using FileSystemDataGateway;
using FileSystemDataGateway.Drives;
using Microsoft.Extensions.Logging.Abstractions;
using WinFspFileSystem;
using Xunit;
using FileInfo = WinFspFileSystem.WinFspSource.Interop.FileInfo;

namespace Tests.Windows;

public class WinFspTests
{
    [Fact]
    public async Task VolumeMountsOnTheFirstLetterWinFspAcceptsThenUnmounts()
    {
        var host = new FakeHost(refused: "Q:");
        var mountPoints = new VolumeMountPointRepository();
        // Lower-case q is requested, yet the first attempt is Q:, so the letter is upper-cased
        // before mounting.
        var config = new WinFspVolumeConfig(new DriveConfig
        {
            AccountId = "a", ProjectId = "p", MountPointName = "Project", RootAssetId = "r",
            IsWindowsCompatabilityEnabled = true, MountPointLetter = "q"
        });
        // Once Q: is refused, Z is skipped as in use and Y: is the next letter tried.
        var driveSupport = new WindowsDriveSupport(new LettersInUse());
        // The final constructor argument is a factory that hands the volume the fake host.
        var volume = OperatingSystem.IsWindows()
            ? new WinFspVolume(NullLoggerFactory.Instance, config, driveSupport, null!, null!, null!, null!, null!, mountPoints, null!, _ => host)
            : VolumeWithoutFileSystem(config, driveSupport, mountPoints, host);

        await volume.MountAsync();
        Assert.Equal(["Q:", "Y:"], host.Attempts);
        Assert.Equal((MountStatus.Mounted, "Y:", "Y:"), (volume.Status, volume.MountPoint, mountPoints.GetMountPoint()));

        await volume.UnmountAsync();
        Assert.Equal(MountStatus.Unmounted, volume.Status);
        Assert.Null(volume.MountPoint);
        // The repository is cleared along with the volume's own mount point.
        Assert.Null(mountPoints.GetMountPoint());
    }

    [Fact]
    public void SymlinkReparseDataRoundTrips()
    {
        // Round-trips the print name, the substitute name and the relative flag; the second assert
        // checks that a true relative flag survives too.
        var bytes = new ReparseData(@"\??\F:\dir\target", @"F:\dir\target", isRelative: false).ToByteArray();
        var read = ReparseData.FromByteArray(bytes)!;
        Assert.Equal((@"\??\F:\dir\target", @"F:\dir\target", false), (read.PrintName, read.SubstituteName, read.IsRelative));
        Assert.True(ReparseData.FromByteArray(new ReparseData("a", "a", true).ToByteArray())!.IsRelative);

        bytes[0] = 0x03; // IO_REPARSE_TAG_MOUNT_POINT: not a symlink
        // A different tag yields null rather than an exception.
        Assert.Null(ReparseData.FromByteArray(bytes));
    }

    // Off Windows the file system the constructor builds can't be had (its static security descriptor uses Windows-only
    // ACL APIs): the volume gets what its constructor sets, with the fake host.
    private static WinFspVolume VolumeWithoutFileSystem(WinFspVolumeConfig config, WindowsDriveSupport driveSupport,
        VolumeMountPointRepository mountPoints, IFileSystemHost host)
    {
        // GetUninitializedObject runs no constructor or field initializer, so only the fields
        // listed below hold values and every other field stays null or zero.
        var volume = (WinFspVolume)RuntimeHelpers.GetUninitializedObject(typeof(WinFspVolume));
        foreach (var (field, value) in new (string, object)[]
                 {
                     ("_logger", NullLogger<WinFspVolume>.Instance), ("_windowsDriveSupport", driveSupport),
                     ("_volumeMountPointRepository", mountPoints), ("_teamMountPointLetter", config.TeamMountPointLetter),
                     ("<Host>k__BackingField", host),
                 })
        {
            // Each name is looked up as a private instance field; a name that does not match makes
            // GetField return null and SetValue throw.
            typeof(WinFspVolume).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(volume, value);
        }
        return volume;
    }

    private sealed class LettersInUse : IVolumeInfoSupport
    {
        public bool TryGetFreeSpace(string location, [NotNullWhen(true)] out long? freeSpaceBytes)
        {
            freeSpaceBytes = 0;
            return true;
        }

        /// <summary>
        /// C and Z are the only letters reported busy.
        /// </summary>
        public char[] GetDriveLettersInUseForCurrentUser() => ['C', 'Z'];
    }

    private sealed class FakeHost(string refused) : IFileSystemHost
    {
        private string? _mountPoint;
        public List<string> Attempts { get; } = [];
        public uint SectorSize { get; set; }
        public ushort SectorsPerAllocationUnit { get; set; }
        public uint FileInfoTimeout { get; set; }
        public bool CaseSensitiveSearch { get; set; }
        public bool CasePreservedNames { get; set; }
        public bool UnicodeOnDisk { get; set; }
        public bool PostCleanupWhenModifiedOnly { get; set; }
        public bool FlushAndPurgeOnCleanup { get; set; }
        public bool PersistentAcls { get; set; }
        public bool ExtendedAttributes { get; set; }
        public bool NamedStreams { get; set; }
        public bool ReparsePoints { get; set; }
        public bool ReparsePointsAccessCheck { get; set; }
        public bool WslFeatures { get; set; }
        public ulong VolumeCreationTime { get; set; }
        public uint VolumeSerialNumber { get; set; }

        public int Mount(string mountPoint)
        {
            Attempts.Add(mountPoint);
            // The refused letter gets a nonzero status and leaves no mount point recorded.
            if (mountPoint == refused) return unchecked((int)0xC0000035);
            _mountPoint = mountPoint;
            return 0;
        }

        /// <summary>
        /// Returns null until a mount succeeds and again after Unmount.
        /// </summary>
        public string? MountPoint() => _mountPoint;
        public void Unmount() => _mountPoint = null;
        public ulong GetOperationRequestHint() => 0;
        /// <summary>
        /// Response calls are no-ops, since mounting never issues them.
        /// </summary>
        public void SendReadResponse(ulong requestHint, int status, uint bytesTransferred) { }
        public void SendWriteResponse(ulong requestHint, int status, uint bytesTransferred, ref FileInfo fileInfo) { }
        public void SendReadDirectoryResponse(ulong requestHint, int status, uint bytesTransferred) { }
        public void Dispose() { }
    }
}
