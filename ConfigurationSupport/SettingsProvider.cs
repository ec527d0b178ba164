/*
 * Reads and writes settings from two sources: values from an IEnvironmentDictionary, and a JSON
 * object file at SettingsFilePath. Reads prefer a non-empty environment value and otherwise
 * re-read and parse the whole file on every call; typed getters convert that string and return
 * null on any failure. Writes load the file, change one key and rewrite it atomically, retrying
 * under a lock. TryLoadConfigFile checks that the file parses, deleting an empty file and renaming
 * an unparseable one to a timestamped backup.
 */
using System.Text;
using DiskSupport;
using Newtonsoft.Json;
using DateTimeSupport;
using Microsoft.Extensions.Logging;

namespace ConfigurationSupport;

public interface IEnvironmentDictionary
{
    void SetEnv(Setting setting, string value);
    string? GetEnv(Setting setting);
}

public interface ISettingsProvider : IEnvironmentDictionary
{
    string SettingsFilePath { get; }

    T? TryGetConfigValueAsClass<T>(Setting setting) where T : class;
    string? TryGetConfigValueAsString(Setting setting);
    int? TryGetConfigValueAsInt(Setting setting, bool validate = false);
    bool? TryGetConfigValueAsBool(Setting setting);
    void TrySetConfigValue<T>(Setting setting, T value);
    bool TryLoadConfigFile();
}

public class SettingsProvider : ISettingsProvider
{
    private readonly TimeSpan _retryDelay;
    private readonly int _maxRetries;
    private readonly ILogger _logger;
    private readonly ITimeSource _timeSource;
    private readonly IEnvironmentDictionary _environmentDictionary;
    private readonly IDiskOperations _diskOperations;

    /// <summary>
    /// Serializes writes from this instance only; reads do not take it, and other processes rely on
    /// the read retries and the atomic write instead.
    /// </summary>
    private readonly object _settingFileLock = new();

    public SettingsProvider(
        string userAppDir,
        ILogger logger,
        ITimeSource timeSource,
        IEnvironmentDictionary environmentDictionary,
        IDiskOperations? diskOperations = null,
        string? settingsFilePath = null,
        TimeSpan? retryDelay = null,
        int? maxRetries = null)
    {
        _logger = logger;
        _timeSource = timeSource;
        _environmentDictionary = environmentDictionary;
        _diskOperations = diskOperations ?? DiskOperations.Instance;
        // The same delay and count govern both read and write retries: with the defaults, a call
        // can sleep up to 100 × 100 ms, about ten seconds.
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(100);
        _maxRetries = maxRetries ?? 100;

        SettingsFilePath = settingsFilePath ?? Path.Combine(userAppDir, ".config.json");
    }

    public string SettingsFilePath { get; private init; }

    public void SetEnv(Setting setting, string value)
    {
        _environmentDictionary.SetEnv(setting, value);
    }

    public string? GetEnv(Setting setting)
    {
        return _environmentDictionary.GetEnv(setting);
    }

    public string? TryGetConfigValueAsString(Setting setting)
    {
        try
        {
            // An empty environment string counts as unset and falls through to the file.
            var envValue = GetEnv(setting);
            if (!string.IsNullOrEmpty(envValue))
            {
                return envValue;
            }

            var dictionary = GetExistingConfigSettings();
            // A missing key makes the indexer throw, which the catch turns into null. A JSON true
            // becomes "True", which bool.TryParse accepts later.
            return dictionary[setting.Name]?.ToString();
        }
        catch
        {
            // invalid value
        }

        return null;
    }

    public T? TryGetConfigValueAsClass<T>(Setting setting) where T : class
    {
        var stringValue = TryGetConfigValueAsString(setting);
        if (stringValue == null)
        {
            return null;
        }

        try
        {
            // Text that is not valid JSON for T throws here and yields null.
            return JsonConvert.DeserializeObject<T>(stringValue);
        }
        catch
        {
            // invalid value
        }

        return null;
    }

    public bool? TryGetConfigValueAsBool(Setting setting)
    {
        var stringValue = TryGetConfigValueAsString(setting);
        if (stringValue == null)
        {
            return null;
        }

        // bool.TryParse ignores case, so "true" and "TRUE" both parse; anything else gets one more
        // attempt through the JSON deserializer.
        if (bool.TryParse(stringValue, out var parsed))
        {
            return parsed;
        }

        try
        {
            return JsonConvert.DeserializeObject<bool>(stringValue);
        }
        catch
        {
            // invalid value
        }

        return null;
    }

    public int? TryGetConfigValueAsInt(Setting setting, bool validate = false)
    {
        var stringValue = TryGetConfigValueAsString(setting);
        if (stringValue == null)
        {
            return null;
        }

        // Callers may pass validate only for settings defined with a validator. With it set, a
        // value like "5" for a 10–10000 range yields null instead of a number.
        if (validate && !setting.Validate!(stringValue, out _))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<int>(stringValue);
        }
        catch
        {
            // invalid value
        }

        return null;
    }

    /// <summary>
    /// A null value removes the key instead of storing null. The file is read once, so every retry
    /// writes the same dictionary; after _maxRetries failures the change is dropped with only log
    /// entries.
    /// </summary>
    public void TrySetConfigValue<T>(Setting setting, T value)
    {
        lock (_settingFileLock)
        {
            var dictionary = GetExistingConfigSettings();
            if (value is null)
            {
                dictionary.Remove(setting.Name);
            }
            else
            {
                dictionary[setting.Name] = value;
            }

            for (var i = 0; i < _maxRetries; i++)
            {
                try
                {
                    var directory = Path.GetDirectoryName(SettingsFilePath);
                    // Creates the parent directory so the first write succeeds even when the
                    // folder does not exist yet.
                    if (directory != null && !_diskOperations.DirectoryExists(directory))
                    {
                        _diskOperations.CreateDirectory(directory);
                    }

                    var serialized = JsonConvert.SerializeObject(dictionary, Formatting.Indented);
                    var bytes = Encoding.UTF8.GetBytes(serialized);
                    // A reader that lands on a half-written file is covered by the parse retries
                    // in GetExistingConfigSettings.
                    DiskOperationAtomicWrite.WriteToFileAtomic(_diskOperations, SettingsFilePath, bytes, "tmp");

                    return;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception of type while writing config");
                }

                // Reached only after a failed attempt, since success returns from inside the loop.
                Thread.Sleep(_retryDelay);
            }
        }
    }

    // Return false on a fatal error reading the config.
    // The config file is moved to {filename}.<epochMs>.json.
    // Log what's going on as well
    public bool TryLoadConfigFile()
    {
        try
        {
            // ReadWrite sharing lets this read proceed while another handle holds the file open
            // for writing.
            using var fileStream = _diskOperations.Open(SettingsFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var streamReader = new StreamReader(fileStream.Stream);

            var contents = streamReader.ReadToEnd();
            if (contents.Length == 0)
            {
                // Empty file is bad: delete it and return success. It will
                // be recreated next write.
                fileStream.Dispose();
                // The stream is disposed first so its handle is closed before the delete; the
                // later using disposal repeats harmlessly.
                _diskOperations.DeleteFile(SettingsFilePath);
                return true;
            }

            // Throws exception on failure.
            JsonConvert.DeserializeObject<Dictionary<string, object>>(contents);
            return true;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception e)
        {
            // safeguard against a config file going bad. back it up, if possible
            var backupConfigPath = Path.ChangeExtension(SettingsFilePath, _timeSource.Now().ToUnixTimeMilliseconds() + ".json");
            // For ".config.json" and a clock reading of 123 ms, ChangeExtension gives
            // ".config.123.json".
            try
            {
                _diskOperations.RenameAtomic(SettingsFilePath, backupConfigPath);
            }
            catch (Exception e2)
            {
                _logger.LogError(e2, "Failed to rename config file");
                // If the rename fails, the bad file stays in place and the method still reports
                // failure.
                return false;
            }
            _logger.LogError(e, "Failed to validate config file: existing config file renamed to {}", backupConfigPath);
            return false;
        }
    }

    /// <summary>
    /// A missing file or directory yields an empty dictionary at once. IO and JSON errors are
    /// treated as a concurrent write and retried, and exhausting retries also yields an empty
    /// dictionary, so a following write would save only its own key.
    /// </summary>
    private Dictionary<string, object?> GetExistingConfigSettings()
    {
        for (var i = 0; i < _maxRetries; i++)
        {
            try
            {
                using var fileStream = _diskOperations.Open(SettingsFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var streamReader = new StreamReader(fileStream.Stream);

                var dictionary = JsonConvert.DeserializeObject<Dictionary<string, object?>>(streamReader.ReadToEnd());
                // A file holding the JSON literal null deserializes to null; rethrowing it as
                // IOException routes it into the retry path.
                if (dictionary is null)
                {
                    throw new IOException("Failed to deserialize settings");
                }

                return dictionary;
            }
            catch (FileNotFoundException)
            {
                return new Dictionary<string, object?>();
            }
            catch (DirectoryNotFoundException)
            {
                return new Dictionary<string, object?>();
            }
            catch (IOException)
            {
                // IOException not due to directory existing - file is being written.
            }
            catch (JsonReaderException)
            {
                // Deserialization failed - file is probably being written
            }
            catch (Exception e)
            {
                // Other exceptions are logged and retried the same way.
                _logger.LogError(e, "Exception while reading config");
            }

            Thread.Sleep(_retryDelay);
        }
        return new Dictionary<string, object?>();
    }
}
