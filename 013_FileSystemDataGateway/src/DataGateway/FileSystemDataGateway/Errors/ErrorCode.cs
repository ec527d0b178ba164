using System.Reflection;

namespace FileSystemDataGateway.Errors;

public enum ErrorCode
{
    /// <summary>
    /// This indicates that we have NOT tried to write to the server the changes of this FileNode.
    ///
    /// Consumers should not try to read the file from the proxy, as it is a local file, not the actual asset.
    /// The file on disk should not be resolved, since it will cause dangling FileNodeVersions, and duplicate attempts to create the asset at the server.
    ///
    /// However, the file will remain on the disk, but be considered deleted to the application.
    /// This is weird, since it should not have been considered to be there in the first place.
    /// </summary>
    [Reason("create_error")]
    CreateError,
    [Reason("create_error")]
    CreateErrorInvalidPath,

    /// <summary>
    /// The file is partially written to the server. Consumers should read it through the proxy, since it's possibly been updated remotely.
    /// The file will be available for manual recovery, and modification, but changes will not be synchronized.
    ///
    /// A new version of the file should be available at the server, as repaired as DataGateway could.
    /// Consumers should consider UpdateFile being called at this file, if the error is raised.
    /// DataGateway's version matches the actual file.
    /// </summary>
    [Reason("upload_error")] 
    UploadError,
    
    /// <summary>
    ///  When the user has renamed the file, a bit too quickly for it to become valid, this might occur.
    /// </summary>
    [Reason("rename_error")]
    RenameError,
    [Reason("rename_error")]
    RenameErrorInvalidPath,
    
    [Reason("could_not_delete")]
    UploadInterrupted, // Might be “interrupted” for several reasons..
    [Reason("could_not_delete")]
    DeleteError,
    [Reason("write_error")]
    WriteError,
    
    
    [Reason("proxy_auth_failed")]
    ProxyAuthFailed,
    [Reason("asset_was_deleted")]
    AssetDeletedError
}

public static class ErrorCodeExtensions
{
    public static string Reason(this ErrorCode code)
    {
        var member = typeof(ErrorCode).GetField(code.ToString());
        var attribute = member?.GetCustomAttribute<ReasonAttribute>();
        return attribute?.Reason ?? "unknown_error";
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class ReasonAttribute(string reason) : Attribute
{
    public string Reason { get; } = reason;
}
