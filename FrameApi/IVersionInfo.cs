/*
 * Supplies a version string through a single read-only property.
 */
namespace FrameApi;

public interface IVersionInfo
{
    string Version { get; }
}
