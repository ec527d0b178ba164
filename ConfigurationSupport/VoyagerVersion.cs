/*
 * Holds a single compile-time version string constant for callers.
 */
namespace ConfigurationSupport;

public static class VoyagerVersion
{
    public const string Current = "1.219.0";
}
