/*
 * Encodes named streams, each with a size, as a chain of little-endian records. Every record
 * except the last holds the offset of the next one. ToBytes walks Entries in order, and
 * AppendEntry writes one record into the shared builder, padding it to an 8-byte boundary when
 * another record follows. Equality, hashing and ToString depend on the entries' contents, not on
 * the array reference.
 */
using SmbFileSystem.BinarySupport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileStreamInformation : IFileSystemInformation
{
    public required Entry[] Entries;

    /// <summary>
    /// This comes to 24 bytes of fixed fields before each stream name.
    /// </summary>
    private const uint FieldsOffset = sizeof(uint) // next entry offset
        + sizeof(uint) // length of stream name
        + sizeof(ulong) // allocation size
        + sizeof(ulong) // end of file
        ;

    public ReadOnlyMemory<byte> ToBytes()
    {
        var writer = BinaryBuilder.LittleEndian();

        for (var i = 0; i < Entries.Length; i++)
        {
            var entry = Entries[i];
            // Only the last entry gets a zero offset and no padding. An empty Entries array
            // produces no bytes.
            var hasNext = i < Entries.Length - 1;
            AppendEntry(writer, entry, hasNext);
        }

        return writer.Build();
    }

    private void AppendEntry(BinaryBuilder builder, Entry entry, bool hasNext)
    {
        // The name is wrapped as :name:$DATA and encoded as UTF-16 little-endian.
        var absoluteFilename = ":" + entry.Name + ":$DATA";
        var bytes = Encoding.Unicode.GetBytes(absoluteFilename);

        var length = (uint)(bytes.Length + FieldsOffset);

        // For the name foo, :foo:$DATA is 20 bytes, so length is 44, padding is 4 and
        // nextEntryOffset is 48.
        var padding = hasNext ? ByteAlignment.Padding(length, 8) : 0;
        var nextEntryOffset = hasNext ? length + padding : 0;

        // Both size fields are written from entry.Size.
        builder
            .Append32Bits(nextEntryOffset)
            .Append32Bits((uint)bytes.Length)
            .Append64Bits(entry.Size)
            .Append64Bits(entry.Size)
            .AppendRawBytes(bytes)
            .AppendPadding((int)padding);
    }

    public virtual bool Equals(FileStreamInformation? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Entry is a record, so SequenceEqual compares names and sizes in order.
        return Entries.SequenceEqual(other.Entries);
    }

    public override int GetHashCode()
    {
        // The hash comes from the same entry strings, so equal entry sequences give equal hashes.
        return EntriesString().GetHashCode();
    }

    public override string ToString()
    {
        return "FileStreamInformation{Entries: [" + EntriesString() + "]}";
    }

    private string EntriesString()
    {
        return string.Join(", ", Entries.Select(it => it.ToString()));
    }

    /// <inheritdoc cref="Entry.Entry(KeyValuePair{string, byte[]})"/>
    public record Entry(string Name, ulong Size)
    {
        /// <summary>
        /// Creates an entry from an extended attribute's name and value.
        /// </summary>
        /// <param name="extendedAttribute">The extended attribute name and its value.</param>
        public Entry(KeyValuePair<string, byte[]> extendedAttribute) : this(extendedAttribute.Key, (ulong)extendedAttribute.Value.Length)
        {
        }
    }
}
