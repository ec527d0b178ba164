/*
 * Serves extended attributes for files resolved by path through IFileMetadata, combining
 * user-defined values held in memory per file node id with asset, parent and project id values
 * that are computed on every read from node identities and the drive config. Writers (set,
 * truncate, remove, clear) pass through one single-slot semaphore, so their read-modify-write
 * steps never interleave. Readers skip the semaphore and only lock the per-node dictionary while
 * copying or looking up. Names listed in FrameExtendedAttributes.ReadOnlyAttributeNames are
 * ignored by every write path.
 */
using System.Collections.Concurrent;
using System.Text;
using Concurrency;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway;

public class FrameExtendedAttributesRepository : IExtendedAttributesRepository
{
    private readonly IFileMetadata _fileMetadata;
    private readonly DriveConfig _driveConfig;
    /// <summary>
    /// Has one slot, so only one writer runs at a time, which keeps the ContainsKey-then-assign and
    /// merge steps in SetXAttrInternalAsync consistent.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore;

    /// <summary>
    /// Keyed by FileNodeId. Each value's Entries dictionary also serves as the lock object for
    /// reads and writes of that node's attributes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExtendedAttributesEntries>
        _userDefinedAttributesByFileNodeId;

    public FrameExtendedAttributesRepository(
        IFileMetadata fileMetadata,
        DriveConfig driveConfig)
    {
        _fileMetadata = fileMetadata;
        _driveConfig = driveConfig;

        _writeSemaphore = new SemaphoreSlim(1);
        _userDefinedAttributesByFileNodeId = new ConcurrentDictionary<string, ExtendedAttributesEntries>();
    }

    public async Task<IDictionary<string, byte[]>> GetEntriesByPathAsync(string path)
    {
        FileNode? fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(path);
        if (fileNode is null)
        {
            return new Dictionary<string, byte[]>();
        }

        return GetEntriesByIdentity(fileNode.FileNodeIdentity, fileNode.ParentFileNodeIdentity);
    }

    public IDictionary<string, byte[]> GetEntriesByIdentity(
        IFileNodeIdentity identity, IFileNodeIdentity? parentIdentity)
    {
        // For an unknown node a fresh empty entry is used but never stored, so reads add no keys
        // to the map.
        Dictionary<string, byte[]> userEntries = _userDefinedAttributesByFileNodeId
            .GetValueOrDefault(identity.FileNodeId, new ExtendedAttributesEntries())
            .Entries;
        IEnumerable<KeyValuePair<string, byte[]>> entries;
        lock (userEntries)
        {
            // A snapshot is taken under the lock, so the lazy Concat chain below never enumerates
            // the live dictionary while a writer changes it.
            entries = userEntries.ToArray();
        }

        byte[]? assetId = GetAssetId(identity);
        if (assetId is not null)
        {
            // Added only when the identity yields an asset id. A node without one gets no
            // io.frame.assetId key at all.
            entries = entries.Concat([KeyValuePair.Create("io.frame.assetId", assetId)]);
        }

        entries = entries.Concat([KeyValuePair.Create("io.frame.projectId", GetProjectId())]);

        if (parentIdentity is not null)
        {
            byte[]? parentAssetId = GetAssetId(parentIdentity);
            if (parentAssetId is not null)
            {
                entries = entries.Concat([KeyValuePair.Create("io.frame.parentId", parentAssetId)]);
            }
        }

        // ToDictionary throws if a user-defined key equals one of the appended io.frame names.
        return entries.ToDictionary();
    }

    public async Task<byte[]?> TryGetXAttrAsync(string path, string attributeName, int offset = 0)
    {
        byte[]? value = await GetXAttrAsync(path, attributeName);
        if (value is not null)
        {
            // Skip with an offset past the end returns an empty array. For example, a 4-byte value
            // read at offset 6 gives zero bytes, not null.
            return value.Skip(offset).ToArray();
        }

        return null;
    }

    private async Task<byte[]?> GetXAttrAsync(string path, string attributeName)
    {
        FileNode? fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(path);
        if (fileNode is null)
        {
            return null;
        }

        // The computed names are checked before the stored entries, so they are always answered
        // from identities and config.
        if (attributeName == "io.frame.assetId")
        {
            // This returns null when the node has no asset id; the null-forgiving operator changes
            // nothing at runtime.
            return GetAssetId(fileNode.FileNodeIdentity)!;
        }

        if (attributeName == "io.frame.parentId")
        {
            return fileNode.ParentFileNodeIdentity is null
                ? null
                : GetAssetId(fileNode.ParentFileNodeIdentity);
        }

        if (attributeName == "io.frame.projectId")
        {
            return GetProjectId();
        }

        Dictionary<string, byte[]> userEntries = _userDefinedAttributesByFileNodeId
            .GetValueOrDefault(fileNode.FileNodeId, new ExtendedAttributesEntries())
            .Entries;
        lock (userEntries)
        {
            return userEntries.GetValueOrDefault(attributeName);
        }
    }

    private static byte[]? GetAssetId(IFileNodeIdentity identity)
    {
        return identity.TryGetAssetId(out string? assetId) ? Encoding.UTF8.GetBytes(assetId) : null;
    }

    private byte[] GetProjectId()
    {
        return Encoding.UTF8.GetBytes(_driveConfig.ProjectId);
    }

    public async Task SetXAttrAsync(string path, string attributeName, byte[] value, int offset = 0)
    {
        using (await _writeSemaphore.AcquireSlotAsync())
        {
            await SetXAttrInternalAsync(path, attributeName, value, offset);
        }
    }

    public async Task<byte[]> ListXAttrAsync(string path)
    {
        // Each name becomes its UTF-8 bytes plus a zero terminator. For example, names "a" and
        // "bc" give 61 00 62 63 00.
        return (await GetEntriesByPathAsync(path)).Keys.SelectMany(EncodeAttributeName).ToArray();

        static IEnumerable<byte> EncodeAttributeName(string name)
        {
            byte[] nameInBytes = Encoding.UTF8.GetBytes(name);
            foreach (var nameInByte in nameInBytes)
            {
                yield return nameInByte;
            }

            yield return 0;
        }
    }

    public async Task RemoveXAttrAsync(string path, string attributeName)
    {
        // Remove from internal entries.
        if (FrameExtendedAttributes.ReadOnlyAttributeNames.Contains(attributeName))
        {
            // Do nothing, these are read-only attributes.
            return;
        }

        using (await _writeSemaphore.AcquireSlotAsync())
        {
            FileNode? fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(path);
            if (fileNode is null)
            {
                return;
            }

            // The struct is copied out, but the copy shares the same Entries dictionary, so the
            // removal below changes the stored attributes.
            if (!_userDefinedAttributesByFileNodeId.TryGetValue(fileNode.FileNodeId,
                    out ExtendedAttributesEntries attributes))
            {
                return;
            }

            lock (attributes.Entries)
            {
                attributes.Entries.Remove(attributeName, out _);
            }
        }
    }

    public async Task Clear()
    {
        using (await _writeSemaphore.AcquireSlotAsync())
        {
            _userDefinedAttributesByFileNodeId.Clear();
        }
    }

    public async Task TruncateXAttrAsync(
        string path,
        string attributeName,
        int size)
    {
        if (FrameExtendedAttributes.ReadOnlyAttributeNames.Contains(attributeName))
        {
            // Do nothing, these are read-only attributes.
            return;
        }

        using (await _writeSemaphore.AcquireSlotAsync())
        {
            // TryGetXAttrAsync takes no semaphore. That matters because SemaphoreSlim is not
            // reentrant, and taking it here while holding the slot would deadlock.
            byte[]? existingBytes = await TryGetXAttrAsync(path, attributeName, offset: 0);
            if (existingBytes is null)
            {
                // No existing value; just zero-init a buffer of length 'size'.
                await SetXAttrInternalAsync(path, attributeName, new byte[size], offset: 0);
                return;
            }

            // The old bytes are kept up to the new size and any extra bytes stay zero. For
            // example, 5 existing bytes cut to size 3 keep 3 bytes, and grown to size 8 they gain
            // 3 zeros.
            var newValue = new byte[size];
            Array.Copy(existingBytes, newValue, Math.Min(size, existingBytes.Length));
            await SetXAttrInternalAsync(path, attributeName, newValue, offset: 0);
        }
    }

    /// <summary>
    /// Takes no semaphore itself, so callers must already hold _writeSemaphore. Both SetXAttrAsync
    /// and TruncateXAttrAsync do.
    /// </summary>
    private async Task SetXAttrInternalAsync(string path, string attributeName, byte[] value, int offset = 0)
    {
        if (FrameExtendedAttributes.ReadOnlyAttributeNames.Contains(attributeName))
        {
            return;
        }

        var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(path);
        if (fileNode is null)
        {
            return;
        }

        string fileNodeId = fileNode.FileNodeId;
        // This check-then-insert is not atomic, and only the writer serialization keeps two nodes'
        // first writes from racing.
        if (!_userDefinedAttributesByFileNodeId.ContainsKey(fileNodeId))
        {
            _userDefinedAttributesByFileNodeId[fileNodeId] = new ExtendedAttributesEntries();
        }

        Dictionary<string, byte[]> userDefinedAttributes = _userDefinedAttributesByFileNodeId[fileNodeId].Entries;

        // Initialize a brand-new buffer if needed
        if (offset == 0 || !userDefinedAttributes.ContainsKey(attributeName))
        {
            lock (userDefinedAttributes)
            {
                userDefinedAttributes[attributeName] = value;
            }
        }

        // Retrieve the existing buffer from user-defined attributes
        byte[] existingBytes = userDefinedAttributes[attributeName];

        // Resize so it can hold offset + newValue.Length
        var newBuffer = new byte[Math.Max(offset + value.Length, existingBytes.Length)];

        // Copy old content into newBuffer
        Array.Copy(existingBytes, newBuffer, existingBytes.Length);

        // Write new chunk at [offset, offset + newValue.Length)
        Array.Copy(value, 0, newBuffer, offset, value.Length);

        // Store the updated buffer back in the dictionary
        lock (userDefinedAttributes)
        {
            userDefinedAttributes[attributeName] = newBuffer;
        }
    }

    /// <summary>
    /// The parameterless primary constructor makes `new ExtendedAttributesEntries()` run the field
    /// initializer. A default(ExtendedAttributesEntries) would instead leave Entries null.
    /// </summary>
    private struct ExtendedAttributesEntries()
    {
        internal readonly Dictionary<string, byte[]> Entries = new Dictionary<string, byte[]>();
    }
}
