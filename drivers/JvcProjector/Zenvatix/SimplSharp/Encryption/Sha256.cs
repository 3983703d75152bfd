using System;
using System.Security.Cryptography;

namespace Zenvatix.SimplSharp.Encryption
{
    /// <summary>
    /// SHA-256 of the data added to it.
    /// </summary>
    internal sealed class Sha256
    {
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void AddData(byte[] data, uint offset, uint count)
        {
            hash.AppendData(data, (int)offset, (int)count);
        }

        /// <summary>
        /// The 32-byte hash of the data added so far.
        /// </summary>
        public byte[] GetHash()
        {
            return hash.GetHashAndReset();
        }

        /// <summary>
        /// The bytes as hexadecimal text.
        /// </summary>
        public static string ArrayToString(byte[] data)
        {
            return Convert.ToHexString(data);
        }
    }
}
