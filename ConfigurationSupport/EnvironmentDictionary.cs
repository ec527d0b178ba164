/*
 * Exposes process environment variables as an IEnvironmentDictionary through one shared instance,
 * keyed by each Setting's Name.
 */
namespace ConfigurationSupport;

public class EnvironmentDictionary : IEnvironmentDictionary
{
    public static readonly EnvironmentDictionary Instance = new EnvironmentDictionary();
    private EnvironmentDictionary() {}

    public void SetEnv(Setting setting, string value)
    {
        Environment.SetEnvironmentVariable(setting.Name, value);
    }

    public string? GetEnv(Setting setting)
    {
        return Environment.GetEnvironmentVariable(setting.Name);
    }
}
