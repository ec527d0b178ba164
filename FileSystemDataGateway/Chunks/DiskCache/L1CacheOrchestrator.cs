/*
 * Owns four periodic background runners for the disk cache: entry cleanup, heartbeat updates,
 * pre-cache synchronization and empty-directory cleanup. Authentication prepares the configured
 * cache location and starts the heartbeat and synchronization runners. Mounting the drive starts
 * the two cleanup runners and also runs one synchronization right away. Deauthentication stops all
 * four, and Dispose releases them.
 */
using System;
using System.Threading;
using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks.DiskCache
{
    public class L1CacheOrchestrator : IDisposable, IL1CacheOrchestrator
    {
        private readonly L1CacheConfig _l1CacheConfig;

        private readonly BackgroundTaskRunner _cleanupRunner;
        private readonly BackgroundTaskRunner _updateHeartbeatRunner;
        private readonly BackgroundTaskRunner _preCacheSynchronizationRunner;
        private readonly BackgroundTaskRunner _emptyDirectoryCleanupRunner;
        private readonly ILogger<L1CacheOrchestrator> _logger;

        public bool CleanupIsActive => _cleanupRunner.IsRunnerActive;
        public bool HeartbeatIsActive => _updateHeartbeatRunner.IsRunnerActive;
        public bool PreCacheSynchronizationIsActive => _preCacheSynchronizationRunner.IsRunnerActive;
        public bool EmptyDirectoryCleanupIsActive => _emptyDirectoryCleanupRunner.IsRunnerActive;

        public L1CacheOrchestrator(
            L1CacheConfig l1CacheConfig,
            IL1Cache l1Cache,
            FileSystemDataGateway.PreCache.IL1GlobalPreCacheOrchestrator l1GlobalPreCacheOrchestrator,
            IL1CacheEmptyDirectoryCleaner emptyDirectoryCleaner,
            ILoggerFactory loggerFactory,
            TimeSpan? synchronizeInterval = null,
            TimeSpan? emptyDirectoryCleanupInterval = null)
        {
            _l1CacheConfig = l1CacheConfig;

            // The cleanup and heartbeat intervals come from L1CacheConfig. Each runner logs under
            // the category of the interface whose work it runs.
            _cleanupRunner = new BackgroundTaskRunner(
                () => l1Cache.TryCleanUpEntriesAsync(),
                _l1CacheConfig.CleanupInterval,
                loggerFactory.CreateLogger<IL1CacheCleaner>());

            _updateHeartbeatRunner = new BackgroundTaskRunner(
                l1Cache.TryUpdateHeartbeatOnce,
                _l1CacheConfig.HeartbeatInterval,
                loggerFactory.CreateLogger<IL1Cache>());
            // When no interval is passed, synchronization defaults to every minute and
            // empty-directory cleanup to every five minutes.
            _preCacheSynchronizationRunner = new BackgroundTaskRunner(
                l1GlobalPreCacheOrchestrator.RunPreCacheSynchronizationOnceAsync,
                synchronizeInterval ?? TimeSpan.FromMinutes(1),
                loggerFactory.CreateLogger<FileSystemDataGateway.PreCache.IL1GlobalPreCacheOrchestrator>());
            _emptyDirectoryCleanupRunner = new BackgroundTaskRunner(
                emptyDirectoryCleaner.CleanupEmptyCacheDirectories,
                emptyDirectoryCleanupInterval ?? TimeSpan.FromMinutes(5),
                loggerFactory.CreateLogger<IL1CacheEmptyDirectoryCleaner>());
            _logger = loggerFactory.CreateLogger<L1CacheOrchestrator>();
        }

        public void Dispose()
        {
            _cleanupRunner.Dispose();
            _updateHeartbeatRunner.Dispose();
            _preCacheSynchronizationRunner.Dispose();
            _emptyDirectoryCleanupRunner.Dispose();
        }

        public void OnAuthenticated()
        {
            // The configured location is prepared before the heartbeat starts; its result is not
            // checked here.
            _l1CacheConfig.TryCreateConfiguredLocation();
            _updateHeartbeatRunner.TryStart();
            _preCacheSynchronizationRunner.TryStart();
        }

        public void OnDeauthenticated()
        {
            _cleanupRunner.TryStop();
            _updateHeartbeatRunner.TryStop();
            _preCacheSynchronizationRunner.TryStop();
            _emptyDirectoryCleanupRunner.TryStop();
        }

        public void OnDriveMounted()
        {
            _cleanupRunner.TryStart();
            // A single synchronization run on mount, with CancellationToken.None, alongside the
            // periodic runner started at authentication.
            _preCacheSynchronizationRunner.StartTaskOnce(CancellationToken.None);
            _emptyDirectoryCleanupRunner.TryStart();
        }
    }
}
