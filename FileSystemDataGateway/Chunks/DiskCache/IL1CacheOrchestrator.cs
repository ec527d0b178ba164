/*
 * Reacts to authentication, deauthentication and drive mount events.
 */
namespace FileSystemDataGateway.Chunks.DiskCache;

public interface IL1CacheOrchestrator
{
    void OnAuthenticated();
    void OnDeauthenticated();
    void OnDriveMounted();
}
