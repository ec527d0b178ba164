/*
 * Metadata operation that creates a named node under a parent identity.
 */
namespace FileSystemDataGateway.Metadata.Operations;

public interface ICreateOperation : IMetadataOperation
{
    public IFileNodeIdentity FileIdentity { get; }

    public IFileNodeIdentity ParentFileNodeIdentity { get; }

    public string Name { get; }
}
