/*
 * Runs the two-step NTLM session setup. Parse extracts the embedded NTLM message and the previous
 * session id. HandleAsync answers a negotiate message with a challenge and
 * STATUS_MORE_PROCESSING_REQUIRED. It answers an authenticate message with success, the guest flag
 * and a fresh random session id in the updated context.
 */
namespace SmbFileSystem.SmbCommands;

using System.Buffers.Binary;
using DateTimeSupport;
using SmbFileSystem.Ntlm;
using static SmbFileSystem.Ntlm.NtlmPayloads;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSupport;

public class SessionSetup(ITimeSource timeSource, IRandomIdGenerator generator)
    : ISmbCommandExecutor<SessionSetupRequest>, ISmbCommandParse<SessionSetupRequest>
{
    public SessionSetupRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var requestPayloadSpan = requestPayload.Span;
        // The security buffer offset and length sit at bytes 12 and 14. The offset counts from the
        // start of the message, which is why SmbHeader.Length is subtracted below to index into
        // the payload.
        var ntlmRequestOffset = BinaryPrimitives.ReadUInt16LittleEndian(requestPayloadSpan[12..]);
        var ntlmRequestLength = BinaryPrimitives.ReadUInt16LittleEndian(requestPayloadSpan[14..]);

        Request? ntlmRequest = null;
        // A zero length leaves NtlmRequest null, which HandleAsync rejects.
        if (ntlmRequestLength > 0)
        {
            var ntlmRequestBytes = requestPayloadSpan.Slice(ntlmRequestOffset - SmbHeader.Length, ntlmRequestLength)
                .ToArray();
            ntlmRequest = Request.Parse(ntlmRequestBytes);
        }

        var previousSessionId = BinaryPrimitives.ReadUInt64LittleEndian(requestPayloadSpan[16..]);

        return new SessionSetupRequest
        {
            PreviousSessionId = previousSessionId,
            NtlmRequest = ntlmRequest
        };
    }

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext context, SessionSetupRequest request)
    {
        var ntlmRequest = request.NtlmRequest;

        SessionSetupResponse response;
        switch (ntlmRequest?.MessageType)
        {
            case MessageType.Negotiate:
                response = new SessionSetupResponse(SmbStatus.STATUS_MORE_PROCESSING_REQUIRED)
                {
                    SessionFlags = Smb2SessionFlags.None,
                    NtlmResponse = Response.BuildChallenge(timeSource, ntlmRequest)
                };
                break;
            case MessageType.Authenticate:
                response = new SessionSetupResponse(SmbStatus.STATUS_SUCCESS)
                {
                    SessionFlags = Smb2SessionFlags.IsGuest,
                    UpdatedContext = context with
                    {
                        SessionId = generator.Generate64Bits()
                    }
                };
                break;
            // A missing NTLM message or any other message type is answered with
            // STATUS_NOT_SUPPORTED.
            default:
                throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
        }

        return Task.FromResult<ISmbCommandResponse>(response);
    }
}
