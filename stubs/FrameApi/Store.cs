// Stand-in for the remote Frame API (mounted-storage REST, S3-like part storage, CDN): the state it keeps.
// One account/project in memory; content objects are files in a temp folder. Shapes follow the FrameApiClient.
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;

namespace FrameApiStandIn;

public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class Asset
{
    public required string Id { get; init; }
    public string? ParentId { get; set; }
    public required string Name { get; set; }
    public required string Type { get; init; } // FILE | FOLDER | VERSION_STACK
    public long Seq { get; init; }
    public long? Size { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? LastModifiedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public string Status { get; set; } = "created";
    public string? Opaque { get; set; }
    public string? StackId { get; set; }        // FILE: the VERSION_STACK it belongs to
    public List<string> Versions { get; } = []; // VERSION_STACK: version ids, newest first
    public string? Blob { get; set; }           // FILE: content object id
    public string ContentType { get; set; } = "application/octet-stream";
}

public sealed class Store : IDisposable
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Asset> _assets = new();
    private readonly Dictionary<(string, int), (string Blob, string Md5)> _uploaded = new(), _copied = new();
    private readonly Dictionary<string, string[]> _shares = new();
    private long _seq;

    public string AccountId { get; }
    public string ProjectId { get; }
    public string ProjectName { get; }
    public string RootId { get; }
    public string BlobDir { get; } = Directory.CreateTempSubdirectory("frame-standin-").FullName;

    /// <summary>Raised (outside the lock) for every changed asset: (id, parentFolderId).</summary>
    public event Action<string, string?>? Changed;

    public Store(string accountId, string projectId, string projectName)
    {
        (AccountId, ProjectId, ProjectName) = (accountId, projectId, projectName);
        RootId = NewAsset("FOLDER", null, projectName).Id;
    }

    public void Dispose()
    {
        try { Directory.Delete(BlobDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static DateTimeOffset Now()
    {
        var t = DateTimeOffset.UtcNow.Ticks;
        return new DateTimeOffset(t - t % 10, TimeSpan.Zero);
    }

    public static string Iso(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    public static DateTimeOffset ParseIso(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : throw new ApiError(400, $"bad date '{s}'");

    // ---- blobs (immutable content objects in BlobDir) ----
    public string BlobPath(string blob) => Path.Combine(BlobDir, blob);

    /// <summary>Streams <paramref name="source"/> into a new blob; returns its id, length and lowercase MD5 hex.</summary>
    public async Task<(string Blob, long Length, string Md5)> WriteBlobAsync(Stream source, long? take = null, CancellationToken ct = default)
    {
        var blob = Guid.NewGuid().ToString("N");
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        await using var file = File.Create(BlobPath(blob));
        var buffer = new byte[81920];
        long total = 0;
        while (take is null || total < take)
        {
            var n = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, (take ?? long.MaxValue) - total)), ct);
            if (n == 0) break;
            md5.AppendData(buffer, 0, n);
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            total += n;
        }
        if (take is not null && total < take) throw new ApiError(416, "source shorter than range");
        return (blob, total, Convert.ToHexStringLower(md5.GetHashAndReset()));
    }

    private void DropBlob(string? blob)
    {
        if (blob != null) try { File.Delete(BlobPath(blob)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // ---- lookups and wire shapes ----
    private Asset NewAsset(string type, string? parentId, string name)
    {
        var now = Now();
        var a = new Asset { Id = Guid.NewGuid().ToString(), Type = type, ParentId = parentId, Name = name, Seq = ++_seq, CreatedAt = now, UpdatedAt = now };
        if (type == "FILE") a.ContentType = ContentTypes.TryGetContentType(name, out var ct) ? ct : "application/octet-stream";
        _assets[a.Id] = a;
        return a;
    }

    private Asset Get(string id) => _assets.TryGetValue(id, out var a) ? a : throw new ApiError(404, $"asset {id} not found");
    private Asset Top(Asset a) => a.StackId != null ? _assets[a.StackId] : a;
    private Asset Head(Asset a) => a.Type == "VERSION_STACK" && a.Versions.Count > 0 ? _assets[a.Versions[0]] : a;

    private object J(Asset a)
    {
        var h = Head(a);
        return new
        {
            id = a.Id, parentFolderId = a.ParentId, name = h.Name, type = a.Type, size = h.Size,
            createdAt = Iso(a.CreatedAt), updatedAt = Iso(h.UpdatedAt > a.UpdatedAt ? h.UpdatedAt : a.UpdatedAt),
            lastModifiedAt = h.LastModifiedAt is { } l ? Iso(l) : null, deletedAt = a.DeletedAt is { } d ? Iso(d) : null,
            status = h.Status, opaqueMetadata = h.Opaque, accountId = AccountId, projectId = ProjectId
        };
    }

    private object SourceUpdates(Asset a)
    {
        var stack = a.Type == "VERSION_STACK" ? a : a.StackId != null ? _assets[a.StackId] : null;
        return stack is null ? new { updatedAsset = J(a) } : new { updatedVersionStack = stack.Versions.Select(v => J(_assets[v])).ToList() };
    }

    private static object Page(List<object> items, int after, int size, Func<int, string> next) =>
        new { data = items.Skip(after).Take(size).ToList(), links = new { next = after + size < items.Count ? next(after + size) : null } };

    /// <summary>Runs a change under the lock, then reports every asset it touched.</summary>
    private T Mutate<T>(Func<HashSet<Asset>, T> change)
    {
        var touched = new HashSet<Asset>();
        List<(string, string?)> report;
        T result;
        lock (_gate)
        {
            result = change(touched);
            report = touched.Select(a => (a.Id, a.ParentId)).ToList();
        }
        foreach (var (id, parent) in report) Changed?.Invoke(id, parent);
        return result;
    }

    private T Read<T>(Func<T> read) { lock (_gate) return read(); }

    // ---- REST: reads ----
    public object Project() => Read(() => new { data = new { projectId = ProjectId, name = ProjectName, rootAsset = new { id = RootId, updatedAt = Iso(_assets[RootId].UpdatedAt) } } });

    public object AssetById(string id) => Read(() => new { data = J(Get(id)) });

    public object Bulk(List<string> ids) => ids.Count > 1000 ? throw new ApiError(400, "at most 1000 ids")
        : Read(() => new { data = ids.Select(id => new { id, value = _assets.TryGetValue(id, out var a) ? J(a) : null }).ToList() });

    public object Children(string folderId, int pageSize, string? after, string basePath) => Read(() =>
    {
        var f = Get(folderId);
        if (f.Type != "FOLDER") throw new ApiError(422, "not a folder");
        var cursor = long.TryParse(after, out var c) ? c : 0;
        var rows = _assets.Values.Where(a => a.ParentId == folderId && a.StackId == null && a.DeletedAt == null && a.Seq > cursor)
            .OrderBy(a => a.Seq).Take(pageSize + 1).ToList();
        var more = rows.Count > pageSize;
        rows = rows.Take(pageSize).ToList();
        return new
        {
            data = rows.Select(J).ToList(),
            links = new { next = more ? $"{basePath}/folders/{folderId}/assets?page_size={pageSize}&include_metadata=true&after={rows[^1].Seq}" : null }
        };
    });

    public object VersionStack(string id, int pageSize, string? after, string basePath) => Read(() =>
    {
        var a = Get(id);
        var stack = a.Type == "VERSION_STACK" ? a : a.StackId != null ? _assets[a.StackId] : null;
        var items = stack is null ? [J(a)] : stack.Versions.Select(v => J(_assets[v])).ToList();
        return Page(items, int.TryParse(after, out var c) ? c : 0, pageSize,
            n => $"{basePath}/assets/{id}/versions?page_size={pageSize}&include_metadata=true&after={n}");
    });

    /// <summary>The content object an id serves: its own, or its stack's head's.</summary>
    public string? ContentBlob(string id) => Read(() => Head(Get(id)).Blob);

    // ---- REST: changes ----
    public object Create(string parentId, string? name, string? type, string? originalId, bool? zeroBytes, string? opaque, bool v2, string baseUrl) => Mutate(ch =>
    {
        var parent = Get(parentId);
        if (parent.Type != "FOLDER" || parent.DeletedAt != null) throw new ApiError(422, "parent is not a live folder");
        if (string.IsNullOrEmpty(name) || type is not ("FILE" or "FOLDER")) throw new ApiError(400, "name and type FILE|FOLDER required");
        var original = type == "FILE" && originalId != null ? CheckOriginal("FILE", Get(originalId)) : null;
        var a = NewAsset(type, parentId, name);
        a.Opaque = opaque;
        ch.Add(a);
        if (type == "FOLDER") return (object)new { data = new { assetId = a.Id, sourceAsset = new { updatedAsset = J(a) } } };
        if (original != null)
        {
            if (zeroBytes == true) SoftDelete(Top(original), ch);
            else Join(a, original, ch);
        }
        var data = new Dictionary<string, object?> { ["assetId"] = a.Id, ["contentType"] = a.ContentType, ["sourceAsset"] = SourceUpdates(a) };
        if (!v2) { data["url"] = $"{baseUrl}/storage/objects/{a.Id}"; data["expiresAt"] = Iso(Now().AddHours(1)); }
        if (original != null) data["originalAsset"] = new { updatedAsset = J(original) };
        return new { data };
    });

    /// <summary>Refuses, before anything changes, what Join would refuse.</summary>
    private Asset CheckOriginal(string joiningType, Asset x) =>
        joiningType == "FOLDER" ? throw new ApiError(422, "a folder cannot join a version stack")
        : x.Type == "FOLDER" && x.DeletedAt == null ? throw new ApiError(422, "original is not a file") : x;

    /// <summary>Makes <paramref name="y"/> (a file, or every version of a stack) the newest version(s) of x's stack.</summary>
    private void Join(Asset y, Asset x, HashSet<Asset> ch)
    {
        if (y.Type == "FOLDER") throw new ApiError(422, "a folder cannot join a version stack");
        if (Top(x).DeletedAt != null) { Detach(y, ch); return; } // a deleted original: y just stands where it was put
        var s = x.Type == "VERSION_STACK" ? x : x.StackId != null ? _assets[x.StackId] : null;
        if (s == null)
        {
            if (x.Type != "FILE") throw new ApiError(422, "original is not a file");
            if (x == y) return;
            s = NewAsset("VERSION_STACK", x.ParentId, x.Name);
            s.CreatedAt = x.CreatedAt;
            x.StackId = s.Id;
            s.Versions.Add(x.Id);
            ch.Add(x);
        }
        if (y == s || y.StackId == s.Id) return;
        var joining = y.Type == "VERSION_STACK" ? y.Versions.AsEnumerable().Reverse().Select(v => _assets[v]).ToList() : [y];
        if (y.Type == "VERSION_STACK") { y.Versions.Clear(); y.DeletedAt = Now(); ch.Add(y); }
        foreach (var v in joining)
        {
            Detach(v, ch);
            (v.StackId, v.ParentId, v.UpdatedAt) = (s.Id, s.ParentId, Now());
            s.Versions.Insert(0, v.Id);
            ch.Add(v);
        }
        s.UpdatedAt = Now();
        ch.Add(s);
    }

    private void Detach(Asset v, HashSet<Asset> ch)
    {
        if (v.StackId == null || !_assets[v.StackId].Versions.Remove(v.Id)) return;
        var old = _assets[v.StackId];
        if (old.Versions.Count == 0) old.DeletedAt = Now();
        v.StackId = null;
        ch.Add(old);
        ch.Add(v);
    }

    private void SoftDelete(Asset t, HashSet<Asset> ch)
    {
        var now = Now();
        var folders = new Queue<string>();
        void Mark(Asset a)
        {
            if (a.DeletedAt != null) return;
            (a.DeletedAt, a.UpdatedAt) = (now, now);
            ch.Add(a);
            if (a.Type == "FOLDER") folders.Enqueue(a.Id);
            foreach (var v in a.Versions) Mark(_assets[v]);
        }
        Mark(t);
        while (folders.TryDequeue(out var f))
            foreach (var c in _assets.Values.Where(c => c.ParentId == f).ToList()) Mark(c);
    }

    private void RequireHeadOrPlain(Asset a)
    {
        if (a.StackId != null && _assets[a.StackId].Versions[0] != a.Id) throw new ApiError(422, "asset is not the head of its version stack");
        if (a.Id == RootId) throw new ApiError(403, "the project root cannot be changed");
    }

    private object Moved(Asset a, Asset? original) => original is null
        ? new { data = (object)new { sourceAsset = SourceUpdates(a) } }
        : new { data = (object)new { sourceAsset = SourceUpdates(a), originalAsset = new { updatedAsset = J(original) } } };

    /// <summary>With an original, the addressed asset (a version alone, a stack whole) joins the original's stack; else its top row changes.</summary>
    private Asset Unit(Asset a, Asset? original) => original != null ? a : Top(a);

    public object Move(string id, string? destId, string? originalId) => Mutate(ch =>
    {
        var a = Get(id);
        if (a.Id == RootId) throw new ApiError(403, "the project root cannot be moved");
        var dest = Get(destId ?? throw new ApiError(400, "destinationParentId required"));
        if (dest.Type != "FOLDER" || dest.DeletedAt != null) throw new ApiError(422, "destination is not a live folder");
        var original = originalId != null && originalId != id ? CheckOriginal(a.Type, Get(originalId)) : null;
        var t = Unit(a, original);
        for (var p = dest; p != null; p = p.ParentId != null ? _assets[p.ParentId] : null)
            if (p == t) throw new ApiError(422, "cannot move a folder into itself");
        (t.ParentId, t.UpdatedAt) = (dest.Id, Now());
        foreach (var v in t.Versions.Select(v => _assets[v])) { v.ParentId = dest.Id; ch.Add(v); }
        ch.Add(t);
        if (original != null) Join(t, original, ch);
        return Moved(a, original);
    });

    public object Rename(string id, string? name, string? originalId) => Mutate(ch =>
    {
        var a = Get(id);
        RequireHeadOrPlain(a);
        if (string.IsNullOrEmpty(name)) throw new ApiError(400, "name required");
        var original = originalId != null && originalId != id ? CheckOriginal(a.Type, Get(originalId)) : null;
        var t = Unit(a, original);
        (t.Name, t.UpdatedAt) = (name, Now());
        foreach (var v in t.Versions.Select(v => _assets[v])) { (v.Name, v.UpdatedAt) = (name, Now()); ch.Add(v); }
        ch.Add(t);
        if (original != null) Join(t, original, ch);
        return Moved(a, original);
    });

    public object Delete(string id) => Mutate(ch =>
    {
        var a = Get(id);
        RequireHeadOrPlain(a);
        SoftDelete(Top(a), ch);
        return new { data = J(a) };
    });

    public object SetLastModifiedAt(string id, string? lastModifiedAt) => Mutate(ch =>
    {
        var a = Get(id);
        var h = Head(a);
        (h.LastModifiedAt, h.UpdatedAt) = (ParseIso(lastModifiedAt ?? throw new ApiError(400, "lastModifiedAt required")), Now());
        ch.Add(h);
        ch.Add(a);
        return new { data = J(a) };
    });

    public object SetOpaqueMetadata(string id, string? opaque) => Mutate(ch =>
    {
        var a = Get(id);
        var h = Head(a);
        if (opaque == null) throw new ApiError(400, "data (a string) required");
        if (h.Opaque != null) throw new ApiError(409, "opaque metadata is already set");
        (h.Opaque, h.UpdatedAt) = (opaque, Now());
        ch.Add(h);
        ch.Add(a);
        return new { data = J(a) };
    });

    public object Share(string[]? assetIds) => Read(() =>
    {
        if (assetIds is not { Length: > 0 }) throw new ApiError(400, "assetIds required");
        foreach (var id in assetIds) Get(id);
        var shareId = Guid.NewGuid().ToString();
        _shares[shareId] = assetIds;
        return new { data = new { shareId } };
    });

    public string[]? SharedAssetNames(string shareId) => Read(() =>
        _shares.TryGetValue(shareId, out var ids) ? ids.Select(i => Head(_assets[i]).Name).ToArray() : null);

    public string? NameOf(string id) => Read(() => _assets.TryGetValue(id, out var a) ? Head(a).Name : null);

    // ---- multipart upload ----
    public record UrlPart(int Number, string? OriginalAssetId, UrlRange? Range);
    public record UrlRange(ulong Start, ulong End);

    public object BatchUrls(string id, List<UrlPart>? parts, string baseUrl) => Read(() =>
    {
        var a = Get(id);
        if (a.Type != "FILE") throw new ApiError(422, "not a file");
        if (parts is not { Count: > 0 and <= 1000 }) throw new ApiError(400, "1 to 1000 parts required");
        var expiresAt = Iso(Now().AddHours(1));
        return new
        {
            parts = parts.Select(p =>
            {
                if (p.Number is < 1 or > 10000) throw new ApiError(400, $"part number {p.Number} out of range");
                var copyUrl = $"{baseUrl}/storage/copy/{id}/{p.Number}?src=";
                if (p.OriginalAssetId == null)
                {
                    var src = $"parts/{id}/{p.Number}";
                    var partUrl = $"{baseUrl}/storage/{src}";
                    return (object)new { number = p.Number, expiresAt, copySource = src, copyUrl = copyUrl + Uri.EscapeDataString(src), uploadUrl = partUrl, downloadUrl = partUrl };
                }
                var o = Head(Get(p.OriginalAssetId));
                var blob = o.Blob ?? throw new ApiError(422, $"asset {o.Id} has no content");
                var range = p.Range ?? new UrlRange(0, (ulong)Math.Max(0, (o.Size ?? 0) - 1));
                var source = $"content/{blob}";
                return new { number = p.Number, expiresAt, copySource = source, copyUrl = copyUrl + Uri.EscapeDataString(source), copySourceRange = $"bytes={range.Start}-{range.End}" };
            }).ToList()
        };
    });

    /// <summary>Stores an uploaded part (replacing any earlier one) and returns its MD5.</summary>
    public async Task<string> PutPartAsync(string id, int number, Stream body, CancellationToken ct)
    {
        Read(() => Get(id));
        var (blob, _, md5) = await WriteBlobAsync(body, ct: ct);
        string? old = null;
        lock (_gate)
        {
            if (_uploaded.TryGetValue((id, number), out var prev)) old = prev.Blob;
            _uploaded[(id, number)] = (blob, md5);
        }
        DropBlob(old);
        return md5;
    }

    public string? PartBlob(string id, int number) => Read(() => _uploaded.TryGetValue((id, number), out var p) ? p.Blob : null);

    /// <summary>The blob a copy URL's src names: an uploaded part or an asset's content object.</summary>
    public string? CopySourceBlob(string src) => Read(() => src.Split('/') switch
    {
        ["parts", var id, var n] when int.TryParse(n, out var num) => _uploaded.TryGetValue((id, num), out var p) ? p.Blob : null,
        ["content", var blob] when File.Exists(BlobPath(blob)) => blob,
        _ => null
    });

    public void SetCopiedPart(string id, int number, string blob, string md5)
    {
        string? old = null;
        lock (_gate)
        {
            Get(id);
            if (_copied.TryGetValue((id, number), out var prev)) old = prev.Blob;
            _copied[(id, number)] = (blob, md5);
        }
        DropBlob(old);
    }

    public record CompletePart(int Number, string Etag);

    public async Task<object> CompleteAsync(string id, List<CompletePart>? parts, string? lastModifiedAt, long? filesize, CancellationToken ct)
    {
        if (parts is not { Count: > 0 }) throw new ApiError(400, "parts required");
        var blobs = Read(() =>
        {
            Get(id);
            return parts.OrderBy(p => p.Number).Select(p =>
                _copied.TryGetValue((id, p.Number), out var c) && c.Md5 == p.Etag.Trim('"')
                    ? c.Blob : throw new ApiError(400, $"part {p.Number}: no copied part with etag {p.Etag}")).ToList();
        });
        if (blobs.Count != parts.Select(p => p.Number).Distinct().Count()) throw new ApiError(400, "duplicate part numbers");
        var content = (Blob: Guid.NewGuid().ToString("N"), Length: 0L);
        await using (var file = File.Create(BlobPath(content.Blob)))
        {
            foreach (var b in blobs)
                await using (var part = File.OpenRead(BlobPath(b))) await part.CopyToAsync(file, ct);
            content.Length = file.Length;
        }
        if (filesize != null && content.Length != filesize)
        {
            DropBlob(content.Blob);
            throw new ApiError(400, $"parts hold {content.Length} bytes, filesize is {filesize}");
        }
        var lm = lastModifiedAt != null ? ParseIso(lastModifiedAt) : (DateTimeOffset?)null;
        var (result, drop) = Mutate(ch =>
        {
            var a = Get(id);
            (a.Blob, a.Size, a.Status, a.UpdatedAt) = (content.Blob, content.Length, "uploaded", Now());
            if (lm != null) a.LastModifiedAt = lm;
            ch.Add(a);
            if (a.StackId != null) ch.Add(_assets[a.StackId]);
            var keys = _uploaded.Keys.Concat(_copied.Keys).Where(k => k.Item1 == id).Distinct().ToList();
            var dropped = keys.SelectMany(k => new string?[] { _uploaded.GetValueOrDefault(k).Blob, _copied.GetValueOrDefault(k).Blob }).ToList();
            keys.ForEach(k => { _uploaded.Remove(k); _copied.Remove(k); });
            return ((object)new { data = J(a) }, dropped);
        });
        drop.ForEach(DropBlob);
        return result;
    }

    /// <summary>The single PUT of a non-multipart file: sets its whole content.</summary>
    public async Task<string> PutObjectAsync(string id, Stream body, CancellationToken ct)
    {
        Read(() => Get(id));
        var (blob, length, md5) = await WriteBlobAsync(body, ct: ct);
        Mutate(ch =>
        {
            var a = Get(id);
            (a.Blob, a.Size, a.Status, a.UpdatedAt) = (blob, length, "uploaded", Now());
            ch.Add(a);
            if (a.StackId != null) ch.Add(_assets[a.StackId]);
            return 0;
        });
        return md5;
    }

    // ---- seeding and direct access (for the CLI's --seed-dir and for in-process tests) ----
    public string AddFolder(string parentId, string name) => Mutate(ch =>
    {
        var a = NewAsset("FOLDER", Get(parentId).Id, name);
        ch.Add(a);
        return a.Id;
    });

    public string AddFile(string parentId, string name, byte[] content, string? opaqueMetadata = null)
    {
        var (blob, length, _) = WriteBlobAsync(new MemoryStream(content)).GetAwaiter().GetResult();
        return Mutate(ch =>
        {
            var a = NewAsset("FILE", Get(parentId).Id, name);
            (a.Blob, a.Size, a.Status, a.Opaque, a.LastModifiedAt) = (blob, length, "uploaded", opaqueMetadata, a.CreatedAt);
            ch.Add(a);
            return a.Id;
        });
    }

    public void SeedFrom(string dir, string? parentId = null)
    {
        parentId ??= RootId;
        foreach (var d in Directory.GetDirectories(dir).Order()) SeedFrom(d, AddFolder(parentId, Path.GetFileName(d)));
        foreach (var f in Directory.GetFiles(dir).Order()) AddFile(parentId, Path.GetFileName(f), File.ReadAllBytes(f));
    }

    /// <summary>Id of the live child at a '/'-separated path from the root (a stack's id for a stacked file), or null.</summary>
    public string? FindId(string path) => Read(() =>
    {
        var id = RootId;
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = _assets.Values.Where(a => a.ParentId == id && a.StackId == null && a.DeletedAt == null && Head(a).Name == part)
                .MaxBy(a => a.Seq);
            if (child == null) return null;
            id = child.Id;
        }
        return id;
    });

    public byte[]? ReadContent(string id) => ContentBlob(id) is { } b ? File.ReadAllBytes(BlobPath(b)) : null;
}
