/*
 * Contract for asynchronously checking whether something at a socket path is alive.
 */
using System.Net.Sockets;
using DateTimeSupport;
using Prelude;
using WebSupport.Encryption;

namespace VoyagerWindows;

public interface ILivenessCheck
{
    Task<bool> IsAlive(string socketPath, CancellationToken token);
}
