/*
 * Models the SMB2 CREATE request and response, along with the list of create contexts carried by
 * both. A request's contexts come from CreateContexts.Parse, which walks a chain of entries in
 * wire bytes. Each entry's next offset leads to the following entry, and a next offset of zero
 * ends the chain. A response writes its fixed fields, then calls CreateContexts.ToBytes to write
 * the same chain format back out. Typed data is decoded for only four context names; every other
 * entry keeps its name with null data, and entries whose name has no string form are left out when
 * serializing.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using SmbFileSystem.AppleSmbExtensions;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public record CreateRequest : ISmbLoggable
{
    public required string FileName { get; init; }

    public required string? AttributeName { get; init; }

    public required CreateDisposition CreateDisposition { get; init; }

    public required CreateOptions CreateOptions { get; init; }

    public required FileAttributes FileAttributes { get; init; }

    public required CreateContexts Contexts { get; init; }

    string ISmbLoggable.Log(SmbCommandContext ctx) =>
        AttributeName != null
            ? $"{FileName}:{AttributeName}, {CreateDisposition}"
            : $"{FileName}, {CreateDisposition}, {FileAttributes}";

    /// <summary>
    /// Returns the first entry named durable-handle reconnect, or false if there is none; when the
    /// contexts came from Parse, its Data was built by ReconnectDurableHandleRequest.Parse.
    /// </summary>
    public bool TryFindReconnectRequest([NotNullWhen(true)] out CreateContextEntry? entry)
    {
        entry = Contexts.Entries.FirstOrDefault(context =>
            context.Name == CreateContextName.SMB2_CREATE_DURABLE_HANDLE_RECONNECT);

        return entry != null;
    }
}

public record CreateResponse : ISmbCommandResponse, ISmbLoggable
{
    /// <summary>
    /// The protocol fixes this at 89: the 88 bytes of fixed fields written by ToBytes, plus one
    /// byte counted for the variable buffer.
    /// </summary>
    private const ushort StructureSize = 89;

    public SmbCommandContext? UpdatedContext { get; init; }

    public required CreateAction CreateAction { get; init; }

    public required SmbSession.SmbFileHandleId FileHandleId { get; init; }

    public required ulong CreationTime { get; init; }

    public required ulong LastAccessTime { get; init; }

    public required ulong LastWriteTime { get; init; }

    public required ulong ChangeTime { get; init; }

    public required ulong AllocationSize { get; init; }

    public required ulong EndOfFile { get; init; }

    public required FileAttributes FileAttributes { get; init; }

    public required CreateContexts Contexts { get; init; }

    public string? FileNodeId { get; init; }

    public string Log(SmbCommandContext ctx) =>
        FileNodeId != null ? $"fh: {FileHandleId.Guid}, fnid: {FileNodeId}" : $"fh: {FileHandleId.Guid}";

    public ReadOnlyMemory<byte> ToBytes()
    {
        var contextsBytes = Contexts.ToBytes();
        // The fixed fields add up to 2+1+1+4+6*8+4+4+16+4+4 = 88 bytes, and 64 + 88 = 152, which
        // places the contexts right after the body when counted from the start of a 64-byte SMB2
        // header; with no contexts, the offset is written as 0.
        uint createContextsOffset = contextsBytes.Length > 0 ? 152u : 0u;

        return BinaryBuilder.LittleEndian()
            .Append16Bits(StructureSize)
            .AppendByte(0)
            .AppendByte(0)
            .Append32Bits((uint)CreateAction)
            .Append64Bits(CreationTime)
            .Append64Bits(LastAccessTime)
            .Append64Bits(LastWriteTime)
            .Append64Bits(ChangeTime)
            .Append64Bits(AllocationSize)
            .Append64Bits(EndOfFile)
            .Append32Bits((uint)FileAttributes)
            .Append32Bits(0) // Reserved2
            .AppendGuid(FileHandleId.Guid)
            .Append32Bits(createContextsOffset)
            .Append32Bits((uint)contextsBytes.Length)
            .AppendRawBytes(contextsBytes)
            .Build();
    }

    public bool TryFindLeaseResponse([NotNullWhen(true)] out LeaseResponse? leaseResponse) =>
        Contexts.TryFindData(out leaseResponse);

    /// <summary>
    /// True when any context carries the reconnect name, whether or not that entry has data.
    /// </summary>
    public bool IsReconnectResponse() =>
        Contexts.Entries.Any(entry => entry.Name == CreateContextName.SMB2_CREATE_DURABLE_HANDLE_RECONNECT);
}

public record CreateContexts
{
    public ImmutableList<CreateContextEntry> Entries { get; init; } = ImmutableList.Create<CreateContextEntry>();

    public ReadOnlyMemory<byte> ToBytes()
    {
        var builder = BinaryBuilder.LittleEndian();
        for (int i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            // Only the last entry in the list gets a next offset of 0 and no trailing data
            // padding; every earlier entry is padded so the next one starts at its stated offset.
            bool hasNext = i < Entries.Count - 1;
            AppendEntry(builder, entry, hasNext);
        }

        return builder.Build();
    }

    /// <summary>
    /// Picks the first entry whose Data is of type T, so a lease response is found regardless of
    /// where it sits in the list; entries with null Data never match.
    /// </summary>
    public bool TryFindData<T>([NotNullWhen(true)] out T? value)
        where T : ICreateContextData
    {
        value = Entries
            .Where(e => e.Data is T)
            .Select(e => e.Data!)
            .Cast<T>()
            .FirstOrDefault();
        return value != null;
    }

    private static void AppendEntry(BinaryBuilder builder, CreateContextEntry entry, bool hasNext)
    {
        var name = CreateContextNameStringSupport.StringValue(entry.Name);
        if (name == null)
        {
            // Skip appending unknown entries.
            return;
        }

        AppendEntry(builder, entry, name, hasNext);
    }

    private static void AppendEntry(BinaryBuilder builder, CreateContextEntry entry, string name, bool hasNext)
    {
        var nameBytes = Encoding.ASCII.GetBytes(name);
        // For example, a 4-byte name with 4 bytes of padding puts the data at 16 + 4 + 4 = 24 from
        // the entry start.
        ushort namePadding = (ushort)ByteAlignment.Padding(nameBytes.Length, 8);

        // Data types that don't override ToBytes give zero bytes, which makes dataOffset 0 below.
        var dataBytes = entry.Data?.ToBytes() ?? ReadOnlyMemory<byte>.Empty;
        int dataPadding = ByteAlignment.Padding(dataBytes.Length, 8);

        // The next offset is the length of this context entry (header, name, name padding, data, data padding).
        uint nextOffset = (uint)(
            hasNext ? 16 + nameBytes.Length + namePadding + dataBytes.Length + dataPadding : 0
        );

        // The data offset is relative from the start of this entry i.e. the name length + name padding from the header.
        ushort dataOffset = dataBytes.Length > 0 ? (ushort)(16 + nameBytes.Length + namePadding) : (ushort)0;

        // The 16-byte header is next offset (4 bytes), name offset (2, always 16 here), name
        // length (2), reserved (2), data offset (2) and data length (4); the name follows straight
        // after it.
        builder
            .Append32Bits(nextOffset)
            .Append16Bits(16) // Name offset
            .Append16Bits((ushort)nameBytes.Length)
            .AppendPadding(2)
            .Append16Bits(dataOffset)
            .Append32Bits((uint)dataBytes.Length)
            .AppendRawBytes(nameBytes)
            .AppendPadding(namePadding)
            .AppendRawBytes(dataBytes)
            .AppendPadding(hasNext ? dataPadding : 0);
    }

    /// <summary>
    /// Compares entries in order, element by element, because ImmutableList itself does not compare
    /// by contents; GetHashCode hashes the joined entry strings, so lists with equal contents hash
    /// the same.
    /// </summary>
    public virtual bool Equals(CreateContexts? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Entries.SequenceEqual(other.Entries);
    }

    public override int GetHashCode() => EntriesString().GetHashCode();

    public override string ToString() => $"{GetType().Name} {{ {nameof(Entries)} = [ {EntriesString()} ] }}";

    private string EntriesString() => string.Join(", ", Entries);

    public static CreateContexts Parse(ReadOnlyMemory<byte> bytes)
    {
        // An empty buffer gives an empty list without reading any header.
        if (bytes.Length == 0)
        {
            return new CreateContexts();
        }

        return new CreateContexts { Entries = ParseEntries(bytes.Span) };
    }

    private static ImmutableList<CreateContextEntry> ParseEntries(ReadOnlySpan<byte> bytes) =>
        ParseEntries(bytes, ImmutableList.Create<CreateContextEntry>());

    private static ImmutableList<CreateContextEntry> ParseEntries(
        ReadOnlySpan<byte> bytes,
        ImmutableList<CreateContextEntry> currentEntries)
    {
        // Each call slices bytes so the span begins at the current entry, which means every offset
        // read here is relative to that entry's start. Offsets above int.MaxValue are rejected
        // because they get cast to int for slicing.
        uint nextOffset = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        if (nextOffset > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(nextOffset));
        }

        ushort nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4));
        ushort nameLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(6));
        // The name is located through its own offset, so it need not sit right after the header.
        var name = CreateContextNameStringSupport.ParseName(bytes.Slice(nameOffset, nameLength));

        ushort dataOffset = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(10));
        uint dataLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(12));
        if (dataLength > int.MaxValue)
        {
            throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
        }

        // If dataOffset or dataLength reach past the span, Slice throws before any entry is added.
        var dataBytes = bytes.Slice(dataOffset, (int)dataLength);
        var entry = new CreateContextEntry { Name = name, Data = ParseData(name, dataBytes) };
        var entries = currentEntries.Add(entry);

        // Recurses once per entry and collects entries into a new immutable list at each step; for
        // example, a next offset of 40 starts the following entry 40 bytes into the current slice.
        return nextOffset > 0 ? ParseEntries(bytes.Slice((int)nextOffset), entries) : entries;
    }

    /// <summary>
    /// A durable-handle request gets an empty object no matter what its bytes hold, and names
    /// outside these four get null data.
    /// </summary>
    private static ICreateContextData? ParseData(CreateContextName name, ReadOnlySpan<byte> dataBytes) =>
        name switch
        {
            CreateContextName.SMB2_AAPL_CREATE_CONTEXT => AppleCreateContextRequest.Parse(dataBytes),
            CreateContextName.SMB2_CREATE_DURABLE_HANDLE_REQUEST => new CreateDurableHandleRequest(),
            CreateContextName.SMB2_CREATE_DURABLE_HANDLE_RECONNECT => ReconnectDurableHandleRequest.Parse(dataBytes),
            CreateContextName.SMB2_CREATE_REQUEST_LEASE => LeaseRequest.Parse(dataBytes),
            _ => null,
        };
}

public record CreateContextEntry
{
    public required CreateContextName Name { get; init; }

    public ICreateContextData? Data { get; init; }
}

public interface ICreateContextData
{
    /// <summary>
    /// The default gives zero bytes, so data types that carry no payload need no override.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() => ReadOnlyMemory<byte>.Empty;
}
