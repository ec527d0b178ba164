/*
 * Produces each id as a new random GUID in string form.
 */
using System;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class RandomGuidPhoenixIdProvider : IPhoenixIdProvider
{
    public string NextId()
    {
        return Guid.NewGuid().ToString();
    }
}
