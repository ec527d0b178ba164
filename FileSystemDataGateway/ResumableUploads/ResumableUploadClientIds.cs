/*
 * counts references per client id: Add raises the count, Decrement lowers it but stops at zero (an
 * unknown id gets an entry of 0), and Contains is true only while the count is above zero.
 */
using System.Collections.Concurrent;

namespace FileSystemDataGateway.ResumableUploads;

public class ResumableUploadClientIds : IResumableUploadClientIds
{
    private readonly ConcurrentDictionary<string, int> _refcounts = new ConcurrentDictionary<string, int>();

    public void Add(string clientId)
    {
        _refcounts.AddOrUpdate(clientId, 1, (_, count) => count + 1);
    }

    public void Decrement(string clientId)
    {
        _refcounts.AddOrUpdate(clientId, 0, (_, count) => count > 0 ? count - 1 : 0);
    }

    public bool Contains(string clientId)
    {
        return _refcounts.TryGetValue(clientId, out var count) && count > 0;
    }
}
