/*
 * Reads a string value under an HKLM subkey, returning null if the key is missing or the value is
 * not a string.
 */
using Microsoft.Win32;

namespace VoyagerWindows;

public interface IRegistrySupport
{
    string? GetStringValueAt(string subKey, string valueName);
}

public class RegistrySupport : IRegistrySupport
{
    public string? GetStringValueAt(string subKey, string valueName)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
        return key?.GetValue(valueName) as string;
    }
}
