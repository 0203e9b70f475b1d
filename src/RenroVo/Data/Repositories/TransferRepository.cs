using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Kodomo.Access;

namespace RenroVo.Data.Repositories
{
    /// <summary>
    /// Stored transfer payloads are JSON text kept beside the SHA-256 hex of their UTF-8 bytes.
    /// </summary>
    public static class TransferRepository
    {
        /// <summary>
        /// Throws InvalidDataException when the payload does not match its hash, so a changed
        /// row is never used.
        /// </summary>
        public static T Decode<T>(string payload, string hash)
        {
            var bytes = Encoding.UTF8.GetBytes(payload ?? "");
            string actual;
            using (var sha = SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The stored transfer payload does not match its hash.");
            return WireJson.Decode<T>(bytes);
        }
    }
}
