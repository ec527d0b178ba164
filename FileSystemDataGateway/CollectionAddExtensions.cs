/*
 * Adds a reference-type value to the collection only when it is non-null; a null value leaves the
 * collection unchanged.
 */
using System.Collections.Generic;

namespace FileSystemDataGateway;

internal static class CollectionAddExtensions
{
    public static void AddIfNotNull<T>(this ICollection<T> collection, T? value) where T : class
    {
        if (value != null)
        {
            collection.Add(value);
        }
    }
}
