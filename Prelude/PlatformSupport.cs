/*
 * Reports the running operating system and CPU architecture through an interface. The private
 * constructor makes the shared Instance the only way to get the concrete type.
 */
using System.Runtime.InteropServices;

namespace Prelude;

public interface IPlatformSupport
{
    bool IsLinux { get; }
    bool IsWindows { get; }
    bool IsMacOs { get; }

    Architecture OsArchitecture { get; }
}

public class PlatformSupport : IPlatformSupport
{
    private PlatformSupport()
    {
    }

    public bool IsLinux => OperatingSystem.IsLinux();
    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsMacOs => OperatingSystem.IsMacOS();

    /// <summary>
    /// This is the operating system's architecture, which can differ from the process's
    /// architecture under emulation.
    /// </summary>
    public Architecture OsArchitecture => RuntimeInformation.OSArchitecture;

    public static PlatformSupport Instance { get; } = new()
    {
    };
}
