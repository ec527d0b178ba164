/*
 * Packs launch settings into LaunchctlArgs on the sending side, and unpacks them again on the
 * receiving side. Serialize base64-encodes the environment settings that are present as JSON. It
 * then moves the AES key into an encrypted temp file through LaunchCtlCrypto, whose decryption key
 * travels separately. Deserialize expects the safe arg at flag index 2 and the file path at index
 * 3, reads the decryption key from the console, and answers "OK" or "KO" on that console.
 */
using System.CommandLine;
using Autofac;
using ConfigurationSupport;
using Newtonsoft.Json;

namespace VoyagerWindows;

public record LaunchctlArgs
{
    public required string EncodedSafeArgs { get; init; }
    public required string ServiceName { get; init; }
    public required string InstanceName { get; init; }
    public required bool IsDevMode { get; init; }
    public required int ParentProcessId { get; init; }
    public required string SecretArgEncryptionKey { get; init; }
    public required string SecretArgFilePath { get; init; }
    public required string SocketPath { get; init; }
}

public class LaunchCtlArgSerializer
{
    public record ArgType
    {
        [JsonRequired]
        public required Dictionary<string, string> EnvVars { get; init; }
    }

    public const string RunAsWinFspServiceFlag = "RunAsWinFspService";

    /// <summary>
    /// The flag must be the first argument, and at least one more argument must follow it.
    /// </summary>
    public static bool ShouldRunAsWinFspService(string[] args)
    {
        return args.Length >= 2 && args[0] == RunAsWinFspServiceFlag;
    }

    public static LaunchctlArgs Serialize(
        string[] cliArgs,
        IEnvironmentDictionary envDict,
        string aesKey
    )
    {
        // Only settings for which envDict returns a non-null value are kept, keyed by setting
        // name.
        var literalEnvVars = Settings
            .AllSettings.Select(@setting => (@setting, GetEnvResult: envDict.GetEnv(@setting)))
            .Where(setting => setting.GetEnvResult is not null)
            .ToDictionary(
                setting => setting.@setting.Name,
                setting => setting.GetEnvResult!
            );
        // The encoded map always carries this process's id, whereas ParentProcessId in the result
        // is parsed from envDict's own value below.
        literalEnvVars[Settings.ParentProcessId.Name] = Environment.ProcessId.ToString();
        var encodedSafeArgs = Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(new ArgType { EnvVars = literalEnvVars })
            )
        );
        var (secretArgFilePath, secretArgEncryptionKey) = LaunchCtlCrypto.WriteEncryptedSecret(
            aesKey
        );
        var devMode = cliArgs.Contains("--devMode");
        var serviceName = devMode ? "fentaliadev" : "fentalia";
        // Dev mode gives each call a unique instance name, such as fentaliadev-<guid>. Otherwise
        // the instance name equals the service name.
        var instanceName =
            devMode ? $"{serviceName}-{Guid.NewGuid()}"
            : serviceName;
        // A missing or non-numeric value throws instead of defaulting.
        if (!int.TryParse(envDict.GetEnv(Settings.ParentProcessId), out var parentPid))
        {
            throw new Exception("No parent process id");
        }

        var socketPath =
            envDict.GetEnv(Settings.SocketPath) ?? throw new Exception("No socket path");
        return new LaunchctlArgs
        {
            ServiceName = serviceName,
            InstanceName = instanceName,
            IsDevMode = devMode,
            EncodedSafeArgs = encodedSafeArgs,
            SecretArgFilePath = secretArgFilePath,
            SecretArgEncryptionKey = secretArgEncryptionKey,
            ParentProcessId = parentPid,
            SocketPath = socketPath,
        };
    }

    public static (ArgType, string) Deserialize(IConsoleReadWriter console, string[] cliFlags)
    {
        try
        {
            var buf = new char[256];
            // The key is taken from a single Read of at most 256 characters, and this happens
            // before the flag count is checked.
            var charsRead = console.Read(buf);
            if (cliFlags.Length < 4)
            {
                var argumentException = new ArgumentException(
                    $"Too few cliFlags provided. Expected 4, got {cliFlags.Length}",
                    nameof(cliFlags)
                );
                throw argumentException;
            }

            // Indices 0 and 1 are not read here; index 0 holds the RunAsWinFspService flag.
            var safeArg = cliFlags[2];
            var secretArgFilePath = cliFlags[3];
            var safeArgType = DeserializeSafe(safeArg);
            var consoleReadResult = new string(buf[..charsRead]);
            var decryptedSecret = LaunchCtlCrypto.DecryptSecret(
                secretArgFilePath,
                consoleReadResult
            );
            console.Write("OK");
            return (safeArgType, decryptedSecret);
        }
        catch
        {
            // Any failure, including a bad key or an unreadable safe arg, writes "KO" to the
            // console before the exception is rethrown.
            console.Write("KO");
            throw;
        }
    }

    public static ArgType DeserializeSafe(string safeArg)
    {
        // JsonRequired makes a payload without EnvVars throw. Invalid base64 also throws.
        return JsonConvert.DeserializeObject<ArgType>(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(safeArg))
            )
            ?? throw new Exception("Unable to deserialize safe arg " + safeArg);
    }
}
