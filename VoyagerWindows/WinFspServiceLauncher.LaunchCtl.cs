namespace VoyagerWindows;

public partial class WinFspServiceLauncher
{
    // launchctl ships in the bin folder of the FentaLia install the registry names.
    private string GetLaunchCtlBinaryPath()
    {
        // A missing InstallDir throws rather than falling back to some default path.
        var installDir = registrySupport.GetStringValueAt(RegistrySubKey, "InstallDir")
                         ?? throw new Exception($@"FentaLia is not installed (no InstallDir in HKLM\{RegistrySubKey})");
        return Path.Combine(installDir, "bin", LaunchCtlBinaryName());
    }
}
