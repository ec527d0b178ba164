/*
 * Adds LINQ-style helpers: a mapping that drops null results, a sequential async variant of it,
 * ForEach over any sequence, and None as negated Any.
 */
namespace Prelude;

public static class EnumerableExtensions
{
    public static IEnumerable<TResult> TrySelect<TSource, TResult>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, TResult> mapping)
        where TResult : class
    {
        // The result is lazy, so mapping runs again on each enumeration. The final item! only
        // silences nullable warnings after the filter.
        return enumerable
            .Select(mapping)
            .Where(maybeItem => maybeItem != null)
            .Select(item => item!);
    }

    public static async Task<IEnumerable<TResult>> TrySelectAsync<TSource, TResult>(
        this IEnumerable<TSource> enumerable,
        Func<TSource, Task<TResult>> mapping)
        where TResult : class
    {
        // Each mapping is awaited in turn, so calls never overlap, and results keep source order.
        var results = new List<TResult>();
        foreach (var item in enumerable)
        {
            var result = await mapping(item);
            if (result != null)
            {
                results.Add(result);
            }
        }

        return results;
    }

    public static void ForEach<TElement>(this IEnumerable<TElement> source,
        Action<TElement> action)
    {
        foreach (var element in source)
        {
            action(element);
        }
    }

    public static bool None<TSource>(
        this IEnumerable<TSource> source,
        Func<TSource, bool> predicate)
    {
        // An empty source gives true.
        return !source.Any(predicate);
    }
}
