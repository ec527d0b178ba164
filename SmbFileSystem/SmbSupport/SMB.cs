namespace SmbFileSystem.SmbSupport;

/// <summary>Fixed values of the SMB2 wire format (MS-SMB2 2.2).</summary>
public static class SMB
{
    public const ushort LeaseBreakNotificationStructureSize = 44;
    public const ushort LockResponseStructureSize = 4;

    public static class NegotiateRequest
    {
        /// <summary>Offset of the Dialects array in the NEGOTIATE request body.</summary>
        public const int DialectListOffset = 36;
    }

    /// <summary>
    /// Flag bits. A capabilities field holding both is 0x6.
    /// </summary>
    public enum SerializedCapabilities : uint
    {
        Leases = 0x2,
        LargeMtu = 0x4,
    }
}
