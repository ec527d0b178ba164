using ServiceApi;
using SmbFileSystem;

namespace Lanleriofs;

/// <summary>The drive scope on macOS/Linux: the Frame file system served by the SMB volume.</summary>
public class SmbDriveServiceConfiguration() : DriveServiceConfiguration(services => services.AddDriveScopedMacOsSmbFileSystemServices());
