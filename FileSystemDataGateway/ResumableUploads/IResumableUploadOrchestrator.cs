/*
 * Declares async discovery over ResumableUploadFiles, resumption of all uploads, and cancellation
 * with manifest deletion, plus read-only progress state given as a byte count and a resuming flag.
 */
#nullable enable
namespace FileSystemDataGateway.ResumableUploads;

public interface IResumableUploadOrchestrator
{
    Task DiscoverAsync(ResumableUploadFiles files, CancellationToken token);
    Task ResumeAllAsync(CancellationToken token);
    long ResumingBytes { get; }
    bool IsResuming { get; }
    Task CancelAndDeleteManifestsAsync();
}
