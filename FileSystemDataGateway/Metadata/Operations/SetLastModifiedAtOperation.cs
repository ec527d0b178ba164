using System.Runtime.CompilerServices;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;

namespace FileSystemDataGateway.Metadata.Operations;

/// <summary>
/// Represents an operation that sets the last modified date of a file (or directory) identified
/// by its file node ID and can be returned to the user immediately, so that the
/// calling program is freed up to do other work, while the operation is synced
/// to the remote API in the background.
/// </summary>
public record SetLastModifiedAtOperation(
  IFileNodeIdentity FileIdentity,
  DateTimeOffset LastModifiedAt,
  DateTimeOffset Timestamp,
  string PathWhenOpened,
  IMetadataOperation AntecedentOperation,
  string Id) : IMetadataOperation
{
  /// <summary>
  /// Only the node's own timestamp changes, so no parent timestamps are bumped.
  /// </summary>
  private readonly IFileNodeIdentity[] _parentIdentitiesForTimestampUpdates = [];

  private readonly IReadOnlySet<IFileNodeIdentity> _referencedIdentities =
    new HashSet<IFileNodeIdentity>([FileIdentity]);

  private OperationStatus _status;
  private IMetadataOperation _antecedentOperation = AntecedentOperation;
  private readonly DateTimeOffset _timestamp = Timestamp;

  public FileSystemDataGateway.Errors.FileSystemErrorType ErrorType =>
    FileSystemDataGateway.Errors.FileSystemErrorType.WriteError;

  /// <summary>
  /// The null-conditional is needed because Transition sets the antecedent to null once this
  /// operation settles.
  /// </summary>
  public bool IsFailed => Status == OperationStatus.Failed || (AntecedentOperation?.IsFailed ?? false);

  public bool IsCanceled => false;

  public OperationStatus Status
  {
    get => _status;
    private set => _status = value;
  }

  public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates => _parentIdentitiesForTimestampUpdates;

  public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities => _referencedIdentities;

  public DateTimeOffset Timestamp => _timestamp;

  /// <summary>
  /// The operation is ready once the antecedent is saved, or once it has been cleared by
  /// Transition.
  /// </summary>
  public bool IsReadyToPersist => AntecedentOperation == null || AntecedentOperation.Status == OperationStatus.Saved;

  public IMetadataOperation AntecedentOperation
  {
    get => _antecedentOperation;
    private set => _antecedentOperation = value;
  }

  /// <summary>
  /// On failure the status becomes Failed and the exception is rethrown to the persist loop, which
  /// records the error.
  /// </summary>
  public async Task PersistAsync(IFrameApiClient frameApiClient, IMetadataReadCache readCache, DriveConfig driveConfig,
    CancellationToken token = default)
  {
    try
    {
      var assetId = await FileIdentity.WaitForAssetId(token);
      var frameAsset = await frameApiClient.SetLastModifiedAtAsync(new()
      {
        AssetAddress = new()
        {
          AccountId = driveConfig.AccountId, ProjectId = driveConfig.ProjectId, AssetId = assetId
        },
        LastModifiedAt = LastModifiedAt,
      });
      // The asset returned by the server updates the read cache before the operation counts as
      // Saved.
      readCache.UpdateFromLocal(frameAsset);
      Transition(OperationStatus.Saved);
    }
    catch (Exception)
    {
      Transition(OperationStatus.Failed);
      throw;
    }
  }

  public Task ApplyPendingChangesToChildrenAsync(IFileNodeIdentity parentFileNodeIdentity,
    List<(string Name, IFileNodeIdentity FileNodeIdentity)> children,
    Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack)
  {
    return Task.CompletedTask;
  }

  /// <summary>
  /// Only operations on the same node wait on this one.
  /// </summary>
  public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity) => FileIdentity.FileNodeId == fileNodeIdentity.FileNodeId;

  [MethodImpl(MethodImplOptions.Synchronized)]
  private void Transition(OperationStatus status)
  {
    Status = status;
    AntecedentOperation = null;
  }

  public IResumablePendingOpManifest BuildResumableManifest() =>
    new ResumableSetLastModifiedAtOpManifest
    {
      Id = Id,
      Timestamp = Timestamp,
      PathWhenOpened = PathWhenOpened,
      FileNodeId = FileIdentity.FileNodeId,
      LastModifiedAt = LastModifiedAt,
    };
}
