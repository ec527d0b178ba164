using ServiceApi;

namespace WinFspFileSystem;

// Drive-scope services on Windows: the Frame file system served through a WinFsp volume.
public class WinFspDriveServiceConfiguration() : DriveServiceConfiguration(services => services.AddDriveScopedWinFspFileSystemServices());
