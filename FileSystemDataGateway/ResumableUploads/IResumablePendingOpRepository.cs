/*
 * Declares an async-disposable store of pending-op manifests. Writes and deletes are enqueued
 * synchronously, reads and bulk deletion are async and cancellable, and a flag reports whether
 * manifest writes are queued.
 */
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FileSystemDataGateway.ResumableUploads;

public interface IResumablePendingOpRepository : IAsyncDisposable
{
    /// <summary>
    /// Each manifest is enqueued together with the set of file node identities it references.
    /// </summary>
    void Enqueue(IResumablePendingOpManifest manifest, IReadOnlySet<IFileNodeIdentity> referencedIdentities);
    void EnqueueDelete(string id);
    Task<IReadOnlyList<IResumablePendingOpManifest>> FindAllAsync(CancellationToken token);
    Task DeleteAllAsync(CancellationToken token);
    bool HasManifestWritesEnqueued { get; }
}
