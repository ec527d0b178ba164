/*
 * Builds operation ids as "counter-guid" from a shared counter and parses the leading sequence
 * number back out.
 */
using Concurrency;

namespace FileSystemDataGateway.Metadata.Operations;

public class OpIdGenerator
{
    public ThreadSafeCounter Counter { get; } = new ThreadSafeCounter(0);

    public string GenerateOpId()
    {
        return $"{Counter.Increment()}-{Guid.NewGuid().ToString()}";
    }

    public static long ExtractSequenceNumber(string opId)
    {
        int dashIndex = opId.IndexOf('-');
        // The GUID also contains dashes, so only the first dash counts: "42-…" gives 42, and ids
        // without a numeric prefix give 0.
        if (dashIndex > 0 && long.TryParse(opId.AsSpan(0, dashIndex), out long seqNum))
        {
            return seqNum;
        }

        return 0;
    }
}
