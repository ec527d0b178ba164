namespace Concurrency;

public static class ConcurrentSetExtensions
{
    public static ConcurrentSet<T> ToConcurrentSet<T>(this IEnumerable<T> source) where T : notnull
    {
        var set = new ConcurrentSet<T>();
        foreach (var item in source)
        {
            // Duplicates in the source are kept once.
            set.Add(item);
        }

        return set;
    }
}
