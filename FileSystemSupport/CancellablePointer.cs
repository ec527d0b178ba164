/*
 * Wraps a native address, or pinned managed memory, so callers can use it only while it has not
 * been cancelled or disposed; ReferenceCounter tracks the live uses, and the callback handed to
 * ReferenceCounter.Make runs OnFinalDisposed, which unpins the memory and cancels Token. Cancel
 * and Dispose both release the owner's reference, and Dispose also disposes the token source.
 */
using System.Buffers;
using Concurrency.ReferenceCounting;

namespace FileSystemSupport;

public class CancellablePointer : IDisposable
{
    private readonly Reference<nint> _pointerReference;
    private readonly ReferenceCounter<nint> _referenceCounter;
    private readonly CancellationTokenSource _tokenSource = new();
    private readonly CancellationToken _token;
    /// <summary>
    /// Stays default unless the instance was created from memory; OnFinalDisposed disposes it.
    /// </summary>
    private MemoryHandle _pinHandle;

    public CancellationToken Token => _tokenSource.Token;
    public bool IsDisposed => _referenceCounter.IsValueDisposed;

    public bool IsCancelled => _pointerReference.IsDisposed;

    public static CancellablePointer None()
    {
        return new CancellablePointer(IntPtr.Zero);
    }

    public static CancellablePointer From(IntPtr ptr)
    {
        return new CancellablePointer(ptr);
    }

    public static CancellablePointer From(Memory<byte> memory)
    {
        return From((ReadOnlyMemory<byte>)memory);
    }

    public static unsafe CancellablePointer From(ReadOnlyMemory<byte> memory)
    {
        // The pin handle is kept on the instance so the memory stays fixed until OnFinalDisposed
        // releases it.
        var handle = memory.Pin();
        var result = From((IntPtr)handle.Pointer);
        result._pinHandle = handle;
        return result;
    }

    private CancellablePointer(IntPtr pointer)
    {
        _token = _tokenSource.Token;
        (_referenceCounter, _pointerReference) = ReferenceCounter<nint>.Make(pointer, _ =>
        {
            OnFinalDisposed();
        });
    }

    public void Dispose()
    {
        _pointerReference.Dispose();
        _tokenSource.Dispose();
    }

    public void Cancel()
    {
        _pointerReference.Dispose();
    }

    private void OnFinalDisposed()
    {
        _pinHandle.Dispose();
        try
        {
            _tokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
            /* This can occur if the source is disposed while cancelling, but we don't care about this. */
        }
    }

    public void WithPointer(Action<nint> action)
    {
        // Fails with OperationCanceledException when the token was cancelled or the counter
        // refuses a new reference.
        if (_token.IsCancellationRequested || !_referenceCounter.TryGet(out var reference))
        {
            throw new OperationCanceledException(_token);
        }

        try
        {
            action(reference.Value);
        }
        finally
        {
            // The borrowed reference is released even when the action throws.
            reference.Dispose();
        }
    }

    /// <summary>
    /// Same checks and release as the Action overload, but returns the action's result.
    /// </summary>
    public T WithPointer<T>(Func<nint, T> action)
    {
        if (_token.IsCancellationRequested || !_referenceCounter.TryGet(out var reference))
        {
            throw new OperationCanceledException(_token);
        }

        try
        {
            return action(reference.Value);
        }
        finally
        {
            reference.Dispose();
        }
    }
}
