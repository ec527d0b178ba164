/*
 * Wires the Frame file system into an Autofac container through two registration passes. One pass
 * uses the application config and registers cache, API, rate-limiting, encryption and metadata
 * services. The other takes a single DriveConfig and registers per-drive caches, readers, writers,
 * upload and sync services, ending with FrameFileSystem. Nearly every type is registered as one
 * shared instance, so services that depend on each other share state through those singletons.
 * Autofac resolves lazily, so the order of registrations only decides which one wins when a
 * service is registered twice; with duplicates, the last registration is used.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Concurrency;
using ConfigurationSupport;
using DateTimeSupport;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Chunks.PreFetcher;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Files;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.Metadata.Synchronization;
using FileSystemDataGateway.Parts;
using FileSystemDataGateway.PreCache;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.ResumableUploads;
using FileSystemSupport;
using FrameApi;
using FrameApi.Client;
using FrameApi.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Notifications;
using System;
using System.Net.Http;

namespace FileSystemDataGateway;

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// Registers services that need only the application config. Nothing here takes a DriveConfig,
    /// so drive-specific services must come from the second method.
    /// </summary>
    public static void AddGlobalScopedFrameFileSystemServices(this ContainerBuilder builder, AppConfig appConfig)
    {
        // Both the default and the configured disk cache locations are kept; the configured one
        // comes from an optional setting and may be missing.
        var l1CacheConfig = new L1CacheConfig
        {
            DefaultLocation = appConfig.DefaultDiskCacheLocation,
            ConfiguredLocation = appConfig.TryGetConfigValueAsString(Settings.DiskCacheLocation),
        };

        builder.RegisterInstance(l1CacheConfig).SingleInstance();

        // Autofac shares registered instances by default, so every consumer of ChunkConfig gets
        // this same Default object.
        builder.RegisterInstance(ChunkConfig.Default);
        // Copies the Microsoft.Extensions service registrations produced by AddFrameApiServices
        // into Autofac, including whatever IHttpClientFactory they define, so the decorator below
        // has a service to wrap.
        builder.Populate([.. new ServiceCollection().AddFrameApiServices()]);
        // From here on, resolving IHttpClientFactory returns a ProxyHttpClientFactory wrapping the
        // registration copied in above.
        builder.RegisterDecorator<ProxyHttpClientFactory, IHttpClientFactory>();
        // Makes the decorator available as its concrete type by casting the resolved interface.
        // The cast holds only while ProxyHttpClientFactory is the outermost decorator of
        // IHttpClientFactory; another decorator added later would make it throw
        // InvalidCastException.
        builder.Register(ctx => (ProxyHttpClientFactory)ctx.Resolve<IHttpClientFactory>())
            .AsSelf()
            .SingleInstance();
        // Not marked SingleInstance, so Autofac builds a new FrameDriveConfigFactory on every
        // resolve.
        builder.RegisterType<FrameDriveConfigFactory>().As<IDriveConfigFactory>();
        builder.RegisterType<InMemoryChunkFactory>().SingleInstance().As<IInMemoryChunkFactory>();
        builder.RegisterType<NotificationPublisher>().SingleInstance().As<INotificationPublisher>();

        builder.RegisterType<VolumeInfoSupport>().SingleInstance().As<IVolumeInfoSupport>();
        builder.RegisterType<AesGcmEncryptionKeyGenerator>().As<IEncryptionKeyGenerator>().SingleInstance();

        builder.RegisterType<ResumableUploadClientIds>().SingleInstance().As<IResumableUploadClientIds>();
        builder.RegisterType<L1Cache>().SingleInstance().As<IL1Cache>();
        builder.RegisterType<ChunkOnDiskTracker>().SingleInstance().As<IChunkOnDiskTracker>();
        builder.RegisterType<L1CacheConfigProvider>().SingleInstance().As<IL1CacheConfigProvider>();
        builder.RegisterType<L1CacheUtilization>().SingleInstance().As<IL1CacheUtilization>();
        builder.RegisterType<L1CacheOrchestrator>().SingleInstance().As<IL1CacheOrchestrator>();
        builder.RegisterType<L1CacheCleaner>().SingleInstance().As<IL1CacheCleaner>();
        builder.RegisterType<L1CacheEmptyDirectoryCleaner>().SingleInstance().As<IL1CacheEmptyDirectoryCleaner>();
        builder.RegisterType<L1CacheFailureHandler>().As<IL1CacheFailureHandler>().SingleInstance();

        builder.RegisterType<RateLimiters>().SingleInstance().As<IRateLimiters>();
        // A delegate registration with no As clause is exposed only as the delegate's return type,
        // so consumers must ask for that type directly.
        builder.Register(context => L1PreCacheRegulators.Default(context.Resolve<ILoggerFactory>()))
            .SingleInstance();
        builder.RegisterType<L1PreCacheEntryRepository>().SingleInstance().As<IPreCacheEntryRepository>();
        builder.RegisterType<FileNodeIdentityRepository>().SingleInstance().As<IFileNodeIdentityRepository>();

        builder.RegisterType<MetadataStreamClientFactory>().SingleInstance().As<IMetadataStreamClientFactory>();
        // Cache lifetimes are fixed here rather than read from config: with streaming disabled,
        // entries age out after 1 minute and refresh every 30 seconds; with streaming enabled,
        // they age out after 10 minutes, refresh every 5 minutes and use a 2-minute last-accessed
        // window.
        builder.Register(c => new AssetCacheLifecycleConfig(c.Resolve<ITimeSource>())
        {
            StreamingDisabledMaxAge = TimeSpan.FromMinutes(1),
            StreamingDisabledRefreshInterval = TimeSpan.FromSeconds(30),
            StreamingEnabledMaxAge = TimeSpan.FromMinutes(10),
            StreamingEnabledRefreshInterval = TimeSpan.FromMinutes(5),
            StreamingEnabledLastAccessedWindow = TimeSpan.FromMinutes(2),
        }).SingleInstance().As<IAssetCacheLifecycleConfig>();
        // Builds the part math from the ChunkConfig.Default instance registered above. The
        // delegate runs on first resolve, so it sees whichever ChunkConfig registration comes
        // last.
        builder.Register(it => TieredPartMath.BuildInstance(it.Resolve<ChunkConfig>()))
            .As<IPartMath>()
            .SingleInstance();
    }

    /// <summary>
    /// Registers the services of one drive around the given DriveConfig. SingleInstance here means
    /// one object per container or lifetime scope that these registrations are added to.
    /// </summary>
    public static void AddDriveScopedFrameFileSystemServices(this ContainerBuilder builder, DriveConfig driveConfig)
    {
        // Any constructor in this set that takes DriveConfig receives this exact object.
        builder.RegisterInstance(driveConfig);
        builder.RegisterType<PlatformFileSafety>().SingleInstance().As<IPlatformFileSafety>();
        builder.RegisterType<MetadataReadCache>().SingleInstance().As<IMetadataReadCache>();
        builder.RegisterType<FolderChildrenCache>().SingleInstance().As<IFolderChildrenCache>();
        // Registered without an interface, so consumers must take AssetCache itself as a
        // dependency. The same holds for the other bare registrations below.
        builder.RegisterType<AssetCache>().SingleInstance();
        builder.RegisterType<VersionStackCache>().SingleInstance();
        builder.RegisterType<EdgeCache>().SingleInstance();
        builder.RegisterType<AssetFetcher>().SingleInstance().As<IAssetFetcher>();
        builder.RegisterType<ChunkMemoryCacheWriteSemaphore>().SingleInstance();
        builder.RegisterType<PartWriter>().SingleInstance().As<IPartWriter>();
        builder.RegisterType<WritablePartRepository>().SingleInstance().As<IWritablePartRepository>();
        builder.RegisterType<FlushablePartRepository>().SingleInstance().As<IFlushablePartRepository>();
        builder.RegisterType<FlushablePartStreamFactory>().SingleInstance();
        builder.RegisterType<SmallestFilesPriorityQueue>().SingleInstance().As<IPriorityQueue>();
        builder.RegisterType<QueueConsumer>().SingleInstance();
        builder.RegisterType<FileWriter>().SingleInstance();
        builder.RegisterType<FileReader>().SingleInstance();
        // Download URLs are cached by string key and expire after 5 minutes. The logger is created
        // under ChunkedAssetReader's category, so expiry messages appear as that reader's logs.
        builder.Register(c => new ExpiringCache<string, AssetDownloadUrl>(
                c.Resolve<ITimeSource>(),
                c.Resolve<ILoggerFactory>().CreateLogger<ChunkedAssetReader>(),
                TimeSpan.FromMinutes(5)
            ))
            .SingleInstance()
            .As<IExpiringCache<string, AssetDownloadUrl>>();
        builder.RegisterType<ChunkedAssetReader>().SingleInstance().As<IChunkedAssetReader>();
        builder.RegisterType<ChunkReaderRepository>().SingleInstance().As<IChunkReaderRepository>();
        builder.RegisterType<ChunkMemoryCache>().SingleInstance().As<IChunkMemoryCache>();
        builder.RegisterType<ChunkMemoryCacheConfig>().SingleInstance();
        builder.RegisterType<ChunkMemoryCacheOrchestrator>().SingleInstance().As<IChunkMemoryCacheOrchestrator>();
        builder.RegisterType<ChunkMemoryCacheReadSemaphore>().SingleInstance();
        builder.RegisterType<FrameProjectScopedApiClient>().SingleInstance().As<IFrameProjectScopedApiClient>();
        builder.RegisterType<FileSystemErrorsRepository>().SingleInstance();
        builder.RegisterType<FileNodeChangeQueueRepository>().SingleInstance().As<IFileNodeChangeQueueRepository>();
        builder.RegisterType<FileNodeChangeQueueFactory>().SingleInstance().As<IFileNodeChangeQueueFactory>();
        builder.RegisterType<FileHandlesRepository>().SingleInstance().As<IFileHandlesRepository>();
        builder.RegisterType<AssetVersionStackRetriever>().SingleInstance().As<IAssetVersionStackRetriever>();
        builder.RegisterType<UploadCancellationCleaner>().SingleInstance().As<IUploadCancellationCleaner>();
        builder.RegisterType<AssetStatusWatcher>().SingleInstance();
        builder.RegisterType<MultipartUploadCompleter>().SingleInstance().As<IMultipartUploadCompleter>();
        // Two caches keyed by different nested key types of MultipartUploadUrlRepository. The
        // closed generic types differ, so the registrations don't replace each other, and both log
        // under the repository's category with a 5-minute expiry.
        builder.Register(c => new ExpiringCache<MultipartUploadUrlRepository.UploadableUrlKey, CreateUrlBatchResponse.PartWithUrls>(
            c.Resolve<ITimeSource>(),
            c.Resolve<ILoggerFactory>().CreateLogger<MultipartUploadUrlRepository>(),
            TimeSpan.FromMinutes(5)
        )).SingleInstance().As<IExpiringCache<MultipartUploadUrlRepository.UploadableUrlKey, CreateUrlBatchResponse.PartWithUrls>>();
        builder.Register(c => new ExpiringCache<MultipartUploadUrlRepository.CopyUrlKey, CreateUrlBatchResponse.Part>(
            c.Resolve<ITimeSource>(),
            c.Resolve<ILoggerFactory>().CreateLogger<MultipartUploadUrlRepository>(),
            TimeSpan.FromMinutes(5)
        )).SingleInstance().As<IExpiringCache<MultipartUploadUrlRepository.CopyUrlKey, CreateUrlBatchResponse.Part>>();
        builder.RegisterType<MultipartUploadUrlRepository>().SingleInstance().As<IMultipartUploadUrlRepository>();
        builder.RegisterType<FrameExtendedAttributesRepository>().SingleInstance().As<IExtendedAttributesRepository>();
        builder.RegisterType<PreFetchMarkers>().SingleInstance().As<IPreFetchMarkers>();
        builder.RegisterType<ChunksPreFetcher>().SingleInstance().As<IChunksPreFetcher>();
        builder.RegisterType<PendingOperations>().SingleInstance().As<IPendingOperations>();
        builder.RegisterType<MetadataPolling>().As<IMetadataPolling>().SingleInstance();
        builder.RegisterType<MetadataStreamingMessageRouter>().As<IMetadataStreamingMessageRouter>().SingleInstance();
        builder.RegisterType<RandomGuidPhoenixIdProvider>().As<IPhoenixIdProvider>().SingleInstance();
        builder.RegisterType<PhoenixConnectionFactory>().As<IPhoenixConnectionFactory>().SingleInstance();
        builder.RegisterType<MetadataStreaming>().As<IMetadataStreaming>().SingleInstance();
        builder.RegisterType<MetadataSynchronization>().As<IMetadataSynchronization>().SingleInstance();
        builder.RegisterType<FileNodeIdentityEncryptionKeyRepository>().SingleInstance().As<IFileNodeIdentityEncryptionKeyRepository>();
        builder.RegisterType<RootEncryptionKeyProvider>().SingleInstance().As<IRootEncryptionKeyProvider>();
        builder.RegisterType<L1PreCacheWriter>().SingleInstance().As<IL1PreCacheWriter>();
        builder.RegisterType<L1PreCacheChunkReservations>().SingleInstance().As<IL1PreCacheChunkReservations>();
        builder.RegisterType<ResumableUploadManifestRepository>().SingleInstance().As<IResumableUploadManifestRepository>();
        builder.RegisterType<AssetIdMappingRepository>().SingleInstance().As<IAssetIdMappingRepository>();
        builder.RegisterType<AssetIdMappingMigration>().SingleInstance().As<IAssetIdMappingMigration>();
        builder.RegisterType<ResumableUploadFileScanner>().SingleInstance();
        builder.RegisterType<UploadIntentRepository>().SingleInstance().As<IUploadIntentRepository>();
        builder.RegisterType<ResumablePendingOpRepository>().SingleInstance().As<IResumablePendingOpRepository>();
        builder.RegisterType<ResumablePendingOpReplayer>().SingleInstance().As<IResumablePendingOpReplayer>();
        builder.RegisterType<ResumablePartFactory>().SingleInstance();
        builder.RegisterType<ResumableAssetRepository>().SingleInstance().As<IResumableAssetRepository>();
        builder.RegisterType<AssetlessManifestInitializer>().SingleInstance().As<IAssetlessManifestInitializer>();
        builder.RegisterType<UploadResumer>().SingleInstance().As<IUploadResumer>();
        builder.RegisterType<ResumableUploadOrchestrator>().SingleInstance().As<IResumableUploadOrchestrator>();
        builder.RegisterType<DriveVolumeOrchestrator>().SingleInstance().As<IDriveVolumeOrchestrator>();
        builder.RegisterType<DriveVolumeOperationSemaphore>().SingleInstance();
        builder.RegisterType<PerformanceLogger>().SingleInstance().As<IPerformanceLogger>();
        builder.RegisterType<FileSystemStatusCheck>().SingleInstance().As<IFileSystemStatusCheck>();
        builder.RegisterType<AssetIdMappingCleaner>().SingleInstance().As<IAssetIdMappingCleaner>();
        builder.RegisterType<EdgePathResolver>().SingleInstance();
        // One shared FrameFileSystem serves all five interfaces, so a resolve of any of them,
        // including the IFileMetadata taken by EdgePathResolver, returns the same object and
        // shares its state.
        builder.RegisterType<FrameFileSystem>()
            .SingleInstance()
            .As<IFileSystem>()
            .As<IFileMetadata>()
            .As<IFileOpener>()
            .As<IFileWriter>()
            .As<IFileReader>();
    }
}
