/*
 * Describes a version stack lookup as one of three outcomes: Found with its assets, NotFound, or
 * Deleted. Found replaces record equality so lists are compared by their contents.
 */
using FrameApi;

namespace FileSystemDataGateway;

public abstract record VersionStackResult
{
    public sealed record Found(IReadOnlyList<FrameAsset> VersionStack) : VersionStackResult
    {
        /// <summary>
        /// The default record equality would compare list references. This compares items in order,
        /// and the hash below combines the same items in the same order.
        /// </summary>
        public bool Equals(Found? other)
        {
            if (other == null)
            {
                return false;
            }

            return VersionStack.SequenceEqual(other.VersionStack);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var item in VersionStack)
            {
                hash.Add(item);
            }


            return hash.ToHashCode();
        }
    }

    public sealed record NotFound : VersionStackResult;

    public sealed record Deleted : VersionStackResult;
}
