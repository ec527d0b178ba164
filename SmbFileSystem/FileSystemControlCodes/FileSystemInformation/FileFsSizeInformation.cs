/*
 * Writes volume size figures as 24 little-endian bytes: two signed 64-bit unit counts, then two
 * 32-bit values.
 */
using System;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileFsSizeInformation : IFileSystemInformation
{
    /// <summary>
    /// None of these properties is required, so any that are left unset are written as 0.
    /// </summary>
    public Int64 TotalAllocationUnits { get; init; }
    public Int64 AvailableAllocationUnits { get; init; }
    public UInt32 SectorsPerAllocation { get; init; }
    public UInt32 BytesPerSector { get; init; }

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder
            .LittleEndian()
            .Append64Bits(TotalAllocationUnits)
            .Append64Bits(AvailableAllocationUnits)
            .Append32Bits(SectorsPerAllocation)
            .Append32Bits(BytesPerSector)
            .Build();
}
