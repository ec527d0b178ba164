namespace FileSystemDataGateway.Errors;

/// <summary>
/// Each region starts at an explicit base, and members without a value take the previous value plus
/// one. For example, OsVersionUnsupported is 1002 and DriveLetterInUse is 1004. DriveNotFound and
/// InvalidDriveName are explicit, so their declaration order does not affect their numbers.
/// </summary>
public enum ErrorCode
{
    #region Mount Errors

    /// <summary>
    ///     The file system failed to mount for an unspecified reason.
    /// </summary>
    [Reason("mount_failed")] MountFailed = 1001,

    /// <summary>
    ///     The operating system version is not supported by the driver.
    /// </summary>
    [Reason("os_version_unsupported")] OsVersionUnsupported,

    /// <summary>
    ///     The drive letter provided is not valid (A-Z).
    /// </summary>
    [Reason("invalid_drive_letter")] InvalidDriveLetter,

    /// <summary>
    ///     The drive letter provided is already in use.
    /// </summary>
    [Reason("drive_letter_in_use")] DriveLetterInUse,

    /// <summary>
    ///     The drive name provided is not valid (Only valid on Mac).
    /// </summary>
    [Reason("invalid_drive_name")] InvalidDriveName = 1006,

    /// <summary>
    ///     The drive with the specified id was not found.
    /// </summary>
    [Reason("drive_not_found")] DriveNotFound = 1005,

    /// <summary>
    ///     No drives are configured.
    /// </summary>
    [Reason("no_drives_configured")] NoDrivesConfigured = 1007,

    #endregion

    #region Auth Errors

    /// <summary>
    ///     The user lacks authorization to mount the drive.
    /// </summary>
    [Reason("not_authorized")] NotAuthorized = 2001,

    /// <summary>
    /// Has no explicit value, so it is 2002, one past NotAuthorized. Inserting a member above it
    /// would change its number.
    /// </summary>
    [Reason("set_auth_session_failed")] SetAuthSessionFailed,

    #endregion

    #region Driver Errors

    /// <summary>
    /// Driver errors carry explicit values from 3001 onward, so each keeps its number regardless of
    /// position.
    /// </summary>
    [Reason("create_error")] CreateError = 3001,

    [Reason("upload_error")] UploadError = 3002,

    [Reason("rename_error")] RenameError = 3003,

    [Reason("delete_error")] DeleteError = 3004,

    [Reason("write_error")] WriteError = 3005,

    [Reason("create_error_invalid_path")] CreateErrorInvalidPath = 3006,

    [Reason("rename_error_invalid_path")] RenameErrorInvalidPath = 3007,

    [Reason("cache_asset_deleted_error")] AssetDeletedError = 3008,

    /// <summary>
    ///     An in-flight asset upload was cancelled by a shutdown/drive-deactivation request
    ///     before it completed. The pending operation is preserved for replay on the next
    ///     mount, so this is a transient, recoverable condition (distinct from a genuine
    ///     <see cref="UploadError" />).
    /// </summary>
    [Reason("upload_interrupted_by_shutdown")] UploadInterrupted = 3009,

    /// <summary>
    ///     A source or destination path is not under any active mounted drive root.
    /// </summary>
    [Reason("path_not_under_any_drive")] PathNotUnderAnyDrive = 3010,

    /// <summary>
    ///     The source and destination paths of the given operation fall under different
    ///     mounted drives, so the operation cannot be performed.
    /// </summary>
    [Reason("paths_span_multiple_drives")] PathsSpanMultipleDrives = 3011,

    /// <summary>
    ///     A path is under a known mount point but its remainder could not be resolved
    ///     to a file node, so it cannot be converted to a relative path.
    /// </summary>
    [Reason("relative_path_resolution_failed")] RelativePathResolutionFailed = 3012,

    /// <summary>
    ///     An asset targeted by a path-based API (e.g. versions, state) does not exist, or
    ///     has been deleted.
    /// </summary>
    [Reason("asset_not_found")] AssetNotFound = 3013,

    #endregion

    #region Proxy Errors

    /// <summary>
    /// The two following proxy members are implicit, giving 4002 and 4003. Inserting a member here
    /// shifts both.
    /// </summary>
    [Reason("proxy_auth_failed")] ProxyAuthFailed = 4001,

    /// <summary>
    ///     The proxy settings could not be applied.
    /// </summary>
    [Reason("set_proxy_settings_failed")] SetProxySettingsFailed,

    /// <summary>
    ///     The proxy settings could not be cleared.
    /// </summary>
    [Reason("clear_proxy_settings_failed")] ClearProxySettingsFailed,

    #endregion

    #region CacheError

    /// <summary>
    ///     The drive cache status could not be retrieved.
    /// </summary>
    [Reason("cache_status_failed")] CacheStatusFailed = 5001,

    /// <summary>
    ///     The drive cache size could not be set.
    /// </summary>
    [Reason("set_cache_size_failed")] SetCacheSizeFailed,

    /// <summary>
    ///     The drive cache location could not be set.
    /// </summary>
    [Reason("set_cache_location_failed")] SetCacheLocationFailed,

    /// <summary>
    ///     Cache failed to get drive status.
    /// </summary>
    [Reason("precache_status_failed")] PreCacheStatusFailed,

    /// <summary>
    ///     Cache failed to pre cache files.
    /// </summary>
    [Reason("add_precache_failed")] AddPreCacheFailed,

    /// <summary>
    ///     Cache failed to remove pre cached files.
    /// </summary>
    [Reason("remove_precache_failed")] RemovePreCacheFailed,

    #endregion

    #region TransferError

    /// <summary>
    ///     The upload limit could not be set.
    /// </summary>
    [Reason("set_upload_limit_failed")] SetUploadLimitFailed = 6001,

    /// <summary>
    ///     The download limit could not be set.
    /// </summary>
    [Reason("set_download_limit_failed")] SetDownloadLimitFailed,

    #endregion

    #region GeneralFileErrors

    /// <summary>
    /// Explicit 7001, the only member of its region.
    /// </summary>
    [Reason("open_file_failed")] OpenFileFailed = 7001,

    #endregion

    #region LifecycleError

    /// <summary>
    ///     The request had invalid parameters.
    /// </summary>
    [Reason("invalid_request")] InvalidRequest = 8001,

    /// <summary>
    ///     An unhandled exception occured.
    /// </summary>
    [Reason("unhandled_exception")] UnhandledException = 8002

    #endregion
}
