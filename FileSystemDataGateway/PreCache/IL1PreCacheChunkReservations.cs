namespace FileSystemDataGateway.PreCache;

/// <summary>
/// A distinct type for the L1 pre-cache's chunk reservations. It adds no members of its own.
/// </summary>
public interface IL1PreCacheChunkReservations : IChunkReservations
{
}
