using ConfigurationSupport;

namespace FrameApi;

/// <summary>
/// The version of the running service (sent in the User-Agent).
/// </summary>
public class RuntimeVersionInfo : IVersionInfo
{
    public string Version => VoyagerVersion.Current;
}
