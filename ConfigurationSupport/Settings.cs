/*
 * Declares the program's named configuration settings as static fields. Define builds each Setting
 * with an optional validator and registers it by name in SettingsLookup, which AllSettings and
 * TryParse expose. Validators are made in two steps: a SettingValidatorFn receives the setting
 * name and returns a Setting.ValidateFn closure, so error messages can include that name. Static
 * field initializers run in textual order, so SettingsLookup must stay declared above every Define
 * call or Add would run on a null dictionary.
 */
using System.Diagnostics.CodeAnalysis;

namespace ConfigurationSupport;

public static class Settings
{
    // this lookup only contains settings which have been defined using the Define method
    // it can be used to iterate over all settings for saving or loading
    // it is not used for reading or writing individual settings
    private static readonly Dictionary<string, Setting> SettingsLookup = new();

    public static IEnumerable<Setting> AllSettings => SettingsLookup.Values;

    /// Special Keys
    public static readonly Setting AesKey = new("AES_KEY");

    /// Config Keys
    public static readonly Setting ParentProcessId = Define("PARENT_PROCESS_ID");
    public static readonly Setting SocketPath = Define("SOCKET_PATH");
    public static readonly Setting FrameApiUrl = Define("FRAME_API_URL");
    public static readonly Setting FrameLoginUrl = Define("FRAME_LOGIN_URL");
    public static readonly Setting FrameWebUrl = Define("FRAME_WEB_URL");
    public static readonly Setting AppleGroupId = Define("APPLE_GROUP_ID");
    public static readonly Setting FramePreviewEnvironment = Define("FRAME_PREVIEW_ENVIRONMENT");
    public static readonly Setting ChunkDiskCacheSizeGigabytes = Define("DISK_CACHE_SIZE_IN_GIGABYTES");
    public static readonly Setting DiskCacheLocation = Define("DISK_CACHE_LOCATION");
    public static readonly Setting FuseAllowOther = Define("FUSE_ALLOW_OTHER");
    public static readonly Setting MacOsSmbClientCaching = Define("MACOS_SMB_CLIENT_CACHING");
    public static readonly Setting RootLogLevel = Define("LOG_LEVEL", LogLevelValidator());
    /// <summary>
    /// Bounds are inclusive: "10" and "10000" pass, while "5" fails with "must be between
    /// 10-10000".
    /// </summary>
    public static readonly Setting MaxUploadMegabitsPerSecond = Define("MAX_UPLOAD_MEGABITS_PER_SECOND", RangeValidator(10, 10000));
    public static readonly Setting MaxDownloadMegabitsPerSecond = Define("MAX_DOWNLOAD_MEGABITS_PER_SECOND", RangeValidator(50, 10000));
    public static readonly Setting PreCacheEntries = Define("PRE_CACHE_ENTRIES");

    /// Performance Tuning Keys
    // * Read *
    public static readonly Setting ChunkPrefetchToMemoryCount = Define("READ_TUNER_1", RangeValidator(0, 10000));
    public static readonly Setting ChunkPrefetchToDiskCount = Define("READ_TUNER_2", RangeValidator(0, 10000));
    public static readonly Setting SuccessiveReadScoreThreshold = Define("READ_TUNER_3", RangeValidator(1, 10000));
    public static readonly Setting MaxSuccessiveReadScore = Define("READ_TUNER_3_MAX", RangeValidator(1, 10000));

    /// API Tuning Keys
    public static readonly Setting FrameApiMaxRetries = Define("FRAME_API_MAX_RETRIES", RangeValidator(0, 10000));

    /// Platform Specific Keys
    public static readonly Setting WindowsDriveLetter = Define("WINDOWS_DRIVE_LETTER", _ => static (string value, [NotNullWhen(false)] out string? errorMessage) =>
    {
        // The null and empty checks come first so that Length and value[0] are never touched on a
        // missing value; "d" fails the uppercase test and "CD" fails the length test.
        if (string.IsNullOrEmpty(value) ||
            value.Length != 1 ||
            !char.IsLetter(value[0]) ||
            !char.IsUpper(value[0]))
        {
            errorMessage = "Invalid value. WINDOWS_DRIVE_LETTER must be a single uppercase letter.";
            return false;
        }

        errorMessage = null;
        return true;
    });

    /// <summary>
    /// The validator factory is invoked once here with the setting's name. A repeated name makes
    /// Add throw, which fails the whole static initialization.
    /// </summary>
    private static Setting Define(string name, SettingValidatorFn? validator = null)
    {
        var setting = new Setting(name, validator?.Invoke(name));
        SettingsLookup.Add(name, setting);

        return setting;
    }

    /// <summary>
    /// Returns null for unknown names and for AesKey; matching uses the dictionary's default
    /// comparer, so it is case-sensitive.
    /// </summary>
    public static Setting? TryParse(string name)
    {
        SettingsLookup.TryGetValue(name, out var setting);
        return setting;
    }

    private delegate Setting.ValidateFn SettingValidatorFn(string settingName);

    /// <summary>
    /// int.TryParse rejects text such as "1.5" or numbers beyond the int range before the inclusive
    /// min/max check runs.
    /// </summary>
    private static SettingValidatorFn RangeValidator(int min, int max) => settingName => (string value, [NotNullWhen(false)] out string? errorMessage) =>
    {
        if (!int.TryParse(value, out var parsed))
        {
            errorMessage = $"Invalid value. {settingName} is not a valid number.";
            return false;
        }

        if (parsed < min || parsed > max)
        {
            errorMessage = $"Invalid value. {settingName} must be between {min}-{max}.";
            return false;
        }

        errorMessage = null;
        return true;
    };

    /// <summary>
    /// A value is valid exactly when LogLevelParsing.TryParse yields a value; the listed names in
    /// the message are fixed text.
    /// </summary>
    private static SettingValidatorFn LogLevelValidator() => settingName => (string value, [NotNullWhen(false)] out string? errorMessage) =>
    {
        var isValid = LogLevelParsing.TryParse(value).HasValue;
        errorMessage = isValid ? null : $"Invalid value. {settingName} must be one of: trace, debug, information, warning, error, critical.";
        return isValid;
    };
}
