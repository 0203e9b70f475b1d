// Stand-in for the maker's access client library (Kodomo.Access.Backups), which can't be had.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Kodomo.Access.Backups
{
    /// <summary>A verified cloud account reply.</summary>
    public sealed class CloudReply
    {
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public long Expires { get; set; }
        public string State { get; set; }
        // Replies other than the account's use these.
        public string Message { get; set; }
        /// <summary>Request a mailed code belongs to.</summary>
        public string RequestId { get; set; }
        public CloudBranch Branch { get; set; }
        public List<CloudBranch> Branches { get; set; }
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        /// <summary>A backup package, base64.</summary>
        public string Data { get; set; }
    }

    public sealed class CloudBranch
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BusinessId { get; set; }
        public string Business { get; set; }
        public string DatabaseId { get; set; }
        public int Generation { get; set; }
    }

    public sealed class BackupPackageFile
    {
        public string Path { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>manifest.json of a backup package.</summary>
    public sealed class BackupPackageManifest
    {
        public int Schema { get; set; }
        public string CreatedUtc { get; set; }
        public bool LocalOnly { get; set; }
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public List<BackupPackageFile> Files { get; set; }
        public List<string> Reconfigure { get; set; }
    }

    public static class BackupArchive
    {
        public static string Digest(string file)
        {
            using (var s = File.OpenRead(file)) return Digest(s);
        }
        static string Digest(Stream s)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>True for a relative path with no root and no ".." part.</summary>
        public static bool SafePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.StartsWith("/") || path.StartsWith("\\")) return false;
            foreach (var part in path.Split('/', '\\')) if (part == "..") return false;
            return true;
        }
        /// <summary>
        /// Reads the manifest of a package and checks every listed file's size and digest. When stage
        /// is given the listed files are unpacked into it.
        /// </summary>
        public static BackupPackageManifest Validate(string zip, string stage)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.GetEntry("manifest.json") ?? throw new InvalidDataException("El respaldo no tiene manifiesto.");
                BackupPackageManifest m;
                using (var s = entry.Open())
                using (var ms = new MemoryStream()) { s.CopyTo(ms); m = WireJson.Decode<BackupPackageManifest>(ms.ToArray()); }
                if (m.Files == null) throw new InvalidDataException("El manifiesto del respaldo no lista archivos.");
                foreach (var f in m.Files)
                {
                    if (!SafePath(f.Path)) throw new InvalidDataException("Ruta inválida en el respaldo: " + f.Path);
                    var e = archive.GetEntry(f.Path) ?? throw new InvalidDataException("Falta un archivo del respaldo: " + f.Path);
                    string digest;
                    using (var s = e.Open()) digest = Digest(s);
                    if (e.Length != f.Bytes || !string.Equals(digest, f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Un archivo del respaldo está dañado: " + f.Path);
                    if (stage == null) continue;
                    var target = Path.Combine(stage, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
                return m;
            }
        }
    }
}
