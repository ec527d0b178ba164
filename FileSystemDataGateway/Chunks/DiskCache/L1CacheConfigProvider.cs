/*
 * Tracks where the on-disk chunk cache lives and how large it may grow, and maps chunk keys to
 * file paths under it. The location starts as the configured path or the default. The user can
 * change it through TryUpdateLocation, and EnsureValidDiskCacheLocation can force it back to the
 * default; each change is written to app config. The size limit lives in a JSON file in the cache
 * root. TryGetOrCreateMaxDiskUsageBytes reads it lazily, caches it in memory, rewrites it with a
 * default when it is missing or invalid, and mirrors it into app config. Location changes are
 * refused while SetFlushCacheInUse marks flush writes as in progress.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using ConfigurationSupport;
using DateTimeSupport;
using DiskSupport;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Notifications;
using Prelude;

namespace FileSystemDataGateway.Chunks.DiskCache;

public class L1CacheConfigProvider : IL1CacheConfigProvider
{
    private readonly L1CacheConfig _config;
    private readonly AppConfig _appConfig;
    private readonly INotificationPublisher _notificationPublisher;
    /// <summary>
    /// Guards _flushCacheInUse so that a location switch and SetFlushCacheInUse cannot interleave.
    /// A user-requested move checks the flag and swaps the location under this one lock.
    /// </summary>
    private readonly object _flushCacheInUseLock = new();
    /// <summary>
    /// Invoked only when the size limit is freshly read or written for the current location, not
    /// when the cached value is returned.
    /// </summary>
    private Action? _newLocationActiveCallback;
    private bool _flushCacheInUse;
    private readonly ILogger<L1CacheConfigProvider> _logger;
    private readonly IDiskOperations _diskOperations;
    private readonly ITimeSource _timeSource;
    /// <summary>
    /// Smallest size accepted from the user or from the config file; a smaller value in the file is
    /// replaced by the default.
    /// </summary>
    public const int MinimumDiskCacheSizeInGigabytes = 10;

    /// <summary>
    /// After a failed read, TryGetOrCreateMaxDiskUsageBytes returns false without touching disk for
    /// this long.
    /// </summary>
    public static readonly TimeSpan ConfigFileNegativeCacheTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// In-memory copy of the size limit; null until loaded and reset to null whenever the location
    /// changes.
    /// </summary>
    private long? _maxDiskUsageBytes;
    /// <summary>
    /// Time of the last failed load, compared against ConfigFileNegativeCacheTimeout.
    /// </summary>
    private DateTimeOffset? _lastFailedToReadConfig;

    public string DiskCacheLocation { get; private set; } = null!;
    public string ConfigFilePath => GetConfigFileLocation(DiskCacheLocation);
    public string DiskCacheDataLocation => GetDataLocation(DiskCacheLocation);
    
    public bool HasNewLocationActiveCallback => _newLocationActiveCallback != null;
    public bool FlushCacheInUse => _flushCacheInUse;

    /// <summary>
    /// Chunk entry files go in this subdirectory, while the size config file sits beside it in the
    /// cache root.
    /// </summary>
    public static string GetDataLocation(string diskCacheLocation) => 
        Path.Combine(diskCacheLocation, ".NorraNiaCacheData");
    public static string GetConfigFileLocation(string diskCacheLocation) =>
        Path.Combine(diskCacheLocation, ".cacheConfig.json");

    public L1CacheConfigProvider(L1CacheConfig config, AppConfig appConfig, INotificationPublisher notificationPublisher,
        IDiskOperations diskOperations, ITimeSource timeSource, ILogger<L1CacheConfigProvider> logger)
    {
        _logger = logger;
        _diskOperations = diskOperations;
        _timeSource = timeSource;
        _config = config;
        _appConfig = appConfig;
        _notificationPublisher = notificationPublisher;
        DiskCacheLocation = config.ConfiguredLocation ?? config.DefaultLocation;
    }

    public IL1CacheConfigProvider.TryUpdateLocationResult TryUpdateLocation(string newCacheLocation, IReadOnlyList<string> invalidCacheMountPoints)
    {
        // Rejects the path if it begins with any listed mount point, by plain string prefix, so a
        // subfolder of an invalid mount is refused too.
        if (invalidCacheMountPoints.Any(newCacheLocation.StartsWith))
        {
            _logger.LogError("Failed to update cache settings new location ({NewLocation}) is invalid", newCacheLocation);
            return IL1CacheConfigProvider.TryUpdateLocationResult.FailureLocationInvalid;
        }
        // exFAT drives are refused before any directory is created there.
        if (_diskOperations.GetDriveFormat(newCacheLocation) == DriveFormat.Exfat)
        {
            _logger.LogError("Failed to update cache settings new location ({NewLocation}) is formatted exfat", newCacheLocation);
            return IL1CacheConfigProvider.TryUpdateLocationResult.FailureDriveFormatExFat;
        }
        if (!TrySetDiskCacheLocation(newCacheLocation, doFlushCacheCheck: true))
        {
            return IL1CacheConfigProvider.TryUpdateLocationResult.Failure;
        }
        return IL1CacheConfigProvider.TryUpdateLocationResult.Success;
    }

    /// <summary>
    /// Synchronized methods lock on the instance, so size updates, location changes and size loads
    /// run one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public IL1CacheConfigProvider.TryUpdateSizeResult TryUpdateSize(double newSizeInGigabytes)
    {
        if (newSizeInGigabytes < MinimumDiskCacheSizeInGigabytes)
        {
            _logger.LogError("Failed to update cache settings because new size ({NewSize}GB) is too small", newSizeInGigabytes);
            return IL1CacheConfigProvider.TryUpdateSizeResult.FailureSizeTooSmall;
        }
        // The file is written first, and the in-memory value changes only if that succeeds, so a
        // failed write leaves the old limit in effect.
        if (!TryOverwriteConfig(out _, ByteSize.FromGigaBytes(newSizeInGigabytes)))
        {
            return IL1CacheConfigProvider.TryUpdateSizeResult.Failure;
        }
        _maxDiskUsageBytes = ByteSize.FromGigaBytes(newSizeInGigabytes);
        return IL1CacheConfigProvider.TryUpdateSizeResult.Success;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private bool TrySetDiskCacheLocation(string newCacheLocation, bool doFlushCacheCheck)
    {
        // A missing target directory is created; if creation throws, the location stays unchanged.
        if (!_diskOperations.DirectoryExists(newCacheLocation))
        {
            try
            {
                _diskOperations.CreateDirectory(newCacheLocation);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to change cache location ({NewLocation}) because new cache directory could not be created", newCacheLocation);
                return false;
            }
        }
        
        var oldLocation = DiskCacheLocation;
        var hasChangedCache = newCacheLocation != oldLocation;

        // The flag check and the swap happen under one lock, so a flush cannot be marked in use
        // between them. EnsureValidDiskCacheLocation passes doFlushCacheCheck false, so a fallback
        // to the default proceeds even while writes are running.
        lock (_flushCacheInUseLock)
        {
            if (doFlushCacheCheck && _flushCacheInUse)
            {
                _logger.LogError("Failed to change cache location ({NewLocation}) because there are in-progress writes", newCacheLocation);
                return false;
            }

            DiskCacheLocation = newCacheLocation;
        }

        // Choosing the current location again returns true without reloading anything.
        if (hasChangedCache)
        {
            // Clearing both the cached size and the negative cache forces an immediate read of the
            // new location's config file. That read creates the file with the default size if it
            // is absent and fires the new-location callback. Its result is ignored, so the change
            // succeeds even if the read fails.
            _maxDiskUsageBytes = null;
            _lastFailedToReadConfig = null;
            _logger.LogInformation("L1Cache location changed from {} to {}", oldLocation, newCacheLocation);
            TryGetOrCreateMaxDiskUsageBytes(out _);
            _appConfig.TrySetConfigValue(Settings.DiskCacheLocation, newCacheLocation);
        }
        return true;
    }

    public void SetFlushCacheInUse(bool isInUse)
    {
        lock (_flushCacheInUseLock)
        {
            _flushCacheInUse = isInUse;
        }
    }

    public bool EnsureValidDiskCacheLocation()
    {
        // The default location is accepted without probing; any other location is kept only if its
        // config file can be opened for read and write.
        if (DiskCacheLocation == _config.DefaultLocation || IsDiskCacheLocationWritable())
        {
            return true;
        }

        // The fallback skips the flush check, so it fails only if the default directory cannot be
        // created.
        var success = TrySetDiskCacheLocation(_config.DefaultLocation, doFlushCacheCheck: false);

        if (success)
        {
            _notificationPublisher.Publish(
                "Configured disk cache could not be found, using default cache location.");
        }

        return success;
    }

    private bool IsDiskCacheLocationWritable()
    {
        if (!_diskOperations.DirectoryExists(DiskCacheLocation))
        {
            return false;
        }
        try
        {
            // OpenOrCreate leaves an empty config file behind when none existed; the size loader
            // later overwrites that empty file with the default.
            using (_diskOperations.Open(ConfigFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch
        {
            // Any exception from the open counts as not writable.
            return false;
        }
    }

    /// <summary>
    /// Read entries are keyed by asset id: ChunkIndex 3 and PartId 7 give
    /// &lt;data&gt;/&lt;assetId&gt;/3_7.suitefscf. A key whose node identity yields no asset id has
    /// no read location.
    /// </summary>
    public bool TryGetReadCacheEntryLocation(ChunkKey chunkKey, [NotNullWhen(true)] out string? location)
    {
        if (!chunkKey.FileNodeIdentity.TryGetAssetId(out var assetId))
        {
            location = null;
            return false;
        }
        var chunkPart = $"{chunkKey.ChunkIndex}_{chunkKey.PartId}";
        var entryFileName = Path.ChangeExtension(Path.Join(assetId, chunkPart), ".suitefscf");
        location = Path.Join(DiskCacheDataLocation, entryFileName);
        return true;
    }
    
    /// <summary>
    /// Flush entries are keyed by FileNodeId instead, and the client id is appended to the
    /// extension so each client writes its own file. For example, client abc gives
    /// &lt;data&gt;/&lt;FileNodeId&gt;/3_7.suitefscfwritingabc. A null PartId throws.
    /// </summary>
    public string GetFlushCacheEntryLocation(ChunkKey chunkKey, string clientId)
    {
        if (chunkKey.PartId == null)
        {
            throw new Exception($"PartId required when getting flushing cache entry location");
        }
        var extension = ".suitefscfwriting" + clientId;
        var chunkPart = $"{chunkKey.ChunkIndex}_{chunkKey.PartId}";
        var entryFileName = Path.ChangeExtension(Path.Join(chunkKey.FileNodeIdentity.FileNodeId, chunkPart), extension);
        return Path.Join(DiskCacheDataLocation, entryFileName);
    }

    public void SetNewLocationActiveCallback(Action callback)
    {
        _newLocationActiveCallback = callback;
    }

    public void RemoveNewLocationActiveCallback()
    {
        _newLocationActiveCallback = null;
    }
    
    /// <summary>
    /// Returns the cached limit if one is present. Otherwise, unless a failure happened less than
    /// ConfigFileNegativeCacheTimeout ago, it reads the JSON file in the cache root. Example: a
    /// failure at 10.0 s makes a call at 10.5 s return false, while a call at 11.0 s reads again,
    /// since a gap of exactly 1 s is not below the timeout.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryGetOrCreateMaxDiskUsageBytes([NotNullWhen(true)] out long? result)
    {
        result = null;
        if (_maxDiskUsageBytes != null)
        {
            result = _maxDiskUsageBytes.Value;
            return true;
        }
        if (_lastFailedToReadConfig != null)
        {
            var now = _timeSource.UtcNow();
            if ((now - _lastFailedToReadConfig) < ConfigFileNegativeCacheTimeout)
            {
                return false;
            }
        }
        
        // Size used when the file is missing or bad: the app-config setting if present, otherwise
        // the built-in default.
        var settingValue = _appConfig.TryGetConfigValueAsInt(Settings.ChunkDiskCacheSizeGigabytes);
        var defaultSizeBytes = settingValue != null
            ? ByteSize.FromGigaBytes(settingValue.Value)
            : L1CacheConfig.DefaultMaxDiskUsageBytes;
        
        try
        {
            string json;
            using (var stream = _diskOperations.Open(ConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream.Stream))
            {
                json = reader.ReadToEnd();
            }

            // An empty file deserializes to null and is overwritten with the default.
            var configFile = JsonConvert.DeserializeObject<L1CacheConfigJson>(json);
            if (configFile is null)
            {
                _logger.LogError("Failed to parse cache config json file, empty file");
                return TryOverwriteConfig(out result, defaultSizeBytes);
            }
            var fileSizeBytes = configFile.MaxDiskUsageBytes;
            // A stored value below the 10 GB minimum is treated as bad and overwritten.
            if (fileSizeBytes < ByteSize.FromGigaBytes(MinimumDiskCacheSizeInGigabytes))
            {
                _logger.LogError("Cache config file value for size {} is too small, persisting default config", fileSizeBytes);
                return TryOverwriteConfig(out result, defaultSizeBytes);
            }
            result = fileSizeBytes;
            return true;
        }
        catch (FileNotFoundException)
        {
            _logger.LogDebug("Cache config file does not exist, persisting default config");
            // A missing file or directory takes the create-new path, which fails rather than
            // truncating if the file appeared meanwhile. That path also notifies the user when the
            // location is not the default.
            return TryCreateNewConfig(out result, defaultSizeBytes);
        }
        catch (DirectoryNotFoundException)
        {
            _logger.LogDebug("Cache config directory does not exist, persisting default config");
            return TryCreateNewConfig(out result, defaultSizeBytes);
        }
        catch (JsonException e)
        {
            _logger.LogDebug(e, "Cache config json is invalid, persisting default config");
            return TryOverwriteConfig(out result, defaultSizeBytes);
        }
        catch (Exception e)
        {
            // Other read errors leave the file untouched and start the negative-cache window.
            _logger.LogDebug(e, "Failed to read cache config json");
            return false;
        }
        finally
        {
            // Runs on every exit from the try, including the helper paths. On success it fires the
            // new-location callback, caches the value and copies it to app config in gigabytes; on
            // failure it stamps the time for the negative cache.
            if (result != null)
            {
                _newLocationActiveCallback?.Invoke();
                _maxDiskUsageBytes = result.Value;
                _appConfig.TrySetConfigValue(
                    Settings.ChunkDiskCacheSizeGigabytes,
                    ByteSize.ToGigaBytes(result.Value));
            }
            else
            {
                _lastFailedToReadConfig = _timeSource.UtcNow();
            }
        }
        
    }

    private bool TryCreateNewConfig(out long? result, long sizeBytes)
    {
        var success = TryPersistSize(out result, sizeBytes, FileMode.CreateNew);
        // No notification is published for the default location.
        if (success && DiskCacheLocation != _config.DefaultLocation)
        {
            _notificationPublisher.Publish($"Initialized a new cache with a max size of {ByteSize.ToGigaBytes(sizeBytes)}GB. This cache size is now configured independently of other caches and can be adjusted as needed.");
        }
        return success;
    }

    private bool TryOverwriteConfig(out long? result, long sizeBytes)
    {
        return TryPersistSize(out result, sizeBytes, FileMode.Create);
    }
    
    private bool TryPersistSize(out long? result, long sizeBytes, FileMode fileMode)
    {
        try
        {
            var settings = JsonConvert.SerializeObject(new L1CacheConfigJson { MaxDiskUsageBytes = sizeBytes });
            // Creating the data subdirectory also creates the cache root, so opening the config
            // file there cannot fail for a missing parent.
            Directory.CreateDirectory(DiskCacheDataLocation);
            // FileShare.None keeps other openers out while the JSON is written; the caller picks
            // CreateNew or Create.
            using (var stream = _diskOperations.Open(ConfigFilePath, fileMode, FileAccess.ReadWrite, FileShare.None))
            using (var writer = new StreamWriter(stream.Stream))
            {
                writer.Write(settings);
                _appConfig.TrySetConfigValue(
                    Settings.ChunkDiskCacheSizeGigabytes,
                    ByteSize.ToGigaBytes(sizeBytes));
                result = sizeBytes;
                return true;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to persist cache config");
            result = null;
            return false;
        }
    }
}
