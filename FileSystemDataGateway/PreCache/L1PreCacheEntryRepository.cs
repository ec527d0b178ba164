/*
 * Persists each user's pre-cache paths in the app config under Settings.PreCacheEntries, as a
 * dictionary mapping user id to a list of paths. Every operation first resolves the user id from
 * the current auth session and returns false, or null for TryGetAllAsync, when there is none.
 * Writes read the whole dictionary, replace the current user's list and store the dictionary back,
 * so other users' entries are kept.
 */
using Auth;
using ConfigurationSupport;

namespace FileSystemDataGateway.PreCache;

public class L1PreCacheEntryRepository : IPreCacheEntryRepository
{
    private readonly AppConfig _appConfig;
    private readonly IAuthSessionRepository _authSessionRepo;

    public L1PreCacheEntryRepository(AppConfig appConfig, IAuthSessionRepository authSessionRepo)
    {
        _appConfig = appConfig;
        _authSessionRepo = authSessionRepo;
    }

    public async Task<bool> TryAddAsync(string path)
    {
        if (await TryGetUserId() is not { } userId)
            return false;

        var paths = GetConfigFileEntries(userId);

        // Adding a path already present succeeds without writing, so repeated adds are idempotent.
        if (paths.Contains(path))
            return true;

        paths.Add(path);
        SetConfigFileEntries(userId, paths);

        return true;
    }

    public async Task<List<string>?> TryGetAllAsync()
    {
        if (await TryGetUserId() is not { } userId)
            return null;

        return GetConfigFileEntries(userId);
    }

    public async Task<bool> TryRemoveAsync(string path)
    {
        if (await TryGetUserId() is not { } userId)
            return false;

        var paths = GetConfigFileEntries(userId);

        // Removing an absent path still returns true; false only means there was no session.
        if (!paths.Remove(path))
            return true;

        SetConfigFileEntries(userId, paths);

        return true;
    }

    private async Task<string?> TryGetUserId()
    {
        var authSession = await _authSessionRepo.TryGetAuthSessionAsync();

        return authSession?.UserId;
    }

    private List<string> GetConfigFileEntries(string userId)
    {
        // A missing config value or an unknown user both yield an empty list.
        if (_appConfig.TryGetConfigValueAsClass<Dictionary<string, List<string>>>(Settings.PreCacheEntries) is not { } multiUserConfig)
            return [];

        if (multiUserConfig.TryGetValue(userId, out var foundEntries))
            return foundEntries;

        return [];
    }

    private void SetConfigFileEntries(string userId, List<string> entries)
    {
        // The dictionary is read again and, when none is stored, started empty, so the first write
        // creates it with just this user's entry.
        var multiUserConfig = _appConfig.TryGetConfigValueAsClass<Dictionary<string, List<string>>>(Settings.PreCacheEntries) ?? [];

        multiUserConfig[userId] = entries;

        _appConfig.TrySetConfigValue(Settings.PreCacheEntries, multiUserConfig);
    }
}
