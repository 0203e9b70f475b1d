using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenroVo.Services
{
    /// <summary>
    /// The report key of one database: an RSA key kept in a file beside it. The cloud learns its
    /// public half when the report address is confirmed, and reports and cloud proofs are signed
    /// with it. Retire deletes it; the next use makes a new key, which must be confirmed again.
    /// </summary>
    public sealed class ReportIdentity
    {
        private readonly string path;
        private readonly object gate = new object();
        private RSACryptoServiceProvider rsa;

        public ReportIdentity(string databasePath) { path = databasePath + ".informes.key"; }

        public RSAParameters PublicKey() { lock (gate) return Key().ExportParameters(false); }

        /// <summary>First 16 bytes of the SHA-256 of the modulus, in hex.</summary>
        public string KeyId
        {
            get { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(PublicKey().Modulus), 0, 16).Replace("-", "").ToLowerInvariant(); }
        }

        /// <summary>RSA PKCS#1 v1.5 signature of the UTF-8 text with SHA-256, in base64.</summary>
        public string Sign(string text)
        {
            lock (gate) return Convert.ToBase64String(Key().SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public void Retire()
        {
            lock (gate)
            {
                rsa?.Dispose();
                rsa = null;
                if (File.Exists(path)) File.Delete(path);
            }
        }

        private RSACryptoServiceProvider Key()
        {
            if (rsa != null) return rsa;
            var key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            if (File.Exists(path)) key.FromXmlString(File.ReadAllText(path));
            else File.WriteAllText(path, key.ToXmlString(true));
            return rsa = key;
        }
    }
}
