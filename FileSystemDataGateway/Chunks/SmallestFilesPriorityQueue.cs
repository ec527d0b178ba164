/*
 * Hands out pending flushable parts file by file, favouring files whose handle is closed and that
 * have the fewest bytes left. Parts are grouped per file node id in CacheEntry queues. A
 * background runner, every ten seconds by default, takes the write lock, removes empty groups,
 * sorts a snapshot of the remaining groups and resets a shared cursor. TryDequeue runs under the
 * read lock and walks the snapshot from that cursor. When the snapshot yields nothing, it scans
 * every group in dictionary order. A separate counter keeps the total number of pending parts for
 * PartCount.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Concurrency;
using FileSystemDataGateway.FileHandles;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public sealed class SmallestFilesPriorityQueue : IPriorityQueue, IAsyncDisposable
{
	public readonly BackgroundTaskRunner PrioritizeCacheEntriesBackgroundRunner;

	public long PartCount => _partCount.Get();

	private readonly ConcurrentDictionary<string, CacheEntry> _partsByFileNodeId =
		new();

	private readonly ThreadSafeCounter _fifoCounter = new(0);

	private readonly ReaderWriterLockSlim _lock = new(
		LockRecursionPolicy.SupportsRecursion
	);

	private readonly ThreadSafeFlag _isDisposed = new();
	/// <summary>
	/// Cursor into _prioritizedEntries shared by all readers. It is reset to zero only when a new
	/// snapshot is sorted.
	/// </summary>
	private readonly ThreadSafeInt _priorityIndex = new(0);

	private List<CacheEntry> _prioritizedEntries = [];

	private readonly ThreadSafeCounter _partCount = new(0);

	public SmallestFilesPriorityQueue(
		ILoggerFactory loggerFactory,
		TimeSpan? prioritizeInterval = null,
		bool prioritizationRunnerEnabled = true
	)
	{
		PrioritizeCacheEntriesBackgroundRunner = new(
			PrioritizeEntriesOnce,
			prioritizeInterval ?? TimeSpan.FromSeconds(10),
			loggerFactory.CreateLogger<BackgroundTaskRunner>()
		);

		if (prioritizationRunnerEnabled)
			PrioritizeCacheEntriesBackgroundRunner.TryStart();
	}

	public async ValueTask DisposeAsync()
	{
		if (!_isDisposed.TrySet())
			return;

		// The runner is stopped before the lock is disposed, because PrioritizeEntriesOnce takes
		// the write lock.
		await PrioritizeCacheEntriesBackgroundRunner.TryStopAndWaitAsync();

		PrioritizeCacheEntriesBackgroundRunner.Dispose();

		_lock.Dispose();
		_partsByFileNodeId.Clear();
		_partCount.Set(0);
	}

	public void Enqueue(FlushablePart part)
	{
		ObjectDisposedException.ThrowIf(_isDisposed.Value, "Queue is disposed");

		// The read lock is held across both lookup and add, so the prioritizer, which removes
		// empty groups under the write lock, cannot drop a group between the lookup and the part
		// being added.
		using var _ = _lock.AcquireReadLock();
		// A group keeps the handle and insertion order of the part that created it; handles of
		// later parts for the same file are not stored.
		var cacheEntry = _partsByFileNodeId.GetOrAdd(
			part.FileNodeId,
			(_) => new CacheEntry
			{
				InsertionOrder = _fifoCounter.Increment(),
				FileHandle = part.FileHandle,
			}
		);

		cacheEntry.Enqueue(part);
		_partCount.Increment();
	}

	private void PrioritizeEntriesOnce()
	{
		using var _ = _lock.AcquireWriteLock();
		// Under the write lock, Enqueue and TryDequeue cannot run, so every group removed here is
		// truly empty and the sort sees stable counts.
		var emptyEntries = _partsByFileNodeId
			.Where(
				item =>
					item.Value.RemainingPartCount == 0
			)
			.ToList();

		foreach (var emptyEntry in emptyEntries)
			_partsByFileNodeId.TryRemove(emptyEntry);

		_prioritizedEntries = _partsByFileNodeId.Values.ToList();
		_prioritizedEntries.Sort(CompareCacheEntries);
		_priorityIndex.Set(0);
	}

	public FlushablePart? TryDequeue()
	{
		ObjectDisposedException.ThrowIf(_isDisposed.Value, "Queue is disposed");
		using var _ = _lock.AcquireReadLock();
		var priorityIndex = _priorityIndex.Get();
		while (priorityIndex < _prioritizedEntries.Count)
		{
			var prioritizedEntry = _prioritizedEntries[priorityIndex];
			if (prioritizedEntry.TryDequeue(out var part))
			{
				_partCount.Decrement();
				return part;
			}

			// Advances the shared cursor past this drained group, so later calls also skip it
			// until the next prioritization.
			priorityIndex = _priorityIndex.Increment();
		}

		// fallback to any entry
		foreach (var entry in _partsByFileNodeId.Values)
		{
			if (!entry.TryDequeue(out var part))
				continue;

			_partCount.Decrement();
			return part;
		}

		return null;
	}

	/// <summary>
	/// Order: a group facing an empty second group comes first, closed handles come before open
	/// ones, then fewer remaining bytes, then earlier insertion. For example, A with 4 KB closed, B
	/// with 1 KB open and C with 1 KB closed inserted after A sort as C, A, B.
	/// </summary>
	private int CompareCacheEntries(CacheEntry firstEntry, CacheEntry secondEntry)
	{
		const int firstEntryComesFirst = -1;
		const int secondEntryComesFirst = 1;
		if (secondEntry.RemainingPartCount == 0)
			return firstEntryComesFirst;

		if (secondEntry.FileHandle?.IsOpen ?? false)
		{
			if (firstEntry.FileHandle?.IsOpen != true)
				return firstEntryComesFirst;
		}
		else if (
			(firstEntry.FileHandle?.IsOpen ?? false) && !(secondEntry.FileHandle?.IsOpen ?? false)
		)
		{
			return secondEntryComesFirst;
		}

		if (firstEntry.RemainingContentLength == secondEntry.RemainingContentLength)
		{
			if (firstEntry.InsertionOrder >= secondEntry.InsertionOrder)
				return secondEntryComesFirst;
			return firstEntryComesFirst;
		}

		if (firstEntry.RemainingContentLength >= secondEntry.RemainingContentLength)
			return secondEntryComesFirst;
		return firstEntryComesFirst;
	}

	private class CacheEntry
	{
		public required long InsertionOrder { get; init; }
		public required IHardFileHandle FileHandle { get; init; }
		private readonly ConcurrentQueue<FlushablePart> _parts = new();
		public int RemainingPartCount => _parts.Count;

		public long RemainingContentLength { get; private set; }

		/// <summary>
		/// Synchronized locks on the entry, so enqueue and dequeue of one file never interleave and
		/// RemainingContentLength stays equal to the sum of the queued parts' lengths.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Enqueue(FlushablePart part)
		{
			_parts.Enqueue(part);
			RemainingContentLength += part.ContentLength;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool TryDequeue([NotNullWhen(true)] out FlushablePart? part)
		{
			if (!_parts.TryDequeue(out part))
				return false;

			RemainingContentLength -= part.ContentLength;
			return true;
		}
	}
}
