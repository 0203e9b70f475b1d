/*
 * Derives PBKDF2 (HMAC-SHA256) hashes for passwords and PINs, using a new random 16-byte salt on
 * every call. CrearHash and Verificar work with the hash and the salt as separate Base64 strings.
 * The Autocontenido pair stores both in one string with the salt first; its verifier splits that
 * string and passes the parts to Verificar. Verificar derives the hash again with the stored salt
 * and compares it with the stored hash.
 */
using System;
using System.Security.Cryptography;

namespace RenroVo.Services.Security
{
    /// <summary>
    /// Hash de contraseñas y PIN con PBKDF2 (HMAC-SHA256) y sal aleatoria.
    /// Hash y sal se guardan en Base64.
    /// </summary>
    public static class PasswordHasher
    {
        private const int TamañoSal = 16;
        private const int TamañoHash = 32;
        /// <summary>
        /// Hashes already stored only verify while Iteraciones and TamañoHash keep these values:
        /// another count gives different bytes, and another size fails the length check. TamañoSal
        /// can change, because verification decodes the stored salt.
        /// </summary>
        private const int Iteraciones = 10000;

        public static void CrearHash(string password, out string hash, out string salt)
        {
            byte[] sal = new byte[TamañoSal];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            salt = Convert.ToBase64String(sal);
            hash = Convert.ToBase64String(Derivar(password, sal));
        }

        public static bool Verificar(string password, string hash, string salt)
        {
            if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            // If the hash or the salt is not valid Base64, the decode throws, and the catch turns
            // that into false.
            try { return IgualesTiempoConstante(Derivar(password, Convert.FromBase64String(salt)), Convert.FromBase64String(hash)); }
            catch { return false; }
        }

        /// <summary>Sal y hash en una sola cadena: "sal:hash".</summary>
        public static string CrearHashAutocontenido(string pin)
        {
            CrearHash(pin, out var hash, out var salt);
            return salt + ":" + hash;
        }

        public static bool VerificarAutocontenido(string pin, string guardado)
        {
            if (string.IsNullOrEmpty(guardado)) return false;
            int i = guardado.IndexOf(':');
            // A result of -1 (no colon) or 0 (empty salt) is rejected. Base64 never contains ':',
            // so the first colon is the separator: "abc=:def=" gives salt "abc=" and hash "def=".
            if (i <= 0) return false;
            return Verificar(pin, guardado.Substring(i + 1), guardado.Substring(0, i));
        }

        private static byte[] Derivar(string password, byte[] sal)
        {
            // A null password is hashed as the empty string here. Verificar already returns false
            // for null, so this only affects CrearHash.
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", sal, Iteraciones, HashAlgorithmName.SHA256))
                return kdf.GetBytes(TamañoHash);
        }

        // Recorre siempre todos los bytes para no revelar en qué posición difieren.
        private static bool IgualesTiempoConstante(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int dif = 0;
            for (int i = 0; i < a.Length; i++) dif |= a[i] ^ b[i];
            return dif == 0;
        }
    }
}
