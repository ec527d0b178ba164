/*
 * Declares a disposable writer with internal members: enqueue a manifest spec, delete by file node
 * id, and stop and await completion.
 */
#nullable enable
using FileSystemDataGateway.ResumableUploads;

namespace FileSystemDataGateway.ResumableUploads;

public interface IResumableUploadManifestWriter : IDisposable
{
    internal void Enqueue(ResumeManifestSpec spec);
    internal void DeleteManifest(string fileNodeId);
    internal Task StopAndWaitAsync();
}
