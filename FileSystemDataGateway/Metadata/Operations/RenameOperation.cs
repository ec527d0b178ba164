/*
 * Moves and/or renames one file node on the remote side, then mirrors the result into the local
 * read cache. The operation can depend on up to two earlier operations, one for the source parent
 * and one for the destination parent. It is ready to persist only while pending and after every
 * present antecedent is Saved. It reports failure when it or either antecedent failed. Until it is
 * saved, ApplyPendingChangesToChildrenAsync makes directory listings show the pending result, and
 * BuildResumableManifest records the operation as plain file node ids.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Operations;

public record RenameOperation(
	string PathWhenOpened,
	IFileNodeIdentity FileNodeIdentity,
	IFileNodeIdentity SourceParentIdentity,
	string OldName,
	IFileNodeIdentity DestinationParentIdentity,
	string NewName,
	IFileNodeIdentity? OriginalFileNodeIdentity,
	DateTimeOffset Timestamp,
	IMetadataOperation? SourceAntecedent,
	IMetadataOperation? DestinationAntecedent,
	string Id
) : IMetadataOperation
{
	/// <summary>
	/// Both parents get timestamp updates. A rename within one folder lists that parent twice.
	/// </summary>
	private readonly IFileNodeIdentity[] affectedFileNodeIdentities = new[]
	{
		SourceParentIdentity,
		DestinationParentIdentity,
	};

	public bool IsCanceled => false;

	/// <summary>
	/// Redeclares the positional parameter with a private setter so Transition can clear it.
	/// </summary>
	public IMetadataOperation? SourceAntecedent { get; private set; } = SourceAntecedent;
	public IMetadataOperation? DestinationAntecedent { get; private set; } = DestinationAntecedent;

	public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates => affectedFileNodeIdentities;

	/// <summary>
	/// Builds a new set on each read, so shared identities collapse. For example, a same-folder
	/// rename with no original yields two members.
	/// </summary>
	public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities =>
		OriginalFileNodeIdentity is null
			? new HashSet<IFileNodeIdentity> { FileNodeIdentity, SourceParentIdentity, DestinationParentIdentity }
			: new HashSet<IFileNodeIdentity>
			{
				FileNodeIdentity,
				SourceParentIdentity,
				DestinationParentIdentity,
				OriginalFileNodeIdentity,
			};

	public FileSystemErrorType ErrorType => FileSystemErrorType.RenameError;

	public bool IsFailed
	{
		get
		{
			if (Status == OperationStatus.Failed) return true;

			// Reads the property into a local once, because Transition may set it to null between
			// the check and the use.
			var sourceAntecedent = SourceAntecedent;
			if (sourceAntecedent is not null && sourceAntecedent.IsFailed) return true;

			var destinationAntecedent = DestinationAntecedent;
			// Skips an antecedent that is the same instance as the source one, so it is not
			// evaluated twice.
			if (destinationAntecedent is not null && destinationAntecedent != sourceAntecedent && destinationAntecedent.IsFailed) return true;

			return false;
		}
	}

	public OperationStatus Status { get; private set; }

	public bool HasAntecedent => SourceAntecedent is not null || DestinationAntecedent is not null;

	public bool IsReadyToPersist
	{
		get
		{
			if (Status != OperationStatus.Pending) return false;

			if (SourceAntecedent is not null && SourceAntecedent.Status != OperationStatus.Saved) return false;
			if (DestinationAntecedent is not null && DestinationAntecedent.Status != OperationStatus.Saved) return false;

			return true;
		}
	}

	public async Task PersistAsync(IFrameApiClient frameApiClient, IMetadataReadCache readCache, DriveConfig driveConfig, CancellationToken token = default)
	{
		// Only a pending operation runs, so a repeated call after Saved or Failed does nothing.
		if (Status != OperationStatus.Pending) return;

		try
		{
			{
				// Each wait blocks until that node has an asset id, which earlier operations may
				// still be assigning.
				var assetId = await FileNodeIdentity.WaitForAssetId(token);

				var destinationParentAssetId = await DestinationParentIdentity.WaitForAssetId(token);
				var sourceParentAssetId = await SourceParentIdentity.WaitForAssetId(token);

				var assetAddress = new AssetAddress
				{
					AccountId = driveConfig.AccountId,
					ProjectId = driveConfig.ProjectId,
					AssetId = assetId,
				};

				// Compares asset ids rather than identities to decide which remote calls are
				// needed.
				var shouldMove = destinationParentAssetId != sourceParentAssetId;
				var shouldRename = NewName != OldName;

				var renameOriginalAssetId = OriginalFileNodeIdentity is null ? null : await OriginalFileNodeIdentity.WaitForAssetId(token);
				// When the node is both moved and renamed, only the rename call receives the
				// overwritten asset, so the replacement happens once, under the final name. For
				// example, moving "a" to another folder as "b" over an existing "b" sends null to
				// the move and the original's id to the rename.
				var moveOriginalAssetId = shouldRename ? null : renameOriginalAssetId;

				if (shouldMove)
				{
					var updates = await frameApiClient.MoveAssetAsync(new()
					{
						AssetAddress = assetAddress,
						DestinationParentId = destinationParentAssetId,
						OriginalDestinationAssetId = moveOriginalAssetId,
					});

					readCache.PutVersionStackFromLocal(updates.SourceAssets);
					readCache.BumpLastModifiedAtFromLocal(sourceParentAssetId);

					if (updates.OriginalAsset is not null)
					{
						// The overwritten asset no longer sits under the destination parent. If
						// the server deleted it, it is also recorded as soft-deleted.
						readCache.RemoveEdge(destinationParentAssetId, updates.OriginalAsset.Id);

						if (updates.OriginalAsset.IsDeleted)
						{
							readCache.RecordSoftDeletedAsset(updates.OriginalAsset);
						}
					}
				}

				if (shouldRename)
				{
					var updates = await frameApiClient.RenameAssetAsync(new()
					{
						AssetAddress = assetAddress,
						NewName = NewName,
						DestinationParentId = destinationParentAssetId,
						OriginalDestinationAssetId = renameOriginalAssetId,
					});

					readCache.PutVersionStackFromLocal(updates.SourceAssets);

					if (updates.OriginalAsset is not null)
					{
						readCache.RemoveEdge(destinationParentAssetId, updates.OriginalAsset.Id);

						if (updates.OriginalAsset.IsDeleted)
						{
							readCache.RecordSoftDeletedAsset(updates.OriginalAsset);
						}
					}
				}
			}

			// Saved is set only after every needed call has returned. Any exception marks the
			// operation Failed and is rethrown.
			Transition(OperationStatus.Saved);
		}
		catch
		{
			Transition(OperationStatus.Failed);
			throw;
		}
	}

	/// <summary>
	/// Locks on the instance so the status change and the clearing of both antecedents happen as
	/// one step. After that, IsFailed and IsReadyToPersist look only at this operation's own
	/// status.
	/// </summary>
	[MethodImpl(MethodImplOptions.Synchronized)]
	private void Transition(OperationStatus status)
	{
		Status = status;

		SourceAntecedent = null;
		DestinationAntecedent = null;
	}

	public async Task ApplyPendingChangesToChildrenAsync(
		IFileNodeIdentity parentFileNodeIdentity,
		List<(string Name, IFileNodeIdentity FileNodeIdentity)> children,
		Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack
	)
	{
		var isSourceParent = Equals(parentFileNodeIdentity, SourceParentIdentity);
		var isDestinationParent = Equals(parentFileNodeIdentity, DestinationParentIdentity);

		if (!isSourceParent && !isDestinationParent) return;

		// Uses the whole version stack so that every version of the moved node is matched, not
		// just this identity.
		var versions = await getVersionStack(FileNodeIdentity);
		var originalIdentityVersions = new HashSet<IFileNodeIdentity>();

		if (OriginalFileNodeIdentity is not null)
		{
			originalIdentityVersions = await getVersionStack(OriginalFileNodeIdentity);
		}

		if (isSourceParent)
		{
			// Entries are removed by old name or by any version, because listings may hold either
			// form.
			children.RemoveAll(it => it.Name == OldName || versions.Contains(it.FileNodeIdentity));
		}

		if (isDestinationParent)
		{
			// we remove the "overwriting"/"original" asset (by both Name and ID)
			children.RemoveAll(it => it.Name == NewName || versions.Contains(it.FileNodeIdentity) || originalIdentityVersions.Contains(it.FileNodeIdentity));
			// For a same-folder rename, both removals run first, then the node is re-added under
			// its new name.
			children.Add((NewName, FileNodeIdentity));
		}
	}

	public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity)
	{
		// Matches on FileNodeId only. The original (overwritten) identity is not checked.
		if (FileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId) return true;
		if (SourceParentIdentity.FileNodeId == fileNodeIdentity.FileNodeId) return true;
		if (DestinationParentIdentity.FileNodeId == fileNodeIdentity.FileNodeId) return true;

		return false;
	}

	public IResumablePendingOpManifest BuildResumableManifest()
	{
		// Stores only ids, so the manifest does not hold identity objects. OriginalFileNodeId is
		// null when nothing was overwritten.
		return new ResumableRenameOpManifest
		{
			Id = Id,
			Timestamp = Timestamp,
			PathWhenOpened = PathWhenOpened,
			FileNodeId = FileNodeIdentity.FileNodeId,
			SourceParentFileNodeId = SourceParentIdentity.FileNodeId,
			DestinationParentFileNodeId = DestinationParentIdentity.FileNodeId,
			OldName = OldName,
			NewName = NewName,
			OriginalFileNodeId = OriginalFileNodeIdentity?.FileNodeId,
		};
	}
}
