namespace Concurrency;

/// <summary>
/// A semaphore whose number of slots can change at run time. Raising the target wakes waiters; lowering it never
/// takes back slots already held, new acquisitions wait until the slots in use fall below the target.
/// </summary>
public sealed class DynamicSemaphore
{
    private readonly object _lock = new();
    private readonly LinkedList<TaskCompletionSource<IDisposable>> _waiters = new();
    private int _targetTotalSlots;
    private int _slotsInUse;

    public int TargetTotalSlots
    {
        get { lock (_lock) return _targetTotalSlots; }
    }

    public int SlotsInUse
    {
        get { lock (_lock) return _slotsInUse; }
    }

    public int AvailableSlots
    {
        // Clamped because lowering the target can leave more slots in use than allowed. For
        // example, with target 5 lowered to 2 and 4 in use, this is 0 rather than -2.
        get { lock (_lock) return Math.Max(0, _targetTotalSlots - _slotsInUse); }
    }

    public void SetTotalSlotCount(int totalSlots)
    {
        lock (_lock)
        {
            // Raising the target grants queued waiters at once. Lowering it takes nothing back.
            _targetTotalSlots = totalSlots;
            GrantWaiters();
        }
    }

    public IDisposable? TryAcquireSlot()
    {
        lock (_lock)
        {
            // Fails while anyone is queued, so a non-waiting caller cannot jump ahead of FIFO
            // waiters.
            if (_waiters.Count > 0 || _slotsInUse >= _targetTotalSlots)
            {
                return null;
            }

            _slotsInUse++;
            return new Slot(this);
        }
    }

    public Task<IDisposable> AcquireSlotAsync(CancellationToken token = default)
    {
        if (token.IsCancellationRequested)
        {
            return Task.FromCanceled<IDisposable>(token);
        }

        lock (_lock)
        {
            if (_waiters.Count == 0 && _slotsInUse < _targetTotalSlots)
            {
                _slotsInUse++;
                return Task.FromResult<IDisposable>(new Slot(this));
            }

            var waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The node is kept so cancellation can remove exactly this waiter.
            var node = _waiters.AddLast(waiter);
            if (token.CanBeCanceled)
            {
                var registration = token.Register(() =>
                {
                    lock (_lock)
                    {
                        // A null List means the waiter was already granted. Cancellation then does
                        // nothing, and the slot stays with its holder.
                        if (node.List is not null)
                        {
                            _waiters.Remove(node);
                            waiter.TrySetCanceled(token);
                        }
                    }
                });
                waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            }

            return waiter.Task;
        }
    }

    private void Release()
    {
        lock (_lock)
        {
            _slotsInUse--;
            GrantWaiters();
        }
    }

    private void GrantWaiters()
    {
        while (_slotsInUse < _targetTotalSlots && _waiters.First is { } node)
        {
            _waiters.RemoveFirst();
            _slotsInUse++;
            // Completed under the lock. RunContinuationsAsynchronously keeps the waiter's code
            // from running inside it.
            node.Value.TrySetResult(new Slot(this));
        }
    }

    private sealed class Slot(DynamicSemaphore owner) : IDisposable
    {
        private int _isReleased;

        public void Dispose()
        {
            // A slot disposed twice is released only once.
            if (Interlocked.Exchange(ref _isReleased, 1) == 0)
            {
                owner.Release();
            }
        }
    }
}
