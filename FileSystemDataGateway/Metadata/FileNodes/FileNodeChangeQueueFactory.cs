/*
 * Builds a FileNodeChangeQueue for one file node identity on each Create call. The constructor's
 * dependencies are handed to every queue this factory builds. Each call makes its own
 * UploadIntentManager and ResumableUploadManifestWriter, so those two are never shared between
 * queues. The caller's fetch delegate and the optional dispose and association callbacks are
 * passed through untouched.
 */
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Parts;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using DateTimeSupport;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using ChunkConfig = FileSystemDataGateway.Chunks.ChunkConfig;

namespace FileSystemDataGateway.Metadata.FileNodes;

public class FileNodeChangeQueueFactory(ChunkConfig chunkConfig,
    IPartMath partMath,
    IMultipartUploadCompleter multipartUploadCompleter,
    IMetadataReadCache metadataReadCache,
    IWritablePartRepository writablePartRepository,
    IFlushablePartRepository flushablePartRepository,
    FileSystemErrorsRepository fileSystemErrorsRepository,
    ITimeSource timeSource,
    ILogger<FileNodeChangeQueue> logger,
    IPendingOperations pendingOperations,
    IFileNodeIdentityRepository fileNodeIdentityRepo,
    IFrameApiClient frameApiClient,
    DriveConfig driveConfig,
    IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo,
    IResumableUploadManifestRepository resumableUploadManifestRepository,
    IUploadIntentRepository uploadIntentRepository,
    IAssetIdMappingRepository assetIdMappingRepository,
    IL1Cache l1Cache,
    IApplicationShutdownSignal applicationShutdownSignal) : IFileNodeChangeQueueFactory
{
    /// <summary>
    /// Both callbacks are forwarded as given, null included, so how the queue behaves without them
    /// is decided by FileNodeChangeQueue alone.
    /// </summary>
    public IFileNodeChangeQueue Create(IFileNodeIdentity fileNodeIdentity,
        TryFetchFileNode tryFetchFileNode,
        Action<FileNodeChangeQueue>? onDispose = null,
        AssociateFileNodeToChangeQueue? associateFileNodeToChangeQueue = null)
    {
        // A new manager per queue means its intent queue, gate and tracking sets cover only this
        // file node's intents; the factory keeps no reference to it afterwards.
        var uploadIntentManager = new UploadIntentManager(uploadIntentRepository, applicationShutdownSignal, logger);
        // The writer gets the same part, key, mapping and L1 cache instances as the queue below,
        // so both work against one shared view of the file's parts.
        ResumableUploadManifestWriter manifestWriter = new(resumableUploadManifestRepository,
            writablePartRepository,
            flushablePartRepository,
            encryptionKeyRepo,
            assetIdMappingRepository,
            l1Cache,
            logger);

        // The concrete type is built here because onDispose takes a FileNodeChangeQueue, while
        // callers only receive the IFileNodeChangeQueue interface.
        IFileNodeChangeQueue changeQueue = new FileNodeChangeQueue(fileNodeIdentity,
            chunkConfig,
            partMath,
            multipartUploadCompleter,
            timeSource,
            metadataReadCache,
            writablePartRepository,
            flushablePartRepository,
            logger,
            tryFetchFileNode,
            fileSystemErrorsRepository,
            pendingOperations,
            fileNodeIdentityRepo,
            frameApiClient,
            driveConfig,
            encryptionKeyRepo,
            l1Cache,
            uploadIntentManager,
            manifestWriter,
            onDispose,
            associateFileNodeToChangeQueue);
        return changeQueue;
    }
}
