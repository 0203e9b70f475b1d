/*
 * Builds and restores full backup packages. Create uses the SQLite backup API to copy the live
 * database into a staging folder. It then copies referenced images and the logo into the package,
 * strips fiscal credentials, lists every staged file with its size and digest in the manifest, and
 * zips the folder. Restoring takes two calls in order: PrepareRestore checks the zip against the
 * chosen account and branch, then extracts and re-validates it into a stage. InstallRestore
 * rewrites stored paths for the destination, clears per-device settings and moves the stage into
 * place as the data directory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Backups;
using Microsoft.Data.Sqlite;

namespace RenroVo.Services
{
    /// <summary>Respaldos que conservan sucursales, datos y archivos de la Cuenta Kodomo.</summary>
    public sealed class BackupPackageService
    {
        /// <summary>
        /// Full path of the data directory that holds renrovo.db; CopyAsset resolves relative asset
        /// paths against it.
        /// </summary>
        readonly string data;
        public BackupPackageService(string directory) { data = Path.GetFullPath(directory); }
        static SqliteConnection Open(string path, bool readOnly = false)
        {
            // Pooling is off, so disposing a connection really closes the file before the stage is
            // zipped, deleted or moved.
            var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false };
            var c = new SqliteConnection(b.ToString());
            c.Open();
            return c;
        }
        public string Create(string destination, BackupPackageManifest m)
        {
            Directory.CreateDirectory(destination);
            var stage = Path.Combine(destination, ".preparando-" + Guid.NewGuid().ToString("N"));
            // The name joins the local time with six hex characters of a new GUID, so two backups
            // made in the same second get different names.
            var zip = Path.Combine(destination, "carniceria_completo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            Directory.CreateDirectory(stage);
            try
            {
                // The source is opened read-only and copied whole; every later edit touches only
                // the staged copy, never the live database.
                using (var src = Open(Path.Combine(data, "renrovo.db"), true))
                using (var dst = Open(Path.Combine(stage, "renrovo.db")))
                    src.BackupDatabase(dst);
                using (var c = Open(Path.Combine(stage, "renrovo.db")))
                {
                    // The manifest must already carry LocalOnly and the four identity values that
                    // match the database, or nothing is packaged.
                    ValidateDatabase(c, m);
                    m.Schema = c.ExecuteScalar<int>("PRAGMA user_version");
                    m.CreatedUtc = DateTimeOffset.UtcNow.ToString("o");
                    m.Files = new List<BackupPackageFile>();
                    m.Reconfigure = new List<string> { "Activación del equipo", "Informes por correo en la nueva principal", "Sellos CSD y acceso al PAC" };
                    // Each non-empty image path is replaced by the package-relative path CopyAsset
                    // returns. AsList reads all rows before any UPDATE runs on the same
                    // connection.
                    foreach (var tabla in new[] { "productos", "pendientes_detalle" })
                        foreach (var fila in c.Query("SELECT id,imagen_path FROM " + tabla + " WHERE imagen_path IS NOT NULL AND imagen_path<>\u0027\u0027").AsList())
                            c.Execute("UPDATE " + tabla + " SET imagen_path=@path WHERE id=@id", new { path = CopyAsset((string)fila.imagen_path, "imagenes", stage), id = (long)fila.id });
                    var logo = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=\u0027negocio.logo_path\u0027");
                    if (!string.IsNullOrWhiteSpace(logo))
                        c.Execute("UPDATE configuracion SET valor=@p WHERE clave=\u0027negocio.logo_path\u0027", new { p = CopyAsset(logo, "logos", stage) });
                    // With secure_delete on, SQLite overwrites deleted content, so the credential
                    // values removed next are not left readable in free pages.
                    c.Execute("PRAGMA secure_delete=ON");
                    c.Execute("DELETE FROM configuracion WHERE clave IN (\u0027cfdi.csd_cer_path\u0027,\u0027cfdi.csd_key_path\u0027,\u0027cfdi.csd_password\u0027,\u0027cfdi.pac_token\u0027,\u0027cfdi.pac_usuario\u0027,\u0027fiscal.password\u0027,\u0027fiscal.token\u0027,\u0027fiscal.csd_password\u0027)");
                    // Fiscal invoicing is switched off in the package; the Reconfigure list above
                    // tells the user what must be set up again.
                    c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(\u0027cfdi.activo\u0027,\u00270\u0027)");
                    // The checkpoint folds any WAL content into the main file, so the zip holds a
                    // complete database; VACUUM then rebuilds and compacts it.
                    c.Execute("PRAGMA wal_checkpoint(TRUNCATE)"); c.Execute("VACUUM");
                }
                // Paths are made relative with forward slashes; for example, a file under
                // stage\imagenes becomes imagenes/name.png. manifest.json is written afterwards,
                // so it is not listed.
                foreach (var f in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
                    m.Files.Add(new BackupPackageFile { Path = f.Substring(stage.Length + 1).Replace('\\', '/'), Bytes = new FileInfo(f).Length, Sha256 = BackupArchive.Digest(f) });
                // The size check runs before the zip exists. Throwing here leaves nothing to
                // delete, and the finally block removes the stage.
                if (m.Files.Sum(f => f.Bytes) > 532676608L) throw new InvalidDataException("El respaldo completo excede 512 MB. Tu respaldo local de la base se conserva.");
                File.WriteAllBytes(Path.Combine(stage, "manifest.json"), WireJson.Encode(m));
                ZipFile.CreateFromDirectory(stage, zip, CompressionLevel.Optimal, false);
                // The finished zip is read back through the same validation that restore uses; if
                // that throws, the catch deletes the zip.
                BackupArchive.Validate(zip, null);
                return zip;
            }
            catch
            {
                if (File.Exists(zip)) File.Delete(zip);
                throw;
            }
            finally
            {
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
        }
        /// <summary>
        /// Copies one referenced file into the stage under a name made from its content digest and
        /// lowercased extension, and returns that forward-slash path. Two products that point at
        /// the same photo share one copy, because the second call finds the target already there.
        /// </summary>
        string CopyAsset(string original, string folder, string stage)
        {
            var source = Path.IsPathRooted(original) ? original : Path.Combine(data, original.Replace('/', Path.DirectorySeparatorChar));
            source = Path.GetFullPath(source);
            var ext = Path.GetExtension(source).ToLowerInvariant();
            if (!new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".pdf" }.Contains(ext)) throw new InvalidDataException("Un archivo adjunto tiene un formato no admitido: " + Path.GetFileName(source));
            if (!File.Exists(source)) throw new FileNotFoundException("Falta una imagen o receta del respaldo: " + Path.GetFileName(source));
            // Links are refused, so the package only holds regular files found at the referenced
            // path.
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("No se pueden respaldar enlaces a otros archivos.");
            var rel = folder + "/" + BackupArchive.Digest(source) + ext;
            var target = Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(source, target);
            return rel;
        }
        /// <summary>
        /// Checks that a database is intact, has user_version between 1 and 10, and contains all
        /// five core tables. Its product marker must match, and its identity keys must equal the
        /// manifest. LocalOnly picks the key prefix: for a cloud backup, nube.base-id must equal
        /// m.DatabaseId, and so on for the other three keys.
        /// </summary>
        public static void ValidateDatabase(SqliteConnection c, BackupPackageManifest m)
        {
            var prefix = m.LocalOnly ? "respaldo.local." : "nube.";
            if (c.ExecuteScalar<string>("PRAGMA integrity_check") != "ok" || c.ExecuteScalar<int>("PRAGMA user_version") < 1 || c.ExecuteScalar<int>("PRAGMA user_version") > 10 || c.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion','despieces')") != 5) throw new InvalidDataException("La base no es un respaldo íntegro de Mi Carnicería o requiere actualizar el programa.");
            if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=\u0027sistema.producto\u0027") != "renrovo-pos") throw new InvalidDataException("El respaldo pertenece a otro producto.");
            foreach (var pair in new[] { new[] { prefix + "base-id", m.DatabaseId }, new[] { prefix + "cuenta-id", m.AccountId }, new[] { prefix + "negocio-id", m.BusinessId }, new[] { prefix + "sucursal-id", m.BranchId } })
                if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new { k = pair[0] }) != pair[1]) throw new InvalidDataException("El respaldo pertenece a otra cuenta o sucursal. No se pueden combinar.");
        }
        /// <summary>
        /// The manifest is checked before anything is extracted, so a local-only copy or a backup
        /// from another account or branch is rejected without filling the stage. Only then is the
        /// zip extracted and the database re-validated.
        /// </summary>
        public static BackupPackageManifest PrepareRestore(string zip, string stage, CloudReply account, CloudBranch branch)
        {
            var m = BackupArchive.Validate(zip, null);
            if (m.LocalOnly) throw new InvalidDataException("Esta es una copia local completa. No corresponde a una cuenta de nube ni puede combinarse con sus sucursales.");
            if (m.AccountId != account.AccountId || m.BusinessId != branch.BusinessId || m.BranchId != branch.Id || m.DatabaseId != branch.DatabaseId) throw new InvalidDataException("El respaldo no corresponde a la cuenta y sucursal seleccionadas.");
            BackupArchive.Validate(zip, stage);
            // The extracted database's schema version must equal the one recorded when the package
            // was created.
            using (var c = Open(Path.Combine(stage, "renrovo.db"))) { ValidateDatabase(c, m); if (c.ExecuteScalar<int>("PRAGMA user_version") != m.Schema) throw new InvalidDataException("El esquema no coincide con el manifiesto."); }
            return m;
        }
        /// <summary>
        /// Expects a stage prepared by PrepareRestore. It refuses any destination that already
        /// holds renrovo.db, so a recovery never overwrites an existing database.
        /// </summary>
        public static void InstallRestore(string stage, string destination)
        {
            if (File.Exists(Path.Combine(destination, "renrovo.db"))) throw new InvalidOperationException("Esta instalación ya tiene una base de datos. Recupera en una instalación nueva para evitar mezclar negocios.");
            var parent = Path.GetDirectoryName(destination);
            var preserved = destination + ".antes-" + Guid.NewGuid().ToString("N");
            bool moved;
            using (var c = Open(Path.Combine(stage, "renrovo.db")))
            {
                // Package-relative image paths become absolute paths under the destination. Each
                // one must pass BackupArchive.SafePath before it is joined.
                foreach (var tabla in new[] { "productos", "pendientes_detalle" })
                    foreach (var fila in c.Query("SELECT id,imagen_path FROM " + tabla + " WHERE imagen_path IS NOT NULL AND imagen_path<>\u0027\u0027").AsList())
                    {
                        var stored = (string)fila.imagen_path;
                        if (!BackupArchive.SafePath(stored)) throw new InvalidDataException("Ruta de imagen inválida.");
                        c.Execute("UPDATE " + tabla + " SET imagen_path=@p WHERE id=@id", new { p = Path.Combine(destination, stored.Replace('/', Path.DirectorySeparatorChar)), id = (long)fila.id });
                    }
                var imgLogo = c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=\u0027negocio.logo_path\u0027");
                if (!string.IsNullOrEmpty(imgLogo))
                {
                    if (!BackupArchive.SafePath(imgLogo)) throw new InvalidDataException("Ruta de logo inválida.");
                    c.Execute("UPDATE configuracion SET valor=@p WHERE clave=\u0027negocio.logo_path\u0027", new { p = Path.Combine(destination, imgLogo.Replace('/', Path.DirectorySeparatorChar)) });
                }
                // Report sends that are pending or accepted are cancelled and their content
                // cleared, and the report configuration is removed, so the recovered device sends
                // no mail until reports are set up again.
                c.Execute("UPDATE informes_envios SET estado=\u0027cancelado\u0027,contenido=\u0027\u0027,error=\u0027Equipo recuperado: verifica el correo en la nueva principal\u0027 WHERE estado IN (\u0027pendiente\u0027,\u0027aceptado\u0027)"); c.Execute("DELETE FROM informes_config;");
                // red_equipos is cleared only when the table exists in this schema version.
                if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type=\u0027table\u0027 AND name=\u0027red_equipos\u0027") > 0) c.Execute("DELETE FROM red_equipos;");
                // Automatic backups are turned on, and the old folder and last-backup keys are
                // dropped, so these are set up again on the new device.
                c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(\u0027respaldo.automatico\u0027,\u00271\u0027)");
                c.Execute("DELETE FROM configuracion WHERE clave IN (\u0027respaldo.carpeta\u0027,\u0027respaldo.ultimo\u0027)");
            }
            moved = false;
            try
            {
                Directory.CreateDirectory(parent);
                // An existing destination folder without a database is moved aside to a unique
                // sibling name and is not deleted afterwards.
                if (Directory.Exists(destination)) { Directory.Move(destination, preserved); moved = true; }
                Directory.Move(stage, destination);
            }
            catch
            {
                // The folder that was moved aside is put back only if the stage never took its
                // place.
                if (moved && !Directory.Exists(destination)) Directory.Move(preserved, destination);
                throw;
            }
        }
    }
}
