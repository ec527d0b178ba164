/*
 * Builds and holds the application's run-time configuration. AppConfigFactory.Build reads required
 * values from environment variables and optional ones from an ISettingsProvider, with fixed
 * defaults. It also probes the macOS version and fills an AppConfig record whose properties are
 * set once at creation. AppConfig keeps the provider, so later reads and writes go through it.
 * Each write made through AppConfig notifies the callbacks registered for that setting.
 */
using DateTimeSupport;
using Prelude;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ConfigurationSupport;

public record AppConfig
{
    private readonly DateTimeOffset _startupTime;

    public AppConfig(DateTimeOffset startupTime)
    {
        _startupTime = startupTime;
    }

    public required string DriveStatePath { get; init; }
    public required string LogDirectoryRootPath { get; init; }
    public required string DefaultDiskCacheLocation { get; init; }
    public required string AesKey;
    public required int ParentProcessId { get; init; }
    public required ulong ChunkPrefetchToMemoryCount { get; init; }
    public required ulong ChunkPrefetchToDiskCount { get; init; }
    public required int SuccessiveReadScoreThreshold { get; init; }
    public required int MaxSuccessiveReadScore { get; init; }
    public required string FrameApiUrl { get; init; }
    public required string FrameApiWebsocketUrl { get; init; }
    /// <summary>
    /// Unlike the other URLs, this one has a public setter, so it can be changed after Build
    /// returns.
    /// </summary>
    public required string FrameLoginUrl { get; set; }
    public required string FrameWebUrl { get; init; }
    public required string AppleGroupId { get; init; }
    public required string SettingsFilePath { get; init; }
    public required string SocketPath { get; init; }
    public string? FramePreviewEnvironment { get; init; }
    public required bool UseSlowDownSmbResponses { get; init; }
    public required string? WindowsDriveLetter { get; init; }
    public required ISettingsProvider SettingsProvider { get; init; }
    public required bool FuseAllowOther { get; init; }
    public required bool? MacOsSmbClientCaching { get; init; }
    public required LogLevel LogLevel { get; init; }
    // Download URLs served by a CDN host: a 404 there means the file is not in the CDN (read by FrameApiClient).
    public Regex FrameCdnUrlRegex { get; init; } = new(@"^https?://[^/]*cdn[^/]*/", RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps each setting to its callbacks in attach order. It is only touched inside the two
    /// Synchronized methods below, which lock on this instance, so attaching and notifying never
    /// interleave.
    /// </summary>
    private readonly Dictionary<Setting, List<Action>> _observersForSetting = new();

    /// <summary>
    /// The startup time is captured once in the constructor, so every read names the same folder
    /// for the whole run.
    /// </summary>
    public string CurrentRunLogDirectoryPath => Path.Join(LogDirectoryRootPath, "lanleriofs." + _startupTime.ToLogFormat());

    public string? TryGetConfigValueAsString(Setting setting) => SettingsProvider.TryGetConfigValueAsString(setting);

    public int? TryGetConfigValueAsInt(Setting setting, bool validate = false) => SettingsProvider.TryGetConfigValueAsInt(setting, validate);

    public void TrySetConfigValue<T>(Setting setting, T value)
    {
        // The notification follows the write, so observers that read the setting back see the new
        // value.
        SettingsProvider.TrySetConfigValue(setting, value);
        NotifyObservers(setting);
    }

    public void TryClearConfigValue(Setting setting)
    {
        // Clearing is a write of null through the provider, and observers are notified just as for
        // any set.
        SettingsProvider.TrySetConfigValue<object>(setting, null);
        NotifyObservers(setting);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AttachObserver(Setting setting, Action callback)
    {
        // TryAdd leaves an existing list in place, so several callbacks for one setting
        // accumulate.
        _observersForSetting.TryAdd(setting, new List<Action>());
        _observersForSetting[setting].Add(callback);

        // The callback runs once right away, while the instance lock is held, so the observer can
        // apply the current value. Its exceptions are swallowed, as in NotifyObservers.
        try
        {
            callback();
        }
        catch {} // no-op
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void NotifyObservers(Setting setting)
    {
        if (!_observersForSetting.TryGetValue(setting, out var callbacks)) return;

        // Callbacks run in the order they were attached, and one that throws does not stop the
        // rest.
        foreach (var callback in callbacks)
        {
            try
            {
                callback();
            }
            catch {} // no-op
        }
    }

    public T? TryGetConfigValueAsClass<T>(Setting setting) where T: class => SettingsProvider.TryGetConfigValueAsClass<T>(setting);
}

public class AppConfigFactory
{
    private readonly ISettingsProvider _settingsProvider;
    private readonly IEnvironmentDictionary _envDict;
    private readonly string _driveStateDir;
    private readonly string _logDir;
    private readonly string _cacheDir;
    private readonly string _aesKey;
    private readonly ITimeSource _timeSource;
    private readonly ICommandRunner _commandRunner;

    public AppConfigFactory(
        ISettingsProvider settingsProvider,
        IEnvironmentDictionary envDict,
        string driveStateDir,
        string logDir,
        string cacheDir,
        string aesKey,
        ITimeSource? timeSource = null,
        ICommandRunner? commandRunner = null
    )
    {
        _settingsProvider = settingsProvider;
        _envDict = envDict;
        _driveStateDir = driveStateDir;
        _logDir = logDir;
        _cacheDir = cacheDir;
        _aesKey = aesKey;
        _timeSource = timeSource ?? SystemTimeSource.Instance;
        _commandRunner = commandRunner ?? new CommandRunner();
    }

    public AppConfig Build()
    {
        // This check comes first, so a missing or empty key fails before any environment or
        // settings lookup.
        ArgumentException.ThrowIfNullOrEmpty(_aesKey, Settings.AesKey.Name);

        // The parent process ID and socket path are required environment values, and a missing or
        // empty one throws ArgumentException. The group ID falls back to a fixed default instead.
        var parentProcessId = GetFromEnvAsInt(Settings.ParentProcessId);
        var groupId = TryGetFromEnv(Settings.AppleGroupId) ?? "TEAMID0000.group.com.lanlerio.drive";
        var socketPath = GetFromEnv(Settings.SocketPath);
        var frameApiUrl = TryGetFromSettingsProvider(Settings.FrameApiUrl) ?? "https://api.drive-service.example";
        var frameLoginUrl = TryGetFromSettingsProvider(Settings.FrameLoginUrl) ?? "https://accounts.drive-service.example";
        var frameWebUrl = TryGetFromSettingsProvider(Settings.FrameWebUrl) ?? "https://next.drive-service.example";
        var previewEnvironment = TryGetFromSettingsProvider(Settings.FramePreviewEnvironment);
        var windowsDriveLetter = TryGetFromSettingsProvider(Settings.WindowsDriveLetter);
        var (macOsVersion, _, majorBuildVersion) = GetMacOsVersion();
        // This is true only for a version starting with 26 whose second component is below 4:
        // "26.3.1" gives true and "26.4" gives false. A null version, from a non-macOS system or a
        // failed probe, gives false.
        var useSlowDownSmbResponses = macOsVersion?.StartsWith("26") == true && majorBuildVersion < 4;
        var fuseAllowOther = _settingsProvider.TryGetConfigValueAsBool(Settings.FuseAllowOther) ?? false;
        var macOsSmbClientCaching = _settingsProvider.TryGetConfigValueAsBool(Settings.MacOsSmbClientCaching);
        var logLevel = LogLevelParsing.TryParse(_settingsProvider.TryGetConfigValueAsString(Settings.RootLogLevel)) ?? LogLevel.Debug;
        // The numeric settings are read with validation and fall back to the defaults 2, 15 and
        // 36. The int result is cast to ulong.
        var prefetchMemoryCount = (ulong)(_settingsProvider.TryGetConfigValueAsInt(Settings.ChunkPrefetchToMemoryCount, validate: true) ?? 2);
        var prefetchDiskCount = (ulong)(_settingsProvider.TryGetConfigValueAsInt(Settings.ChunkPrefetchToDiskCount, validate: true) ?? 15);
        var maxSuccessiveReadScore = _settingsProvider.TryGetConfigValueAsInt(Settings.MaxSuccessiveReadScore, validate: true) ?? 36;
        // The threshold is clamped to the maximum score: a stored threshold of 40 with the default
        // maximum of 36 yields 36.
        var successiveReadScoreThreshold = Math.Min(_settingsProvider.TryGetConfigValueAsInt(Settings.SuccessiveReadScoreThreshold, validate: true) ?? 30, maxSuccessiveReadScore);

        // The current UTC time becomes the startup time that names this run's log folder.
        // FrameApiWebsocketUrl is derived from the API URL by turning http into ws (so https
        // becomes wss) and then appending the websocket path.
        return new AppConfig(_timeSource.UtcNow())
        {
            DriveStatePath = _driveStateDir,
            LogDirectoryRootPath = _logDir,
            DefaultDiskCacheLocation = _cacheDir,
            AesKey = _aesKey,
            ParentProcessId = parentProcessId,
            ChunkPrefetchToMemoryCount = prefetchMemoryCount,
            ChunkPrefetchToDiskCount = prefetchDiskCount,
            SuccessiveReadScoreThreshold = successiveReadScoreThreshold,
            MaxSuccessiveReadScore = maxSuccessiveReadScore,
            FrameApiUrl = frameApiUrl,
            FrameApiWebsocketUrl = frameApiUrl.Replace("http", "ws") + "/mounted-storage-ws/websocket",
            FrameLoginUrl = frameLoginUrl,
            FrameWebUrl = frameWebUrl,
            AppleGroupId = groupId,
            FramePreviewEnvironment = previewEnvironment,
            SocketPath = socketPath,
            UseSlowDownSmbResponses = useSlowDownSmbResponses,
            WindowsDriveLetter = windowsDriveLetter,
            SettingsFilePath = _settingsProvider.SettingsFilePath,
            SettingsProvider = _settingsProvider,
            FuseAllowOther = fuseAllowOther,
            MacOsSmbClientCaching = macOsSmbClientCaching,
            LogLevel = logLevel,
        };
    }

    private string GetFromEnv(Setting setting)
    {
        var value = _envDict.GetEnv(setting);
        ArgumentException.ThrowIfNullOrEmpty(value, setting.Name);
        return value;
    }

    private string? TryGetFromEnv(Setting setting)
    {
        return _envDict.GetEnv(setting);
    }

    private string? TryGetFromSettingsProvider(Setting setting)
    {
        return _settingsProvider.TryGetConfigValueAsString(setting);
    }

    private int GetFromEnvAsInt(Setting setting)
    {
        var value = _envDict.GetEnv(setting);
        ArgumentException.ThrowIfNullOrEmpty(value, setting.Name);
        // Checking for null or empty before parsing gives separate errors for missing and
        // non-numeric values. The message uses Setting.ToString, which is the setting's name.
        if (!int.TryParse(value, out var intValue)) throw new ArgumentException($"{setting} must be a number");
        return intValue;
    }

    private bool? TryGetFromEnvAsBool(Setting setting)
    {
        // This returns null both when the variable is absent and when bool.TryParse cannot read it
        // as true or false.
        return bool.TryParse(_envDict.GetEnv(setting), out var boolValue) ? boolValue : null;
    }

    private (string? macOsVersion, int? majorProductVersion, int? majorBuildVersion) GetMacOsVersion()
    {
        // It returns all nulls on a non-macOS system, when sw_vers writes anything to standard
        // error, or when the version has fewer than two dot-separated parts. For example, "14.5"
        // yields ("14.5", 14, 5).
        if (!PlatformSupport.Instance.IsMacOs) return (null, null, null);

        using var result = _commandRunner.Run("sw_vers", "-productVersion");
        if (result.StandardError.ReadToEnd() != "") return (null, null, null);

        var macOsVersion = result.StandardOutput.ReadToEnd().Trim();
        var versions = macOsVersion.Split(".");
        if (versions.Length < 2) return (null, null, null);

        var majorProductVersion = int.Parse(versions[0]);
        var majorBuildVersion = int.Parse(versions[1]);

        return (macOsVersion, majorProductVersion, majorBuildVersion);
    }
}
