/*
 * Defines a fixed set of error types, each wrapping one ErrorCode. The private constructor makes
 * the static instances the only ones, so comparing by reference compares by type. ToString gives
 * the enum member name, for example "CreateError". ProxyAuthError wraps ErrorCode.ProxyAuthFailed,
 * so its field name and its text differ.
 */
namespace FileSystemDataGateway.Errors;

public sealed class FileSystemErrorType
{
    public ErrorCode ErrorCode { get; }
    
    private FileSystemErrorType(ErrorCode code)
    {
        ErrorCode = code;
    }

    public override string ToString()
    {
        return ErrorCode.ToString();
    }

    public static readonly FileSystemErrorType CreateError = new (ErrorCode.CreateError);
    public static readonly FileSystemErrorType CreateErrorInvalidPath = new (ErrorCode.CreateErrorInvalidPath);
    public static readonly FileSystemErrorType UploadError = new (ErrorCode.UploadError);
    public static readonly FileSystemErrorType RenameError = new (ErrorCode.RenameError);
    public static readonly FileSystemErrorType RenameErrorInvalidPath = new (ErrorCode.RenameErrorInvalidPath);
    public static readonly FileSystemErrorType DeleteError = new (ErrorCode.DeleteError);
    public static readonly FileSystemErrorType WriteError = new (ErrorCode.WriteError);
    public static readonly FileSystemErrorType ProxyAuthError = new (ErrorCode.ProxyAuthFailed);
    public static readonly FileSystemErrorType AssetDeletedError = new (ErrorCode.AssetDeletedError);
    public static readonly FileSystemErrorType UploadInterrupted = new (ErrorCode.UploadInterrupted);
}
