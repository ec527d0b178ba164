/*
 * Record that carries an encryption key as its one required field.
 */
using System.Diagnostics.CodeAnalysis;

namespace FrameApi;

public record EncryptionMetadata
{
    public required byte[] Key;
}
