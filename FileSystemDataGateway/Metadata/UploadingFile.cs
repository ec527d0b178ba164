/*
 * Identity of a file whose asset is still being created; it carries the asset id and content type
 * once they are known. SetAssetUploadDetails fills both the field read by the Try methods and the
 * task awaited by the Wait methods, while SetAssetCreateException faults only the task.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// The result of creating a file asset, set once on an UploadingFile.
/// </summary>
public record AssetUploadDetails
{ 
    public required string AssetId { get; init; }
    public required string ContentType { get; init; }
}

public sealed class UploadingFile : IFileNodeIdentity
{
    public string FileNodeId { get; }
    
    private AssetUploadDetails? _assetUploadDetails;
    private readonly TaskCompletionSource<AssetUploadDetails> _assetUploadDetailsCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public UploadingFile(string fileNodeId)
    {
        FileNodeId = fileNodeId;
    }

    public bool TryGetAssetId([NotNullWhen(true)] out string? assetId)
    {
        // The asset id is read from the upload details, so it becomes available at the same moment
        // as the content type.
        var got = TryGetAssetUploadDetails(out var assetUploadDetails);
        assetId = assetUploadDetails?.AssetId;
        return got;
    }
    
    /// <summary>
    /// If the asset create failed, awaiting rethrows the exception passed to
    /// SetAssetCreateException.
    /// </summary>
    public async Task<string> WaitForAssetId(CancellationToken token = default) => 
        (await WaitForAssetUploadDetails(token)).AssetId;

    public bool TryGetAssetUploadDetails([NotNullWhen(true)] out AssetUploadDetails? assetUploadDetails)
    {
        assetUploadDetails = _assetUploadDetails;
        return assetUploadDetails != null;
    }
    
    public Task<AssetUploadDetails> WaitForAssetUploadDetails(CancellationToken token = default) => 
        _assetUploadDetailsCompletionSource.Task.WaitAsync(token);

    /// <summary>
    /// Synchronized locks on this instance, so the check and set here cannot interleave with
    /// another setter call on the same file. A second call throws and leaves the first details in
    /// place.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SetAssetUploadDetails(AssetUploadDetails uploadDetails)
    {
        if (_assetUploadDetails != null)
        {
            throw new Exception($"Cannot set asset upload details for fileNodeId {FileNodeId}: assetId is already {_assetUploadDetails.AssetId}, can't set it to assetId {uploadDetails.AssetId}");
        }
        
        _assetUploadDetails = uploadDetails;
        _assetUploadDetailsCompletionSource.TrySetResult(uploadDetails);
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SetAssetCreateException(Exception exception)
    {
        if (_assetUploadDetails != null)
        {
            throw new Exception($"Cannot set asset create exception for fileNodeId {FileNodeId}: assetId is already {_assetUploadDetails.AssetId}", exception);
        }

        // A repeated exception is ignored by TrySetException. Details set after an exception are
        // stored for the Try methods, but the task stays faulted.
        _assetUploadDetailsCompletionSource.TrySetException(exception);
    }

    public override string ToString()
    {
        return $"{nameof(UploadingFile)} {{ FileNodeId = {FileNodeId}, AssetId = {_assetUploadDetails?.AssetId} }}";
    }

    private bool Equals(UploadingFile other)
    {
        return FileNodeId == other.FileNodeId;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((UploadingFile)obj);
    }

    public override int GetHashCode()
    {
        return FileNodeId.GetHashCode();
    }
}
