/*
 * Declares storage for upload intents keyed by file node id: synchronous create and delete, async
 * read of intents at given paths, and async deletion of all intents.
 */
#nullable enable
namespace FileSystemDataGateway.ResumableUploads;

public interface IUploadIntentRepository
{
    void CreateIntent(string fileNodeId, string pathWhenOpened);
    void DeleteIntent(string fileNodeId);
    Task<List<UploadIntent>> ReadAllIntentsAsync(IReadOnlyCollection<string> intentPaths, CancellationToken token);
    Task DeleteAllIntentsAsync(CancellationToken token);
}
