/*
 * Declares an internal provider with an async, cancellable get-or-create of the RootEncryptionKey
 * and a synchronous Get.
 */
#nullable enable
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace FileSystemDataGateway.ResumableUploads;

internal interface IRootEncryptionKeyProvider
{
    Task<RootEncryptionKey> GetOrCreateAsync(CancellationToken token);
    RootEncryptionKey Get();
}
