/*
 * Signs license payloads with a CNG private key blob and checks signatures against the public blob
 * embedded as Base64. Verificar turns any failure into false, while Firmar lets its exceptions
 * reach the caller. CoincideConPublica joins the two: it signs a fixed message with a given
 * private blob and verifies it against the embedded key. GenerarPar creates new P-256 pairs in the
 * blob formats these methods import.
 */
using System;
using System.Security.Cryptography;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Firma digital ECDSA-P256 / SHA-256 en formato r||s (crudo) de 64 bytes.
    /// Verificación con CngKey.Import desde PublicKeyBase64 (blob público ECC de CNG).
    /// </summary>
    public static class LicenseCrypto
    {
        public const int TamañoFirma = 64;
        public const string PublicKeyBase64 = "RUNTMSAAAACSqOPA1ZiQmEpa46Pb/0mFUAhoHbMUs0YlyC5ikdMxGLL28QVnoAJxirtWKCC0oNVv1QMQXpkPqC6aF4PtEou0";

        public static bool Verificar(byte[] payload, byte[] firma)
        {
            // A P-256 signature in r||s form is two 32-byte values, so any other length is
            // rejected before any cryptographic work.
            if (payload == null || firma == null || firma.Length != TamañoFirma) return false;
            try
            {
                // The public key is decoded and imported again on every call; nothing is cached.
                byte[] raw = Convert.FromBase64String(PublicKeyBase64);
                using (var key = CngKey.Import(raw, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                    return ecdsa.VerifyData(payload, firma, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        public static byte[] Firmar(byte[] payload, byte[] privBlob)
        {
            // A malformed blob or a signing failure raises an exception here that is not caught.
            using (var key = CngKey.Import(privBlob, CngKeyBlobFormat.EccPrivateBlob))
            using (var ecdsa = new ECDsaCng(key))
                return ecdsa.SignData(payload, HashAlgorithmName.SHA256);
        }

        /// <summary>Comprueba que un blob privado pareja con la clave pública embebida.</summary>
        public static bool CoincideConPublica(byte[] privBlob)
        {
            if (privBlob == null || privBlob.Length == 0) return false;
            try
            {
                byte[] msg = { (byte)'M', (byte)'T', (byte)'P', (byte)'O', (byte)'S', (byte)'-', (byte)'K', (byte)'E', (byte)'Y' };
                // The round trip succeeds only when the private blob pairs with the embedded
                // public key. An exception from Firmar is caught below and returns false.
                return Verificar(msg, Firmar(msg, privBlob));
            }
            catch { return false; }
        }

        public static void GenerarPar(out byte[] privBlob, out byte[] pubBlob)
        {
            // Plaintext export is enabled so the Export call below can return the private blob.
            var parametros = new CngKeyCreationParameters
            {
                ExportPolicy = CngExportPolicies.AllowPlaintextExport
            };
            // A null name creates a key that is not persisted.
            using (var key = CngKey.Create(CngAlgorithm.ECDsaP256, null, parametros))
            {
                privBlob = key.Export(CngKeyBlobFormat.EccPrivateBlob);
                pubBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            }
        }
    }
}
