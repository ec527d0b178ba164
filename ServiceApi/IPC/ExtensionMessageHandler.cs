/*
 * Answers requests from an extension, routed by the message's type string, and wraps every reply
 * in an IpcMessage that carries the request's id. Most handlers follow the same steps: they read
 * the body with the camel-case Newtonsoft settings, check that drives exist, validate the request,
 * pick the first drive whose mount point contains a path, and turn that path into one relative to
 * the drive. The handlers then call the pre-cache orchestrator, the pre-cache entry repository,
 * cache utilization or the Frame API client. Known failures become "errorResponse" messages with
 * an ErrorCode. Any exception, including one for an unknown type, is logged and reported as
 * UnhandledException.
 */
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.PreCache;
using FrameApi;
using JsonSupport;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Prelude;
using System.Linq;
using System.Text.Json.Nodes;

namespace ServiceApi.IPC;

public class ExtensionMessageHandler : IMessageHandler
{
    private readonly IDriveRepository _driveRepository;
    private readonly ConfigurationSupport.AppConfig _appConfig;
    private readonly IL1GlobalPreCacheOrchestrator _preCacheOrchestrator;
    private readonly IPreCacheEntryRepository _preCacheEntryRepository;
    private readonly IL1CacheUtilization _cacheUtilization;
    private readonly IFrameApiClient _frameApiClient;
    private readonly IShellDispatcher _shellDispatcher;
    private readonly ILogger<ExtensionMessageHandler> _logger;

    public ExtensionMessageHandler(
        IDriveRepository driveRepository,
        ConfigurationSupport.AppConfig appConfig,
        IL1GlobalPreCacheOrchestrator preCacheOrchestrator,
        IPreCacheEntryRepository preCacheEntryRepository,
        IL1CacheUtilization cacheUtilization,
        IFrameApiClient frameApiClient,
        IShellDispatcher shellDispatcher,
        ILogger<ExtensionMessageHandler> logger)
    {
        _driveRepository = driveRepository;
        _appConfig = appConfig;
        _preCacheOrchestrator = preCacheOrchestrator;
        _preCacheEntryRepository = preCacheEntryRepository;
        _cacheUtilization = cacheUtilization;
        _frameApiClient = frameApiClient;
        _shellDispatcher = shellDispatcher;
        _logger = logger;
    }

    /// <summary>
    /// Used both to read request bodies and to write response bodies, so C# properties such as
    /// MountPoint go on the wire as mountPoint.
    /// </summary>
    static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    /// <summary>
    /// Bridges the two JSON libraries: the object is written to text by Newtonsoft with camel-case
    /// names, then parsed into the System.Text.Json JsonNode that message bodies take. The
    /// null-forgiving operator relies on obj being non-null, since null would serialize to "null"
    /// and parse to null.
    /// </summary>
    private static JsonNode ToJsonNode(object obj) =>
        JsonNode.Parse(JsonConvert.SerializeObject(obj, SerializerSettings))!;

    /// <summary>
    /// Built once when the type initializes and shared as the body of the ping, add-pre-cache and
    /// remove-pre-cache replies.
    /// </summary>
    static readonly JsonNode SimpleOkResponse = ToJsonNode(new OkResponse());

    public async Task<IpcMessage> HandleMessage(IpcMessage message)
    {
        try
        {
            // "ping" replies without touching drives or caches. An unknown type throws
            // NotSupportedException, which the catch below turns into an error reply, so the
            // caller still gets an answer with its id.
            return message.type switch
            {
                "getStatus" => await HandleGetStatusAsync(message),
                "getFrameUrl" => await HandleGetFrameUrlAsync(message),
                "getShareUrl" => await HandleGetShareUrlAsync(message),
                "addPreCachePaths" => await HandleAddPreCachePathsAsync(message),
                "removePreCachePaths" => await HandleRemovePreCachePathsAsync(message),
                "getPreCacheStatus" => await HandleGetPreCacheStatusAsync(message),
                "ping" => new IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse },
                _ => throw new NotSupportedException(),
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the reply always carries the generic
            // UnhandledException code, whatever went wrong.
            _logger.LogError(ex.Message);
            return BuildExtErrorResponse(message, ErrorCode.UnhandledException);
        }
    }

    /// <summary>
    /// Error replies keep the request id so the client can match them. The body holds the numeric
    /// code and the text from code.Reason().
    /// </summary>
    private IpcMessage BuildExtErrorResponse(IpcMessage message, ErrorCode code)
    {
        var error = new ErrorResponse
        {
            Code = (int)code,
            Reason = code.Reason()
        };
        return new IpcMessage
        {
            id = message.id,
            type = "errorResponse",
            body = ToJsonNode(error)
        };
    }

    private async Task<IpcMessage> HandleGetStatusAsync(IpcMessage message)
    {
        var drives = _driveRepository.GetAllDrives();
        GetStatusResponse response;
        // With no drives this is not an error: the reply lists one placeholder drive with status
        // "unmounted" and an empty pre-cache list, and the entry repository is not queried.
        if (drives.Length == 0)
        {
            response = new()
            {
                Drives = new(1)
                {
                    new() { Status = "unmounted" }
                },
                PreCachePaths = []
            };
        }
        else
        {
            // A null from the repository becomes an empty list, so getStatus still succeeds.
            // getPreCacheStatus instead reports an error in the same case.
            var preCachePaths = await _preCacheEntryRepository.TryGetAllAsync() ?? [];
            response = new()
            {
                Drives = drives
                    .Select(drive => new DriveResponse
                    {
                        MountPoint = drive.Volume.MountPoint,
                        Status = drive.Volume.Status.ToString().ToLowerInvariant(),
                    })
                    .ToList(),
                PreCachePaths = preCachePaths
            };
        }
        var body = ToJsonNode(response);
        return new IpcMessage
        {
            id = message.id,
            type = "getStatusResponse",
            body = body
        };
    }

    private async Task<IpcMessage> HandleGetShareUrlAsync(IpcMessage message)
    {
        // Deserialization runs before any check, so malformed JSON throws and ends up as
        // UnhandledException rather than InvalidRequest.
        ShareUrlRequest request = JsonConvert.DeserializeObject<ShareUrlRequest>(message.body.ToJsonString(), SerializerSettings)!;

        var drives = _driveRepository.GetAllDrives();
        // Drives are checked before the request, so with no drives even an empty request gets
        // NoDrivesConfigured.
        if (drives.Length == 0)
        {
            return BuildExtErrorResponse(message, ErrorCode.NoDrivesConfigured);
        }

        if (request?.Paths is null || request.Paths.Length == 0)
        {
            return BuildExtErrorResponse(message, ErrorCode.InvalidRequest);
        }

        // Only the first path chooses the drive. The loop below then requires every path to sit
        // under that same mount point, since one share link is created against a single drive's
        // project.
        var drive = drives.FirstOrDefault(drive => request.Paths.First().IsUnderMountPoint(drive.Volume.MountPoint));
        if (drive == null)
        {
            return BuildExtErrorResponse(message, ErrorCode.PathNotUnderAnyDrive);
        }

        var mountPoint = drive.Volume.MountPoint;
        // A set, so two paths that resolve to the same asset add it only once to the share.
        var assetIds = new HashSet<string>();
        foreach (var path in request.Paths)
        {
            if (!path.IsUnderMountPoint(mountPoint))
            {
                return BuildExtErrorResponse(message, ErrorCode.PathsSpanMultipleDrives);
            }

            // Strips the mount point prefix before normalizing; for example, mount "/Volumes/X"
            // and path "/Volumes/X/a/b.mov" give "/a/b.mov".
            var relativePath = path[mountPoint.Length..];
            var normalizedPath = FileSystemSupport.PathHelper.NormalizedFilePath(relativePath);
            var fileNode = await drive.FileMetadata.TryGetFileNodeByPathAsync(normalizedPath);
            // One path with no file node or no asset id fails the whole request, and no share link
            // is created.
            if (fileNode == null || !fileNode.FileNodeIdentity.TryGetAssetId(out var assetId))
            {
                return BuildExtErrorResponse(message, ErrorCode.AssetNotFound);
            }
            assetIds.Add(assetId!);
        }

        var projectId = drive.Config.ProjectId;
        var accountId = drive.Config.AccountId;
        // The link is scoped by the drive's account and project ids and returns the share id that
        // goes into the URL.
        var shareId = await _frameApiClient.CreateShareLinkAsync(
            new()
            {
                AssetIds = assetIds.ToArray(),
                ProjectAddress = new()
                {
                    AccountId = accountId,
                    ProjectId = projectId,
                },
            }
        );
        var frameWebUrl = _appConfig.FrameWebUrl;
        // For example, web URL W, project P and share S give "W/project/P?share=S".
        var url = $"{frameWebUrl}/project/{projectId}?share={shareId}";

        var responseBody = new GetUrlResponse()
        {
            Url = url
        };
        // The service opens the URL itself through the shell dispatcher before returning it to the
        // extension.
        _shellDispatcher.OpenUrl(responseBody.Url);

        return new IpcMessage
        {
            id = message.id,
            type = "getShareUrlResponse",
            body = ToJsonNode(responseBody),
        };
    }

    /// <summary>
    /// Builds a web URL for a single file or folder, using the same drive lookup and relative-path
    /// steps as the share handler.
    /// </summary>
    private async Task<IpcMessage> HandleGetFrameUrlAsync(IpcMessage message)
    {
        FrameUrlRequest request = JsonConvert.DeserializeObject<FrameUrlRequest>(message.body.ToJsonString(), SerializerSettings);

        var drives = _driveRepository.GetAllDrives();
        if (drives.Length == 0)
        {
            return BuildExtErrorResponse(message, ErrorCode.NoDrivesConfigured);
        }

        if (request?.FilePath == null)
        {
            return BuildExtErrorResponse(message, ErrorCode.InvalidRequest);
        }

        var drive = drives.FirstOrDefault(drive => request.FilePath.IsUnderMountPoint(drive.Volume.MountPoint));
        if (drive == null)
        {
            return BuildExtErrorResponse(message, ErrorCode.PathNotUnderAnyDrive);
        }

        var mountPoint = drive.Volume.MountPoint;
        var relativePath = request.FilePath[mountPoint.Length..];
        var normalizedPath = FileSystemSupport.PathHelper.NormalizedFilePath(relativePath);
        var fileNode = await drive.FileMetadata.TryGetFileNodeByPathAsync(normalizedPath);
        if (fileNode == null || !fileNode.FileNodeIdentity.TryGetAssetId(out var assetId))
        {
            return BuildExtErrorResponse(message, ErrorCode.AssetNotFound);
        }

        var frameWebUrl = _appConfig.FrameWebUrl;
        var projectId = drive.Config.ProjectId;
        var url = $"{frameWebUrl}/project/{projectId}";
        // The drive's root asset maps to the bare project URL. A directory adds "/{assetId}" and a
        // file adds "/view/{assetId}"; for example, project P and file asset A give
        // "W/project/P/view/A".
        if (assetId != drive.Config.RootAssetId)
        {
            url += fileNode.IsDirectory ? "/" + assetId : "/view/" + assetId;
        }

        var responseBody = new GetUrlResponse()
        {
            Url = url
        };
        return new IpcMessage
        {
            id = message.id,
            type = "getFrameUrlResponse",
            body = ToJsonNode(responseBody),
        };
    }

    /// <summary>
    /// Registers each path with the pre-cache orchestrator as a path relative to its own drive, so
    /// one request may span several drives.
    /// </summary>
    private async Task<IpcMessage> HandleAddPreCachePathsAsync(IpcMessage message)
    {
        PreCachePathsRequest request = JsonConvert.DeserializeObject<PreCachePathsRequest>(message.body.ToJsonString(), SerializerSettings);

        var drives = _driveRepository.GetAllDrives();
        if (drives.Length == 0)
        {
            return BuildExtErrorResponse(message, ErrorCode.NoDrivesConfigured);
        }

        if (request?.Paths == null)
        {
            return BuildExtErrorResponse(message, ErrorCode.InvalidRequest);
        }

        foreach (var path in request.Paths)
        {
            var drive = drives.FirstOrDefault(drive => path.IsUnderMountPoint(drive.Volume.MountPoint));
            if (drive == null)
            {
                return BuildExtErrorResponse(message, ErrorCode.PathNotUnderAnyDrive);
            }

            var mountPoint = drive.Volume.MountPoint;
            // Unlike the URL handlers, this normalizes the full path first and only then cuts off
            // the mount point. On non-Windows platforms a '/' is prepended to the normalized
            // result before the comparison.
            var normPath = PlatformSupport.Instance.IsWindows ? FileSystemSupport.PathHelper.NormalizedFilePath(path) : '/' + FileSystemSupport.PathHelper.NormalizedFilePath(path);
            
            // Containment is checked again on the normalized form. If normalization moved the path
            // out from under the mount point, the request fails with RelativePathResolutionFailed.
            if (!normPath.TryGetRelativePathFrom(mountPoint, out var normRelativePath))
            {
                return BuildExtErrorResponse(message, ErrorCode.RelativePathResolutionFailed);
            }

            // Paths are handled in order, so if a later path fails, the earlier ones are already
            // added when the error is returned.
            await _preCacheOrchestrator.TryAddAsync(normRelativePath);
        }

        return new IpcMessage()
        {
            id = message.id,
            type = "booleanResponse",
            body = SimpleOkResponse,
        };
    }

    /// <summary>
    /// Mirrors the add handler step for step, but calls TryRemoveAsync for each relative path.
    /// </summary>
    private async Task<IpcMessage> HandleRemovePreCachePathsAsync(IpcMessage message)
    {
        PreCachePathsRequest request = JsonConvert.DeserializeObject<PreCachePathsRequest>(message.body.ToJsonString(), SerializerSettings);

        var drives = _driveRepository.GetAllDrives();
        if (drives.Length == 0)
        {
            return BuildExtErrorResponse(message, ErrorCode.NoDrivesConfigured);
        }

        if (request?.Paths == null)
        {
            return BuildExtErrorResponse(message, ErrorCode.InvalidRequest);
        }

        foreach (var path in request.Paths)
        {
            var drive = drives.FirstOrDefault(drive => path.IsUnderMountPoint(drive.Volume.MountPoint));
            if (drive == null)
            {
                return BuildExtErrorResponse(message, ErrorCode.PathNotUnderAnyDrive);
            }

            var mountPoint = drive.Volume.MountPoint;
            var normPath = PlatformSupport.Instance.IsWindows ? FileSystemSupport.PathHelper.NormalizedFilePath(path) : '/' + FileSystemSupport.PathHelper.NormalizedFilePath(path);
            if (!normPath.TryGetRelativePathFrom(mountPoint, out var normRelativePath))
            {
                return BuildExtErrorResponse(message, ErrorCode.RelativePathResolutionFailed);
            }

            await _preCacheOrchestrator.TryRemoveAsync(normRelativePath);
        }

        return new IpcMessage()
        {
            id = message.id,
            type = "booleanResponse",
            body = SimpleOkResponse,
        };
    }

    private async Task<IpcMessage> HandleGetPreCacheStatusAsync(IpcMessage message)
    {
        // A null from the repository is treated as a failed read and reported as
        // PreCacheStatusFailed.
        if (await _preCacheEntryRepository.TryGetAllAsync() is not { } preCachePathsRaw)
        {
            return BuildExtErrorResponse(message, ErrorCode.PreCacheStatusFailed);
        }

        var preCachePathStatuses = preCachePathsRaw.Select(ToPreCacheEntryStatus).ToList();
        return new IpcMessage
        {
            id = message.id,
            type = "getPreCacheStatusResponse",
            body = ToJsonNode(new PreCacheStatusResponse { Entries = preCachePathStatuses }),
        };
        
        // Asks the L1 cache utilization how much of the path is on disk and reports that value as
        // DownloadPercentage.
        PreCacheEntryStatus ToPreCacheEntryStatus(string path)
        {            
            _cacheUtilization.TryGetPreCachePercentOnDisk(path, out var isResolutionComplete, out var percentOnDisk);
            return new PreCacheEntryStatus
            {
                Path = path,
                DownloadPercentage = percentOnDisk
            };
        }
    }
}
