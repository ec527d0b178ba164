/*
 * Holds a value and notifies observers when it changes. SetValue runs under a lock on the instance
 * and compares the old and new values with Equals. It always stores the new value, but only on a
 * change does it start each observer on the thread pool with both values. Failures are logged
 * through the logger given at registration, and a counter tracks running callbacks. Mapped views
 * register on the source and forward only when the mapped value differs.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Concurrency;

public interface IObservableStateView<out T>
{
    /// <summary>
    /// MappedState defines only the Func overload, so Action observers reach it through this
    /// default.
    /// </summary>
    public ObserverRegistration RegisterObserver(Action<T> observer, ILogger logger)
    {
        return RegisterObserver(observer: state =>
        {
            observer(state);
            return Task.CompletedTask;
        }, logger: logger);
    }

    public T Value { get;  }
    
    public ObserverRegistration RegisterObserver(Func<T, Task> observer, ILogger logger);
}

public class ObserverRegistration
{
    private readonly Action _unregister;

    internal ObserverRegistration(Action unregister)
    {
        _unregister = unregister;
    }
    
    public void Unregister()
    {
        _unregister();
    }
}

public class ObservableState<T> : IObservableStateView<T>
{
    private readonly ThreadSafeInt _inFlightCallbackCount = new(0);
    /// <summary>
    /// Each public registration wraps the observer in a new lambda. Registering one delegate twice
    /// therefore gives two entries, each removed only by its own registration.
    /// </summary>
    private readonly ConcurrentDictionary<Func<T, T, Task>, ILogger> _observers = [];

    public T Value { get; private set; }

    public int ObserverCount => _observers.Count;
    
    /// <summary>
    /// Falls back to zero once every dispatched callback has returned or thrown.
    /// </summary>
    public long CurrentInFlightCallbacks => _inFlightCallbackCount.Get();

    public IObservableStateView<TMapped> BuildMappedView<TMapped>(Func<T, TMapped> mapping)
    {
        return new MappedState<T,TMapped>(this, mapping);
    }
    
    public ObserverRegistration RegisterObserver(Action<T> observer, ILogger logger)
    {
        return RegisterObserver(state =>
        {
            observer(state);
            return Task.CompletedTask;
        }, logger);
    }

    public ObserverRegistration RegisterObserver(Func<T, Task> observer, ILogger logger)
    {
        return RegisterObserverInternal(observer: (oldState, newState) => observer(newState), logger: logger);
    }
    
    private ObserverRegistration RegisterObserverInternal(Func<T, T, Task> observer, ILogger logger)
    {
        _observers.TryAdd(observer, logger);

        // Removes by the exact wrapper key, so a second Unregister call finds nothing and does no
        // harm.
        return new ObserverRegistration(unregister: () => _observers.TryRemove(key: observer, out _));
    }

    /// <summary>
    /// The instance lock serializes concurrent setters, so each call's oldValue is the previous
    /// call's state. Observers run after the method returns the lock.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void SetValue(T state)
    {
        var oldValue = Value;
        // Setting 5 twice stores 5 again on the second call, and no observer runs.
        var didChange = !Equals(oldValue, state);

        Value = state;

        if (!didChange)
        {
            return;
        }

        foreach (var (observer, logger) in _observers)
        {
            // The count goes up before Task.Run, so it already covers a callback that is queued
            // but not yet started.
            _inFlightCallbackCount.Increment();

            // We dispatch the observers on their own thread as to not have this thread block on any of these callbacks, as they could potentially call back into this object.
            Task.Run(function: async () =>
            {
                try
                {
                    await observer(oldValue, state);
                }
                catch (Exception ex)
                {
                    // Only this observer's own logger records the failure, and the other observers
                    // still run.
                    logger.LogError(ex, "Error in observer");
                }
                finally
                {
                    _inFlightCallbackCount.Decrement();
                }
            });
        }
    }

    /// <summary>
    /// This class exists to prevent creating new ObservableStates from 2 composed ObservableStates, resulting in possibly confusing timing semantics. This class ensures that the mapped observer is only invoked if the original state has changed.
    /// </summary>
    private class MappedState<TSource, TMapped> : IObservableStateView<TMapped>
    {
        private readonly ObservableState<TSource> _baseState;
        private readonly Func<TSource, TMapped>   _mapping;

        public MappedState(ObservableState<TSource> baseState, Func<TSource, TMapped> mapping)
        {
            _baseState = baseState;
            _mapping   = mapping;
        }

        /// <summary>
        /// Computed from the source's current value on every read, not cached.
        /// </summary>
        public TMapped Value => _mapping(_baseState.Value);

        public ObserverRegistration RegisterObserver(Func<TMapped, Task> observer, ILogger logger)
        {
            return _baseState.RegisterObserverInternal(observer: async (oldState, newState) =>
            {
                // With mapping x => x > 10, a change from 12 to 15 maps to true both times, so the
                // observer is skipped. A change from 8 to 12 maps false to true, so it is called
                // with true.
                var oldMappedValue = _mapping(oldState);
                var newMappedValue = _mapping(newState);
            
                if (!Equals(oldMappedValue, newMappedValue))
                {
                    await observer(newMappedValue);       
                }

            }, logger: logger);
        }
    }
}
