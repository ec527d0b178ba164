using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

namespace SmbFileSystem.FileSystemControlCodes.Security;

[Flags]
public enum SecurityDescriptorControl : ushort
{
    NONE = 0x0,
    SE_SELF_RELATIVE = 0x8000,
}

/// <summary>Self-relative SECURITY_DESCRIPTOR (MS-DTYP 2.4.6); the parts are already-encoded SIDs/ACLs.</summary>
public record SecurityDescriptor : IFileSystemInformation
{
    private const int HeaderLength = 20;

    public required SecurityDescriptorControl Control { get; init; }
    public required byte[]? OwnerSid { get; init; }
    public required byte[]? GroupSid { get; init; }
    public required byte[]? Sacl { get; init; }
    public required byte[]? Dacl { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        // Parts get offsets in the order owner, group, SACL, DACL, which must match the append
        // order below. A null part gets offset 0 and takes no space. For example, a 28-byte owner
        // and no group give owner 20, group 0, and the next part at 48.
        var offset = HeaderLength;
        uint OffsetOf(byte[]? part)
        {
            if (part == null) return 0;
            var partOffset = offset;
            offset += part.Length;
            return (uint)partOffset;
        }

        // SE_SELF_RELATIVE is always set, because the offsets are relative to the start of this
        // buffer.
        return BinaryBuilder.LittleEndian()
            .AppendByte(1) // Revision
            .AppendByte(0) // Sbz1
            .Append16Bits((ushort)(Control | SecurityDescriptorControl.SE_SELF_RELATIVE))
            .Append32Bits(OffsetOf(OwnerSid))
            .Append32Bits(OffsetOf(GroupSid))
            .Append32Bits(OffsetOf(Sacl))
            .Append32Bits(OffsetOf(Dacl))
            .AppendRawBytes(OwnerSid!)
            .AppendRawBytes(GroupSid!)
            .AppendRawBytes(Sacl!)
            .AppendRawBytes(Dacl!)
            .Build();
    }
}
