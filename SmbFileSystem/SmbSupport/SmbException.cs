/*
 * Exception carrying an SmbStatus, which is STATUS_UNSUCCESSFUL when none is given.
 */
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbSupport;

public class SmbException(SmbStatus status = SmbStatus.STATUS_UNSUCCESSFUL) : Exception
{
    public readonly SmbStatus Status = status;
}
