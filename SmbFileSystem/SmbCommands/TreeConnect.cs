/*
 * Handles an SMB2 tree connect. The share path is decoded from the request payload and accepted
 * only if it names this host's configured mount; on success the returned context gets a fresh
 * random tree id. The response body describes a disk share with no caching.
 */
using System.Buffers.Binary;
using System.Text;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbCommands;

public class TreeConnect(MacOsSmbVolumeConfig volumeConfig, IRandomIdGenerator generator)
    : ISmbCommandExecutor<TreeConnectRequest>, ISmbCommandParse<TreeConnectRequest>
{
    public TreeConnectRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var requestSpan = requestPayload.Span;

        // The path length in bytes sits at payload offset 6, and the UTF-16LE path is read from
        // offset 8, so a length of 30 gives 15 characters.
        var pathLength = BinaryPrimitives.ReadUInt16LittleEndian(requestSpan[6..]);

        var pathSpan = requestSpan.Slice(8, pathLength);
        var pathString = Encoding.Unicode.GetString(pathSpan);

        return new TreeConnectRequest
        {
            Path = pathString
        };
    }

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext context, TreeConnectRequest request)
    {
        // The comparison below is ordinal and case-sensitive, and only the mount name is
        // upper-cased, so host "srv" with mount "data" requires exactly \\srv\DATA.
        var path = @"\\" + volumeConfig.HostName + @"\" + volumeConfig.MountName.ToUpper();

        // Make sure the path is what we expect
        if (request.Path != path)
            return
                Task.FromResult<ISmbCommandResponse>(
                    new TreeConnectResponse(SmbStatus.STATUS_BAD_NETWORK_NAME));

        // update the id of the tree connected to the user session
        return Task.FromResult<ISmbCommandResponse>(
            new TreeConnectResponse(SmbStatus.STATUS_SUCCESS)
            {
                UpdatedContext = context with
                {
                    TreeId = generator.Generate32Bits()
                }
            }
        );
    }
}

public record TreeConnectRequest : ISmbLoggable
{
    public string Path { get; init; } = "";

    public string Log(SmbCommandContext _)
    {
        return "path: " + Path;
    }
}

public record TreeConnectResponse(SmbStatus SmbStatus) : ISmbCommandResponse
{
    /// <summary>
    /// Left null on a rejected path, so that response carries no new tree id.
    /// </summary>
    public SmbCommandContext? UpdatedContext { get; init; } = null;

    public ReadOnlyMemory<byte> ToBytes()
    {
        // The fields total 2+1+1+4+4+4 = 16 bytes, matching the declared structure size, and
        // maximal access is sent with all 32 bits set.
        return BinaryBuilder.LittleEndian()
            .Append16Bits(16) // structure size
            .AppendByte(0x01) // share type : SMB2_SHARE_TYPE_DISK
            .AppendByte(0x00)
            .Append32Bits(0x30) // share flags : SMB2_SHAREFLAG_NO_CACHING
            .Append32Bits(0x00) // capabilities
            .Append32Bits(uint.MaxValue) // maximal access 
            .Build();
    }
}
