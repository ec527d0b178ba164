/*
 * Derives a response header from the request header. It echoes CreditCharge, CommandType and
 * MessageId, and always marks the message as SMB2 sent from server to client.
 */
namespace SmbFileSystem.SmbHeaderSupport;

public static class SmbHeaderResponseExtension
{
    public static SmbHeader CreateResponse
        (this SmbHeader requestHeader, SmbResponseMessage response, bool hasNextCommand)
    {
              var responseFlags = SmbHeaderFlags.SMB2_FLAGS_SERVER_TO_REDIR;

              // Setting the async flag alongside AsyncId keeps Flags consistent with ToBytes,
              // which picks the async layout from AsyncId.
              if (response.AsyncId != null)
              {
                            responseFlags |= SmbHeaderFlags.SMB2_FLAGS_ASYNC_COMMAND;
              }

              // Credits is at least 1 (a request for 0 gets 1, a request for 5 gets 5).
              // NextCommand carries the response length only when another command follows, and a
              // non-null UpdatedContext overrides TreeId and SessionId.
              var header = new SmbHeader
              {
                            SmbProtocolId = SmbProtocolId.Smb2,
                            CreditCharge = requestHeader.CreditCharge,
                            Status = response.Status,
                            CommandType = requestHeader.CommandType,
                            Credits = Math.Max((ushort)1, requestHeader.Credits),
                            Flags = responseFlags,
                            NextCommand = (uint)(hasNextCommand ? response.Length : 0),
                            MessageId = requestHeader.MessageId,
                            TreeId = response.UpdatedContext?.TreeId ?? requestHeader.TreeId,
                            SessionId = response.UpdatedContext?.SessionId ?? requestHeader.SessionId,
                            AsyncId = response.AsyncId
              };
              return header;
    }
}
