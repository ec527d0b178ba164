/*
 * Routes each incoming IPC request to a handler chosen by its type string and sends back a reply
 * that carries the same id. Most handlers parse the JSON body into a request record and call the
 * injected repositories, cache objects or proxy factory. They then turn the result into a
 * camel-cased JSON body, usually of type "booleanResponse". Known failures become an error code
 * inside the handler; anything else escapes to HandleMessage, which turns it into a generic error
 * reply. Mounting and the remount after cancelling uploads both go through MountDrive, which also
 * tells the cache orchestrator that a drive was mounted.
 */
using Auth;
using ConfigurationSupport;
using FileSystemDataGateway;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.PreCache;
using FileSystemSupport;
using FrameApi;
using JsonSupport;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Prelude;

namespace ServiceApi;

/// <summary>
/// Holds no request state of its own: every call works only through the injected collaborators,
/// which hold the session, drives, cache settings and proxy.
/// </summary>
public class MessageHandler : IMessageHandler
{
    /// <summary>
    /// The optional version delegate lets callers replace the operating-system version lookup that
    /// the macOS check in HandleMountAsync uses.
    /// </summary>
    public MessageHandler(IAuthSessionRepository authSessionRepo, IDriveRepository driveRepository, IDriveConfigFactory driveConfigFactory, IL1CacheConfigProvider cacheConfigProvider, IL1CacheUtilization cacheUtilization, IL1CacheOrchestrator l1CacheOrchestrator, AppConfig appConfig, IL1GlobalPreCacheOrchestrator preCacheOrchestrator, IPreCacheEntryRepository preCacheEntryRepository, IAssetPathResolver assetPathResolver, ProxyHttpClientFactory proxyHttpClientFactory, ILogger<MessageHandler> logger, Func<int>? platformMajorVersion = null)
    {
        _authSessionRepo = authSessionRepo;
        _driveRepository = driveRepository;
        _driveConfigFactory = driveConfigFactory;
        _cacheConfigProvider = cacheConfigProvider;
        _cacheUtilization = cacheUtilization;
        _l1CacheOrchestrator = l1CacheOrchestrator;
        _appConfig = appConfig;
        _preCacheOrchestrator = preCacheOrchestrator;
        _preCacheEntryRepository = preCacheEntryRepository;
        _assetPathResolver = assetPathResolver;
        _proxyHttpClientFactory = proxyHttpClientFactory;
        _logger = logger;
        // The default is a lambda, so the OS version is read on each mount attempt rather than
        // once at construction.
        _platformMajorVersion = platformMajorVersion ?? (() => Environment.OSVersion.Version.Major);
    }

    /// <summary>
    /// Entry point for every message. Handler exceptions are caught here and turned into a
    /// booleanResponse error with the request's id, so a caller always gets a reply instead of an
    /// exception.
    /// </summary>
    public async Task<IPC.IpcMessage> HandleMessage(IPC.IpcMessage message)
    {
        try
        {
            return await HandleMessageByType(message);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to handle {Type} message", message.type);
            // A JsonException means the body could not be parsed and maps to InvalidRequest. Every
            // other escaped exception, including the NotImplementedException for an unknown type,
            // maps to UnhandledException.
            return NotOkMessage(message.id, e is JsonException ? ErrorCode.InvalidRequest : ErrorCode.UnhandledException);
        }
    }

    private async Task<IPC.IpcMessage> HandleMessageByType(IPC.IpcMessage message)
    {
        // Only the async arms are awaited inside the switch; sync handlers return directly. "ping"
        // answers OK without touching any state.
        return message.type switch
        {
            "setAuthSession" => HandleSetAuthSession(message),
            "mount" => await HandleMountAsync(message),
            "unmount" => await HandleUnmountAsync(message),
            "getStatus" => HandleGetStatus(message),
            "deleteAuthSession" => await HandleDeleteAuthSessionAsync(message),
            "getErrors" => HandleGetErrors(message),
            "clearErrors" => HandleClearErrors(message),
            "getPreCacheStatus" => await HandleGetPreCacheStatusAsync(message),
            "getCacheStatus" => await HandleGetCacheStatusAsync(message),
            "setDiskCacheSize" => HandleSetDiskCacheSize(message),
            "addPreCachePaths" => await HandleAddPreCachePathsAsync(message),
            "removePreCachePath" => await HandleRemovePreCachePathAsync(message),
            "setDiskCacheLocation" => HandleSetDiskCacheLocation(message),
            "setMaxUploadMegabitsPerSecond" => HandleSetMaxUploadMegabitsPerSecond(message),
            "setMaxDownloadMegabitsPerSecond" => HandleSetMaxDownloadMegabitsPerSecond(message),
            "setProxySettings" => await HandleSetProxySettingsAsync(message),
            "clearProxySettings" => HandleClearProxySettings(message),
            "openFileOrFolder" => await HandleOpenFileOrFolderAsync(message),
            "cancelUploads" => await HandleCancelUploadsAsync(message),
            "ping" => new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse },
            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Replaces the stored session with the one in the body; no existing session is needed first,
    /// unlike mount, unmount and getCacheStatus.
    /// </summary>
    private IPC.IpcMessage HandleSetAuthSession(IPC.IpcMessage message)
    {
        // A missing body is passed on as an empty string rather than null, so any failure comes
        // from Json.Parse and reaches HandleMessage's catch.
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<AuthSessionRecord>(json);
        var authSession = new AuthSession
        {
            AccessToken = request.AccessToken,
            RefreshToken = request.RefreshToken,
            LastRefreshedAtEpochSeconds = (long)request.LastRefreshedAtEpochSeconds,
            ExpiresAtEpochSeconds = (long)request.ExpiresAtEpochSeconds,
            UserId = request.UserId,
        };

        // The session is stored before OnAuthenticated is called, so anything the orchestrator
        // reads from the repository during that call sees the new session.
        _authSessionRepo.SetAuthSession(authSession);
        _l1CacheOrchestrator.OnAuthenticated();

        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    /// <summary>
    /// Camel-case naming shapes every response body; for example DataRemainingToUploadMegabytes
    /// goes out as "dataRemainingToUploadMegabytes" and SizeLimitGB as "sizeLimitGB".
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
    };

    /// <summary>
    /// Serializes with Newtonsoft using the camel-case settings, then re-parses the text into a
    /// System.Text.Json node, because that is the body type IpcMessage carries.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode ToJsonNode(object obj)
    {
        return System.Text.Json.Nodes.JsonNode.Parse(JsonConvert.SerializeObject(obj, SerializerSettings))!;
    }

    /// <summary>
    /// Built once when the type is first used and reused as the body of every successful boolean
    /// reply.
    /// </summary>
    private static readonly System.Text.Json.Nodes.JsonNode SimpleOkResponse = ToJsonNode(new OkResponse());

    /// <summary>
    /// The reply type is always "booleanResponse", whatever the request type was. Handlers that
    /// must keep their own reply type use NotOkBody instead.
    /// </summary>
    private static IPC.IpcMessage NotOkMessage(string messageId, ErrorCode code)
    {
        return new IPC.IpcMessage { id = messageId, type = "booleanResponse", body = NotOkBody(code) };
    }

    private static System.Text.Json.Nodes.JsonNode NotOkBody(ErrorCode code)
    {
        // Code carries the numeric enum value, and Reason carries the text that the ErrorCode
        // extension provides for it.
        return ToJsonNode(new ErrorResponse { Code = (int)code, Reason = code.Reason() });
    }

    /// <summary>
    /// The checks run in a fixed order: session, OS version, drive letter, then the mount itself.
    /// So an unauthorized caller gets NotAuthorized even when other inputs are also bad.
    /// </summary>
    private async Task<IPC.IpcMessage> HandleMountAsync(IPC.IpcMessage message)
    {
        try
        {
            // Only the exception matters here; the returned session is thrown away.
            await _authSessionRepo.GetAuthSessionAsync();
        }
        catch (NotAuthorizedException)
        {
            _logger.LogInformation("Mount failed, not authorized");
            return NotOkMessage(message.id, ErrorCode.NotAuthorized);
        }

        // Short-circuit evaluation means the version delegate runs only on macOS. Major version 12
        // or lower is rejected, while 13 passes.
        if (PlatformSupport.Instance.IsMacOs && _platformMajorVersion() <= 12)
        {
            _logger.LogInformation("Mount failed, MacOS version too old");
            return NotOkMessage(message.id, ErrorCode.OsVersionUnsupported);
        }

        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<MountMessageBody>(json);

        // The letter is upper-cased before it is checked, so "d" becomes "D" and is accepted. "DE"
        // fails the length test and "1" fails the range test. A null letter skips validation and
        // is passed to MountDrive as null.
        var mountPointDriveLetter = request.MountPointDriveLetter?.ToUpper();
        if (mountPointDriveLetter != null && (mountPointDriveLetter.Length != 1 || mountPointDriveLetter[0] is < 'A' or > 'Z'))
        {
            _logger.LogError("Invalid drive letter");
            return NotOkMessage(message.id, ErrorCode.InvalidDriveLetter);
        }

        try
        {
            // Comparing with true turns a missing (null) compatibility flag into false. Upload
            // resume starts only after the mount has returned a drive.
            var drive = await MountDrive(request.AccountId, request.ProjectId, mountPointDriveLetter, request.IsWindowsCompatabilityRequested == true);
            drive.StartUploadResume();
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
        }
        catch (ProxyAuthenticationException)
        {
            // The specific catches come before the general one. Removing them would report proxy
            // and name problems as MountFailed. Parse errors from earlier in the method are
            // outside this try and reach HandleMessage.
            _logger.LogError("Mount failed, proxy authentication required");
            return NotOkMessage(message.id, ErrorCode.ProxyAuthFailed);
        }
        catch (InvalidDriveNameException)
        {
            _logger.LogError("Mount failed, invalid drive name");
            return NotOkMessage(message.id, ErrorCode.InvalidDriveName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to mount drive");
            return NotOkMessage(message.id, ErrorCode.MountFailed);
        }
    }

    /// <summary>
    /// Needs a valid session. The drive is deactivated by account and project id, and OK is
    /// returned once that call completes without throwing.
    /// </summary>
    private async Task<IPC.IpcMessage> HandleUnmountAsync(IPC.IpcMessage message)
    {
        try
        {
            await _authSessionRepo.GetAuthSessionAsync();
        }
        catch (NotAuthorizedException)
        {
            _logger.LogInformation("Unmount failed, not authorized");
            return NotOkMessage(message.id, ErrorCode.NotAuthorized);
        }

        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<DriveMessageBody>(json);

        await _driveRepository.DeactivateDriveAsync(request.AccountId, request.ProjectId);

        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    /// <summary>
    /// Reports the drive's state under "getStatusResponse". A missing drive is reported as
    /// "unmounted", with no mount point or upload figures set.
    /// </summary>
    private IPC.IpcMessage HandleGetStatus(IPC.IpcMessage message)
    {
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<DriveMessageBody>(json);

        object response;
        try
        {
            var drive = _driveRepository.GetDrive(request.AccountId, request.ProjectId);
            if (drive is null)
            {
                response = new GetStatusResponse { Status = "unmounted" };
            }
            else
            {
                var statusCheck = drive.FileSystemStatusCheck.GetStatus();
                response = new GetStatusResponse
                {
                    MountPoint = drive.Volume.MountPoint,
                    Status = drive.Volume.Status.ToString().ToLowerInvariant(),
                    UploadStatus = statusCheck.UploadStatus.ToString().ToLowerInvariant(),
                    DataRemainingToUploadMegabytes = statusCheck.DataRemainingToUploadMegabytes,
                };
            }
        }
        catch (Exception e)
        {
            // Any exception from the lookup or status check is logged by message only and reported
            // as DriveNotFound, still under the getStatusResponse type.
            _logger.LogError(e.Message);
            response = new ErrorResponse { Code = (int)ErrorCode.DriveNotFound, Reason = ErrorCode.DriveNotFound.Reason() };
        }

        var node = ToJsonNode(response);
        return new IPC.IpcMessage { id = message.id, type = "getStatusResponse", body = node };
    }

    /// <summary>
    /// Needs no session check. The session is deleted first, then every drive is deactivated, then
    /// the cache orchestrator is told. If an earlier step throws, the later steps do not run.
    /// </summary>
    private async Task<IPC.IpcMessage> HandleDeleteAuthSessionAsync(IPC.IpcMessage message)
    {
        await _authSessionRepo.DeleteAuthSessionAsync();
        await _driveRepository.DeactivateAllDrivesAsync();
        _l1CacheOrchestrator.OnDeauthenticated();

        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    private IPC.IpcMessage HandleGetErrors(IPC.IpcMessage message)
    {
        // Maps one stored error to its reply form, giving the numeric code, its reason text and
        // the time in Unix milliseconds.
        static ErrorDetails PresentError(FileSystemError err) => new()
        {
            Type = err.Type.ToString(),
            Code = (int)err.Type.ErrorCode,
            Reason = err.Type.ErrorCode.Reason(),
            Path = err.Path,
            DateEpochMs = err.Date.ToUnixTimeMilliseconds(),
        };

        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<DriveMessageBody>(json);

        // Unlike HandleGetStatus there is no try here, so a lookup exception reaches HandleMessage
        // and yields UnhandledException.
        var drive = _driveRepository.GetDrive(request.AccountId, request.ProjectId);

        object resultObj;
        if (drive is null)
        {
            resultObj = new ErrorResponse { Code = (int)ErrorCode.DriveNotFound, Reason = ErrorCode.DriveNotFound.Reason() };
        }
        else
        {
            // A drive with no errors yields an empty Errors array, not an error reply.
            resultObj = new GetErrorsResponse { Errors = [.. drive.FileSystemStatusCheck.GetErrors().Select(PresentError)] };
        }
        var resultBody = ToJsonNode(resultObj);
        return new IPC.IpcMessage { id = message.id, type = "getErrorsResponse", body = resultBody };
    }

    /// <summary>
    /// The drive identity sits under a nested Drive object in this request. The cutoff is in epoch
    /// milliseconds, the same unit GetErrors reports as dateEpochMs, so a client can send a
    /// reported date back.
    /// </summary>
    private IPC.IpcMessage HandleClearErrors(IPC.IpcMessage message)
    {
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<ClearErrorMessageBody>(json);

        var drive = _driveRepository.GetDrive(request.Drive.AccountId, request.Drive.ProjectId);
        if (drive is null)
        {
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = NotOkBody(ErrorCode.DriveNotFound) };
        }

        drive.FileSystemStatusCheck.ClearErrors(request.BeforeEpochMillis);

        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    private async Task<IPC.IpcMessage> HandleGetPreCacheStatusAsync(IPC.IpcMessage message)
    {
        // A null result marks a failed read and is reported as PreCacheStatusFailed. An empty
        // collection instead yields an empty Entries list.
        var pathsMaybe = await _preCacheEntryRepository.TryGetAllAsync();
        if (pathsMaybe is not { } paths)
        {
            return new IPC.IpcMessage { id = message.id, type = "getPreCacheStatusResponse", body = NotOkBody(ErrorCode.PreCacheStatusFailed) };
        }

        PreCacheEntryStatus PreCacheStatusFactory(string path)
        {
            // The Try result is thrown away, so each path is always listed, with whatever
            // percentage the out parameter holds.
            _ = _cacheUtilization.TryGetPreCachePercentOnDisk(path, out _, out var percentOnDisk);
            return new PreCacheEntryStatus
            {
                Path = path,
                DownloadPercentage = percentOnDisk,
            };
        }
        var status = paths.Select(PreCacheStatusFactory).ToList();
        var body = ToJsonNode(new GetPreCacheStatusResponse { Entries = status });
        return new IPC.IpcMessage { id = message.id, type = "getPreCacheStatusResponse", body = body };
    }

    /// <summary>
    /// Needs a valid session. Failures keep the "getCacheStatusResponse" type and only the body
    /// carries the error.
    /// </summary>
    private async Task<IPC.IpcMessage> HandleGetCacheStatusAsync(IPC.IpcMessage message)
    {
        try
        {
            _ = await _authSessionRepo.GetAuthSessionAsync();
        }
        catch (NotAuthorizedException)
        {
            _logger.LogInformation("Get cache status failed, not authorized");
            return new IPC.IpcMessage { id = message.id, type = "getCacheStatusResponse", body = NotOkBody(ErrorCode.NotAuthorized) };
        }

        // May create the size limit when none exists yet. The nullable out value is read with
        // .Value only after a true result.
        if (!_cacheConfigProvider.TryGetOrCreateMaxDiskUsageBytes(out var maxDiskUsageBytes))
        {
            return new IPC.IpcMessage { id = message.id, type = "getCacheStatusResponse", body = NotOkBody(ErrorCode.CacheStatusFailed) };
        }

        var maxDiskUsageGb = ByteSize.ToGigaBytes(maxDiskUsageBytes.Value);
        // Casting to double before dividing keeps fractional gigabytes, so one and a half
        // gigabytes of usage is reported as 1.5 rather than being cut to 1.
        var currentOnDemandUsageGb = (double)_cacheUtilization.CurrentOnDemandUsageBytes() / ByteSize.OneGigaByte;
        var currentPreCacheUsageGb = (double)_cacheUtilization.CurrentPreCacheUsageBytes() / ByteSize.OneGigaByte;
        // Free space is the limit minus both kinds of usage; for example a 50 GB limit with 12.5
        // on-demand and 7.5 pre-cache gives 30. Usage above the limit gives a negative number.
        var freeSpaceGb = maxDiskUsageGb - (currentOnDemandUsageGb + currentPreCacheUsageGb);

        var response = new GetCacheStatusResponse
        {
            Path = _cacheConfigProvider.DiskCacheLocation,
            SizeLimitGB = maxDiskUsageGb,
            OnDemandUsageGB = currentOnDemandUsageGb,
            PreCacheUsageGB = currentPreCacheUsageGb,
            FreeSpaceGB = freeSpaceGb,
        };

        var body = ToJsonNode(response);
        return new IPC.IpcMessage { id = message.id, type = "getCacheStatusResponse", body = body };
    }

    private IPC.IpcMessage HandleSetDiskCacheSize(IPC.IpcMessage message)
    {
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<SetDiskCacheSizeMessageBody>(json);

        // Every result other than Success becomes the single SetCacheSizeFailed code, so the
        // client cannot tell one failure reason from another.
        var result = _cacheConfigProvider.TryUpdateSize(request.SizeGB);
        var isOk = result == IL1CacheConfigProvider.TryUpdateSizeResult.Success;
        return new IPC.IpcMessage
        {
            id = message.id,
            type = "booleanResponse",
            body = isOk ? SimpleOkResponse : NotOkBody(ErrorCode.SetCacheSizeFailed),
        };
    }

    private async Task<IPC.IpcMessage> HandleAddPreCachePathsAsync(IPC.IpcMessage message)
    {
        // The body is dereferenced without a null check, so a missing body throws here and
        // HandleMessage reports UnhandledException rather than InvalidRequest.
        var bodyJson = message.body!.ToJsonString();
        var request = Json.Parse<AddPreCacheMessageBody>(bodyJson);
        // Paths are added one at a time, and the loop stops at the first failure. Paths added
        // before that failure stay registered even though the reply is an error.
        foreach (var relativePath in request.Paths)
        {
            var normalizedRelativePath = PathHelper.NormalizedFilePath(relativePath);
            // The key is the normalized relative path with a leading slash added.
            // HandleRemovePreCachePathAsync builds it the same way, so both address the same
            // entry.
            var key = "/" + normalizedRelativePath;
            var preCacheEntrySuccess = await _preCacheOrchestrator.TryAddAsync(key);
            if (!preCacheEntrySuccess)
            {
                _logger.LogError("Failed to add pre cache entry: \"{Path}\"", relativePath);
                return NotOkMessage(message.id, ErrorCode.AddPreCacheFailed);
            }
        }
        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    private async Task<IPC.IpcMessage> HandleRemovePreCachePathAsync(IPC.IpcMessage message)
    {
        var bodyJson = message.body!.ToJsonString();
        // The request takes the form of a single entry with a Path, not a list, so only one path
        // is removed per message.
        var request = Json.Parse<PreCacheEntry>(bodyJson);
        var relativePath = request.Path;
        var normalizedRelativePath = PathHelper.NormalizedFilePath(relativePath);
        var key = "/" + normalizedRelativePath;
        var preCacheEntrySuccess = await _preCacheOrchestrator.TryRemoveAsync(key);
        if (!preCacheEntrySuccess)
        {
            _logger.LogError("Failed to remove pre cache entry: \"{Path}\"", relativePath);
            return NotOkMessage(message.id, ErrorCode.RemovePreCacheFailed);
        }
        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    private IPC.IpcMessage HandleSetDiskCacheLocation(IPC.IpcMessage message)
    {
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<SetDiskCacheLocationMessageBody>(json);

        // Every current mount point is passed to TryUpdateLocation as a drive to avoid when the
        // cache location is checked.
        var mountedDrivesToAvoid = _driveRepository.GetAllMountPoints();

        var result = _cacheConfigProvider.TryUpdateLocation(request.Path, mountedDrivesToAvoid);
        var isOk = result == IL1CacheConfigProvider.TryUpdateLocationResult.Success;
        return new IPC.IpcMessage
        {
            id = message.id,
            type = "booleanResponse",
            body = isOk ? SimpleOkResponse : NotOkBody(ErrorCode.SetCacheLocationFailed),
        };
    }

    private IPC.IpcMessage HandleSetMaxUploadMegabitsPerSecond(IPC.IpcMessage message)
    {
        try
        {
            var json = message.body?.ToJsonString() ?? "";
            var request = Json.Parse<SetMaxUploadMegabitsPerSecondMessageBody>(json);
            // The value returned by TrySetConfigValue is ignored, so OK is sent whenever no
            // exception is thrown. The bare catch also catches parse errors, so malformed JSON
            // yields SetUploadLimitFailed rather than InvalidRequest.
            _appConfig.TrySetConfigValue(ConfigurationSupport.Settings.MaxUploadMegabitsPerSecond, request.LimitMbps);
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
        }
        catch
        {
            return NotOkMessage(message.id, ErrorCode.SetUploadLimitFailed);
        }
    }

    private IPC.IpcMessage HandleSetMaxDownloadMegabitsPerSecond(IPC.IpcMessage message)
    {
        try
        {
            var json = message.body?.ToJsonString() ?? "";
            var request = Json.Parse<SetMaxDownloadMegabitsPerSecondMessageBody>(json);
            // Same pattern as the upload limit, with its own setting key and error code.
            _appConfig.TrySetConfigValue(ConfigurationSupport.Settings.MaxDownloadMegabitsPerSecond, request.LimitMbps);
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
        }
        catch
        {
            return NotOkMessage(message.id, ErrorCode.SetDownloadLimitFailed);
        }
    }

    private async Task<IPC.IpcMessage> HandleSetProxySettingsAsync(IPC.IpcMessage message)
    {
        try
        {
            var bodyJson = message.body!.ToJsonString();
            var request = Json.Parse<SetProxySettingsMessageBody>(bodyJson);
            // The URL and optional credentials go straight to the factory. Any exception,
            // including a missing body or a parse error, becomes SetProxySettingsFailed.
            await _proxyHttpClientFactory.SetProxyAsync(request.Url, request.Username, request.Password);
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
        }
        catch
        {
            return NotOkMessage(message.id, ErrorCode.SetProxySettingsFailed);
        }
    }

    private IPC.IpcMessage HandleClearProxySettings(IPC.IpcMessage message)
    {
        try
        {
            // Needs no body. Any exception from the factory becomes ClearProxySettingsFailed.
            _proxyHttpClientFactory.ClearProxy();
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
        }
        catch
        {
            return NotOkMessage(message.id, ErrorCode.ClearProxySettingsFailed);
        }
    }

    private async Task<IPC.IpcMessage> HandleOpenFileOrFolderAsync(IPC.IpcMessage message)
    {
        try
        {
            var json = message.body?.ToJsonString() ?? "";
            var request = Json.Parse<OpenFileOrFolderMessageBody>(json);
            // Resolves an asset id within one account and project to a path. A null result and any
            // exception both give OpenFileFailed as a booleanResponse, while success uses
            // "openFileOrFolderResponse".
            var assetPath = await _assetPathResolver.GetPathForAssetAsync(request.Drive.AccountId, request.Drive.ProjectId, request.AssetId);
            if (assetPath is null)
            {
                return NotOkMessage(message.id, ErrorCode.OpenFileFailed);
            }

            var response = new OpenFileOrFolderResponse { Path = assetPath };
            return new IPC.IpcMessage
            {
                id = message.id,
                type = "openFileOrFolderResponse",
                body = ToJsonNode(response),
            };
        }
        catch
        {
            return NotOkMessage(message.id, ErrorCode.OpenFileFailed);
        }
    }

    /// <summary>
    /// Tears down a drive's pending uploads and mounts it again using the letter and compatibility
    /// setting taken from the old drive's config.
    /// </summary>
    private async Task<IPC.IpcMessage> HandleCancelUploadsAsync(IPC.IpcMessage message)
    {
        var json = message.body?.ToJsonString() ?? "";
        var request = Json.Parse<DriveMessageBody>(json);

        var drive = _driveRepository.GetDrive(request.AccountId, request.ProjectId);
        if (drive is null)
        {
            // Builds the same body that NotOkBody(ErrorCode.DriveNotFound) would build.
            return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = ToJsonNode(new ErrorResponse { Code = (int)ErrorCode.DriveNotFound, Reason = ErrorCode.DriveNotFound.Reason() }) };
        }

        // Errors are suppressed before any teardown step runs.
        drive.FileSystemStatusCheck.SuppressErrors();
        await drive.CancelResumableUploadsAsync();

        // The old drive object is still used after deactivation, to clean stale assets, delete the
        // pending-operations state file and drop upload intents before the remount.
        await _driveRepository.DeactivateDriveAsync(request.AccountId, request.ProjectId);
        await drive.CleanUpStaleFrameAssetsAsync(CancellationToken.None);
        drive.FileSystemStatusCheck.DeletePendingOpsStateFile();
        await drive.UploadIntentRepository.DeleteAllIntentsAsync(CancellationToken.None);
        // Unlike HandleMountAsync, this checks no session and does not call StartUploadResume on
        // the new drive. If any earlier step throws, the remount is skipped and HandleMessage
        // replies UnhandledException.
        await MountDrive(request.AccountId, request.ProjectId, drive.Config.MountPointLetter, drive.Config.IsWindowsCompatabilityEnabled);
        return new IPC.IpcMessage { id = message.id, type = "booleanResponse", body = SimpleOkResponse };
    }

    private async Task<IDrive> MountDrive(string accountId, string projectId, string driveLetter, bool isWindowsCompatabilityRequested)
    {
        // The factory builds the config from the account, project and compatibility request. The
        // drive letter is then set on a copy made with the record's with expression, which may
        // hold a null letter.
        var config = await _driveConfigFactory.GetDriveConfigAsync(
            accountId: accountId,
            projectId: projectId,
            requestsWindowsCompatability: isWindowsCompatabilityRequested);

        var mountedDrive = await _driveRepository.MountDriveAsync(config with { MountPointLetter = driveLetter });
        // The orchestrator is told only after the repository mount succeeds; if MountDriveAsync
        // throws, it is not told.
        _l1CacheOrchestrator.OnDriveMounted();
        return mountedDrive;
    }

    private readonly IAuthSessionRepository _authSessionRepo;
    private readonly IDriveRepository _driveRepository;
    private readonly IDriveConfigFactory _driveConfigFactory;
    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly IL1CacheUtilization _cacheUtilization;
    private readonly IL1CacheOrchestrator _l1CacheOrchestrator;
    private readonly AppConfig _appConfig;
    private readonly IL1GlobalPreCacheOrchestrator _preCacheOrchestrator;
    private readonly IPreCacheEntryRepository _preCacheEntryRepository;
    private readonly IAssetPathResolver _assetPathResolver;
    private readonly ProxyHttpClientFactory _proxyHttpClientFactory;
    private readonly ILogger<MessageHandler> _logger;
    /// <summary>
    /// Returns the OS major version on demand; it is set to the injected delegate or to the
    /// Environment default in the constructor.
    /// </summary>
    private readonly Func<int> _platformMajorVersion;
}
