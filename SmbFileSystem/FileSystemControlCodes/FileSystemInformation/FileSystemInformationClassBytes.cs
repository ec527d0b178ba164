/*
 * Reads the first two bytes as a big-endian value and casts it to FileSystemInformationClass
 * without checking that the value is defined.
 */
using System;
using System.Buffers.Binary;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public static class FileSystemInformationClassBytes
{
    public static FileSystemInformationClass Read(ReadOnlySpan<byte> bytes)
    {
        return (FileSystemInformationClass)BinaryPrimitives.ReadUInt16BigEndian(bytes);
    }
}
