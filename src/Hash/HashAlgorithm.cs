/*
 * Computes FNV-1a hashes of a byte array in 64-bit and 32-bit widths. Every byte is XORed into the
 * running value, which is then multiplied by the prime. An empty array returns the offset constant
 * unchanged.
 */
namespace Netcached.Hash
{
    /// <summary>
    /// Class that holds hashing algorithms
    /// </summary>
    internal class HashAlgorithm
    {
        public static ulong HashFNV1a64bits(byte[] bytes)
        {
            const ulong FNV64Offset = 0xcbf29ce484222325;
            const ulong FNV64Prime = 0x100000001b3;

            ulong hash = FNV64Offset;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash = hash ^ (bytes[i]);
                hash *= FNV64Prime;
            }
            return hash;
        }

        public static uint HashFNV1a32bits(byte[] bytes)
        {
            const uint FNV32Offset = 2166136261;
            const uint FNV32Prime = 16777619;

            uint hash = FNV32Offset;
            for (uint i = 0; i < bytes.Length; ++i)
            {
                // The XOR comes before the multiply, which is what makes this the 1a variant of
                // FNV.
                hash = (hash ^ bytes[i]) * FNV32Prime;
            }
            return hash;
        }
    }
}
