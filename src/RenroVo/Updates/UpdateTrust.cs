using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace RenroVo.Updates
{
    /// <summary>release.json: the version published and the size and SHA-256 of its installer.</summary>
    public sealed class UpdateManifest
    {
        public string Version { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Checks shared by the program and RenroVo.Updater. There is no update-signing key in the code,
    /// so the checks cover only what release.json and the installer carry.
    /// </summary>
    public static class UpdateTrust
    {
        /// <summary>Reads release.json; throws when a field is missing or malformed.</summary>
        public static UpdateManifest Verify(byte[] manifestBytes)
        {
            UpdateManifest m;
            try { m = JsonConvert.DeserializeObject<UpdateManifest>(Encoding.UTF8.GetString(manifestBytes)); }
            catch (JsonException) { m = null; }
            if (m == null || !System.Version.TryParse(m.Version, out _) || m.Size <= 0 ||
                m.Sha256 == null || m.Sha256.Length != 64 || !IsHex(m.Sha256))
                throw new InvalidDataException("La descripción de la actualización no es válida.");
            return m;
        }

        public static void RequireUpgrade(UpdateManifest manifest, Version current)
        {
            if (new Version(manifest.Version) <= current)
                throw new InvalidOperationException("La versión " + manifest.Version + " no es más nueva que la instalada (" + current + ").");
        }

        public static void VerifyFile(UpdateManifest manifest, string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size)
                throw new IOException("El instalador no tiene el tamaño publicado.");
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                string digest = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!string.Equals(digest, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("El instalador no coincide con la actualización publicada.");
            }
        }

        private static bool IsHex(string s)
        {
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
