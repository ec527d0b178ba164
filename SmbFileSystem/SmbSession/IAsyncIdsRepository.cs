/*
 * Declares a source of ulong identifiers, each obtained by calling Next.
 */
namespace SmbFileSystem.SmbSession;

public interface IAsyncIdsRepository
{
    public ulong Next();
}
