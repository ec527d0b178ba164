/*
 * Concrete L1 reservations type that adds nothing to ChunkReservations beyond its interface.
 */
namespace FileSystemDataGateway.PreCache;

public class L1PreCacheChunkReservations : ChunkReservations, IL1PreCacheChunkReservations
{
}
