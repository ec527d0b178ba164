namespace FileSystemDataGateway.Metadata;

/// <summary>
///     Tracks in-flight uploads and cancels them during drive shutdown.
/// </summary>
public interface IUploadCancellationCleaner
{
    /// <summary>
    /// A tracked identity stays tracked until Untrack removes it.
    /// </summary>
    void Track(IFileNodeIdentity identity);

    void Untrack(IFileNodeIdentity identity);

    Task CleanUpAsync(CancellationToken token);
}
