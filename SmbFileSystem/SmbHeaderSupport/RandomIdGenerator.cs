/*
 * Produces random ids from the cryptographic generator, each with its top bit cleared.
 */
using System.Security.Cryptography;

namespace SmbFileSystem.SmbHeaderSupport;

public class RandomIdGenerator : IRandomIdGenerator
{
    public uint Generate32Bits() => (uint) RandomNumberGenerator.GetInt32(int.MaxValue);

    public ulong Generate64Bits() => BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) & (ulong) long.MaxValue;
}
