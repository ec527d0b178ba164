/*
 * Fixed-capacity byte buffer in native memory, exposed through disposable handles that share one
 * AllocatedMemory by reference count. Each handle from TryGetReference adds a count and each
 * Dispose removes one, so the memory lives until the last handle is gone. Data enters through
 * span, pointer, chunk or stream copies, and Length tracks how much of Capacity holds content.
 * Encrypted streams are read as ciphertext, then tag, then nonce, and decrypted in place with
 * AES-GCM. Encrypted output goes to a separate native buffer laid out the same way, which is freed
 * after the writer callback runs.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Encryption;
using Concurrency;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileSystemDataGateway.Memory;

public sealed partial class InMemoryChunk : IChunk
{
    /// <summary>
    /// Shared with every handle created through TryGetReference; Length changes made through one
    /// handle are seen by all of them.
    /// </summary>
    private readonly AllocatedMemory _memory;

    /// <summary>
    /// Upper bound on each stream read in PopulateFromStreamInternalAsync, so a large chunk is
    /// filled in several reads.
    /// </summary>
    public const int MaxSafeByteBufferSize = 81920;

    public ChunkKey Key => _memory.Key;
    
    public int Length => _memory.Length;

    public int Capacity => _memory.Capacity;

    /// <summary>
    /// This handle's own flag, separate from the shared block's release flag; one handle can be
    /// disposed while others still use the memory.
    /// </summary>
    public bool IsDisposed => _isDisposed.Value;

    public long ReferenceCount => _memory.ReferenceCount;

    private readonly ThreadSafeFlag _isDisposed = new();

    internal InMemoryChunk(
        AllocatedMemory memory
        )
    {
        _memory = memory;
    }

    public InMemoryChunk GetReference() =>
        TryGetReference(out var chunk)
            ? chunk
            : throw new InMemoryChunkDisposedException();
    
    /// <summary>
    /// Fails if this handle is already disposed or the shared count has reached zero. On success
    /// the new handle holds its own count and must be disposed separately.
    /// </summary>
    public bool TryGetReference([NotNullWhen(true)] out InMemoryChunk? chunk)
    {
        if (IsDisposed || !_memory.TryIncrementReferenceCount())
        {
            chunk = null;
            return false;
        }
        
        chunk = new InMemoryChunk(_memory);
        return true;
    }

    public void Dispose()
    {
        // Makes a repeated Dispose a no-op, so a handle never removes more than the one count it
        // holds.
        if (!_isDisposed.TrySet())
        {
            return;
        }
        
        _memory.DecrementReferenceCount();
    }

    public unsafe void ReadFromSource(
        int offsetIntoContent,
        IntPtr sourcePtr,
        int sourceLength
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        ReadFromSource(
            offsetIntoContent,
            new ReadOnlySpan<byte>(sourcePtr.ToPointer(), sourceLength)
            );
    }

    public void ReadFromSource(
        int offsetIntoContent,
        ReadOnlySpan<byte> source
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        // Checked against Capacity rather than Length, because writing past the current content is
        // what grows it.
        if (offsetIntoContent + source.Length > _memory.Capacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offsetIntoContent),
                $"offset ({offsetIntoContent}) + length ({source.Length}) " +
                $"exceeds capacity ({_memory.Capacity})"
                );
        }
        
        unsafe
        {
            fixed (byte* sourcePtr = &source.GetPinnableReference())
            {
                NativeMemory.Copy(
                    sourcePtr,
                    (_memory.Pointer + offsetIntoContent).ToPointer(),
                    (nuint)source.Length
                    );
            }
        }

        // Grows Length but never shrinks it: with Length 10, writing 5 bytes at offset 20 gives
        // 25, and writing 3 bytes at offset 0 keeps 10.
        _memory.Length = Math.Max(_memory.Length, offsetIntoContent + source.Length);
    }

    public void PopulateFromSource(
        InMemoryChunk source,
        int? length = null
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        // Clamps to the source content: with a source Length of 500 and length 800, sourceLength
        // is 500.
        var sourceLength = length == null
            ? source.Length
            : Math.Min(length.Value, source.Length);
        
        if (sourceLength > _memory.Capacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(length),
                $"length ({sourceLength}) " +
                $"exceeds capacity ({_memory.Capacity})"
                );
        }
        
        // Copies into the start of this buffer, and unlike ReadFromSource it then sets Length
        // outright, so earlier content past sourceLength is no longer counted.
        source.WriteToDestination(
            0,
            _memory.Pointer,
            sourceLength
            );
        
        _memory.Length = sourceLength;
    }

    public async Task PopulateFromSourceAsync(
        Stream source,
        int length,
        CancellationToken token = default
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        var totalReadBytes = await PopulateFromStreamInternalAsync(
            source,
            length,
            token: token
            );
        // Length becomes the number of bytes actually read, which can be less than length if the
        // stream ends early.
        _memory.Length = totalReadBytes;
    }

    public unsafe void WriteToDestination(
        int offsetIntoContent,
        IntPtr destinationPtr,
        int destinationLength
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        WriteToDestination(
            offsetIntoContent,
            new Span<byte>(destinationPtr.ToPointer(), destinationLength)
            );
    }

    public void WriteToDestination(
        int offsetIntoContent,
        Span<byte> destination
        ) => WriteToDestination(
            offsetIntoContent,
            destination,
            0,
            destination.Length
            );
    
    public void WriteToDestination(
        int offsetIntoContent,
        Span<byte> destination,
        int destinationOffset,
        int length
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        
        // Both bounds are checked before copying: this one for the destination span, the next for
        // this chunk's content.
        if (destinationOffset + length > destination.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(destinationOffset),
                $"destinationOffset ({destinationOffset}) + bytesToWrite ({length}) " +
                $"exceeds capacity ({destination.Length})"
                );
        }
        
        // Checked against Length, not Capacity, so only written content can be copied out: with
        // Length 100, offset 90 and length 20 throws.
        if (offsetIntoContent + length > _memory.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offsetIntoContent),
                $"offsetIntoContent ({offsetIntoContent}) + bytesToWrite ({length}) " +
                $"exceeds capacity ({_memory.Length})"
                );
        }

        unsafe
        {
            fixed (byte* destPtr = &destination.GetPinnableReference())
            {
                NativeMemory.Copy(
                    source: (_memory.Pointer + offsetIntoContent).ToPointer(),
                    destination: destPtr + destinationOffset,
                    (nuint)length
                    );
            }
        }
    }
    
    /// <summary>
    /// Runs synchronously and returns an already-completed ValueTask.
    /// </summary>
    public unsafe ValueTask<int> CopyToAsync(
        int offsetIntoContent,
        Memory<byte> destination,
        int length,
        CancellationToken token
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        if (length > destination.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(length),
                $"bytesToWrite ({length}) " +
                $"exceeds capacity ({destination.Length})"
                );
        }
        
        // Copies what is left rather than throwing: with Length 100, offset 80 and length 50,
        // readLength is 20 and 20 is returned. An offset at or past Length returns 0.
        var maxLength = _memory.Length - offsetIntoContent;
        if (maxLength <= 0)
        {
            return ValueTask.FromResult(0);
        }
        var readLength = Math.Min(length, maxLength);

        fixed (byte* destPtr = &destination.Span.GetPinnableReference())
        {
            NativeMemory.Copy(
                source: (_memory.Pointer + offsetIntoContent).ToPointer(),
                destination: destPtr,
                (nuint)readLength
                );
        }
        return ValueTask.FromResult(readLength);
    }

    public void WriteToDestination(
        Stream destinationStream,
        int? length = null
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);

        unsafe
        {
            // Writes from the start of the buffer, either the given count or the whole current
            // Length.
            destinationStream.Write(new ReadOnlySpan<byte>(
                _memory.Pointer.ToPointer(),
                length ?? _memory.Length)
                );
        }
    }

    public unsafe void SetLength(int newLength)
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(newLength, Capacity);
        ArgumentOutOfRangeException.ThrowIfLessThan(newLength, 0);
        
        // Zeroes the bytes cut off when shrinking: going from Length 100 to 60 clears the 40 bytes
        // from offset 60 to 99. Growing leaves the memory as it is.
        if (newLength < Length)
        {
            var ptr = (_memory.Pointer + newLength).ToPointer();
            var byteCount = (nuint)(Length - newLength);
            NativeMemory.Clear(ptr, byteCount);
        }
        
        _memory.Length = newLength;
    }
    
    public async Task PopulateFromEncryptedStreamAsync(
        Stream encryptedStream,
        int streamLength,
        byte[] encryptionKey,
        StreamReadMonitor? readMonitor = null,
        CancellationToken token = default
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        // The largest stream accepted is a full Capacity of ciphertext plus the trailer.
        var expectedLength = _memory.Capacity + AesGcmSupport.TrailerLengthBytes;
        
        // We read data in until we have reached the end of the stream
        var payloadLength = streamLength - AesGcmSupport.TrailerLengthBytes;

        if (streamLength > expectedLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(encryptedStream),
                $"Stream length ({streamLength}) is too large "
                );
        }
        
        if (payloadLength < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(encryptedStream),
                $"Stream length ({streamLength}) is too short "
                );
        }

        // Ciphertext is read straight into this chunk's memory, and the tag and nonce that follow
        // it in the stream are read afterwards.
        var writes = await PopulateFromStreamInternalAsync(
            encryptedStream,
            payloadLength,
            readMonitor: readMonitor,
            token: token
            );

        var tag = new Memory<byte>(new byte[AesGcmSupport.TagLengthBytes]);
        await encryptedStream.ReadExactlyAsync(tag, token);
        readMonitor?.RecordRead(tag.Length);

        var nonce = new Memory<byte>(new byte[AesGcmSupport.NonceLengthBytes]);
        await encryptedStream.ReadExactlyAsync(nonce, token);
        readMonitor?.RecordRead(nonce.Length);

        unsafe
        {
            // Decrypts over the ciphertext already in this buffer, so the plaintext replaces it in
            // the same memory.
            PopulateFromEncryptedMemory(
                encryptionKey,
                new ReadOnlySpan<byte>(_memory.Pointer.ToPointer(), payloadLength),
                tag.Span,
                nonce.Span
                );
        }
        // Uses the count of ciphertext bytes actually read, which equals the plaintext size under
        // AES-GCM.
        _memory.Length = writes;
    }

    private async Task<int> PopulateFromStreamInternalAsync(
        Stream stream,
        int length,
        StreamReadMonitor? readMonitor = null,
        CancellationToken token = default
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        // Never reads past Capacity, whatever length is asked for.
        var toRead = Math.Min(_memory.Capacity, length);
        var totalBytesRead = 0;
        
        for (var remainingBytes = toRead - totalBytesRead;
             remainingBytes > 0;
             remainingBytes = toRead - totalBytesRead
            )
        {
            // With capacity and length both 200000, the reads are capped at 81920, 81920 and then
            // 36160 bytes, or less if the stream returns fewer.
            var bufferSize = Math.Min(MaxSafeByteBufferSize, remainingBytes);
            PointerMemoryManager manager;
            unsafe
            {
                // Wraps the native memory at the current offset as Memory<byte>, so the stream
                // writes directly into the chunk without a managed buffer.
                manager = new PointerMemoryManager(
                    (_memory.Pointer + totalBytesRead).ToPointer(), 
                    bufferSize
                    );
            }

            var readBytes = await stream.ReadAsync(manager.Memory, token);
            // A zero-byte read ends the loop, leaving the total below toRead.
            if (readBytes == 0)
            {
                // We've reached the end of the buffer
                // Or likely the end of the file
                break;
            }

            totalBytesRead += readBytes;
            readMonitor?.RecordRead(readBytes);
        }

        return totalBytesRead;
    }
    
    private unsafe void PopulateFromEncryptedMemory(
        byte[] key,
        ReadOnlySpan<byte> sourceCiphertext,
        ReadOnlySpan<byte> sourceTag,
        ReadOnlySpan<byte> sourceNonce
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        var destinationPlaintext = new Span<byte>(
            _memory.Pointer.ToPointer(),
            sourceCiphertext.Length
            );
        
        // The tag length given here must match the tag size used when the data was encrypted.
        using var aes = new System.Security.Cryptography.AesGcm(key, AesGcmSupport.TagLengthBytes);
        aes.Decrypt(
            sourceNonce,
            sourceCiphertext,
            sourceTag,
            destinationPlaintext
            );
    }
    
    public async Task WriteToStreamWithEncryptionSupportAsync(
        byte[] encryptionKey,
        Stream destinationStream,
        Action<Stream>? sourceStreamAction = null,
        CancellationToken token = default
        )
    {
        // Cancellation is only checked here; the token is not passed on to the encryption or the
        // write.
        token.ThrowIfCancellationRequested();
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);

        // Encrypts into a separate buffer, writes it to destinationStream, then, if a callback is
        // given, exposes the same encrypted bytes to it as a read-only UnmanagedMemoryStream that
        // lasts only for that call.
        await WriteWithEncryptionSupportAsync(
            encryptionKey,
            writer: (pointer, length) =>
            {
                unsafe
                {
                    destinationStream.Write(new ReadOnlySpan<byte>(
                        pointer.ToPointer(),
                        length
                        ));
                }
                if (sourceStreamAction != null)
                {
                    unsafe
                    {
                        using var sourceStream = new UnmanagedMemoryStream(
                            (byte*)pointer.ToPointer(),
                            length
                            );
                        sourceStreamAction(sourceStream);
                    }
                }

                return Task.CompletedTask;
            });
    }
    
    private async Task WriteWithEncryptionSupportAsync(
        byte[] encryptionKey,
        Func<IntPtr, int, Task> writer
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        var (encryptedPtr, totalEncryptedLength) =
            await WriteToEncryptedMemoryWithRetryAsync(encryptionKey);
        
        // The encrypted buffer is freed in finally, so it is released even if the writer throws.
        try
        {
            await writer(encryptedPtr, totalEncryptedLength);
        }
        finally
        {
            unsafe
            {
                NativeMemory.Free(encryptedPtr.ToPointer());
            }
        }
    }

    private async Task<(IntPtr Pointer, int Length)> WriteToEncryptedMemoryWithRetryAsync(byte[] key)
    {
        // The encrypted buffer holds Length bytes of ciphertext followed by the trailer, so 1000
        // bytes of content need 1000 + TrailerLengthBytes.
        var payloadLength = Length + AesGcmSupport.TrailerLengthBytes;
        // Allocation is retried through the factory for up to one minute when memory is short.
        var pointer = await InMemoryChunkFactory.RetryUntilMemoryAvailableAsync(
            allocate: () => DefaultAllocateMemory(payloadLength),
            logger: NullLogger.Instance,
            onOutOfMemory: null, outOfMemoryRetryTimeout: TimeSpan.FromMinutes(1)
            );
            
        // The tag goes directly after the ciphertext and the nonce directly after the tag, the
        // same order PopulateFromEncryptedStreamAsync reads them back.
        var payloadTagPtr = pointer + Length;
        var noncePtr = payloadTagPtr + AesGcmSupport.TagLengthBytes;
        
        unsafe
        {
            WriteToEncryptedMemory(
                key,
                new Span<byte>(pointer.ToPointer(), Length),
                new Span<byte>(payloadTagPtr.ToPointer(), AesGcmSupport.TagLengthBytes),
                new Span<byte>(noncePtr.ToPointer(), AesGcmSupport.NonceLengthBytes)
                );
        }

        return (pointer, payloadLength);
    }
    
    private unsafe void WriteToEncryptedMemory(
        byte[] key,
        Span<byte> destinationCiphertext,
        Span<byte> destinationTag,
        Span<byte> destinationNonce
        )
    {
        InMemoryChunkDisposedException.ThrowIf(IsDisposed);
        // A fresh nonce is generated on every call, so encrypting the same content twice gives
        // different output.
        var nonce = AesGcmSupport.GenerateRandomNonce();
        var sourcePlaintext = new ReadOnlySpan<byte>(
            _memory.Pointer.ToPointer(),
            destinationCiphertext.Length
            );
        
        using var aes = new System.Security.Cryptography.AesGcm(key, AesGcmSupport.TagLengthBytes);
        aes.Encrypt(
            nonce,
            sourcePlaintext,
            destinationCiphertext,
            destinationTag
            );
        
        // The nonce is stored next to the tag so the reader can decrypt without knowing it in
        // advance.
        nonce.AsSpan().CopyTo(destinationNonce);
    }

    /// <summary>
    /// Returns zero-filled native memory that the caller must release with NativeMemory.Free, as
    /// WriteWithEncryptionSupportAsync does.
    /// </summary>
    public static unsafe IntPtr DefaultAllocateMemory(int byteCount) =>
        (IntPtr)NativeMemory.AllocZeroed((nuint)byteCount);
}
