/*
 * Makes and restores copies of the SQLite database at _dbPath using SQLite's online backup API
 * through CopiarBaseDatos, never a raw file copy. CrearRespaldo writes a uniquely named
 * renrovo_*.db file into a chosen folder. CrearRespaldoYPodar then lists that folder newest-first
 * through ListarRespaldos and deletes all but a given count. Restaurar first checks the candidate
 * file with ValidarBaseDatos and ValidarVinculoNube, then snapshots the live database to the temp
 * folder and copies the backup over it. It re-validates the result and copies the snapshot back if
 * either step throws. DebeRespaldarHoy compares a stored date string with today's date so a caller
 * can run an automatic backup once per day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace RenroVo.Services
{
    public class BackupService
    {
        /// <summary>
        /// Path of the live database; every connection opened against it or a backup is non-pooled
        /// and closed before the method returns.
        /// </summary>
        private readonly string _dbPath;

        public BackupService(string databasePath)
        {
            _dbPath = databasePath;
        }

        /// <summary>
        /// A blank folder argument is rejected before anything touches disk; otherwise the folder
        /// is created if needed, with no error if it exists, and the full path of the new file is
        /// returned.
        /// </summary>
        public string CrearRespaldo(string carpetaDestino)
        {
            if (string.IsNullOrWhiteSpace(carpetaDestino))
                throw new ArgumentException("No se indicó la carpeta de respaldo.");

            Directory.CreateDirectory(carpetaDestino);
            // A millisecond timestamp plus 8 hex characters of a new GUID keeps two backups made
            // in the same millisecond from colliding. The renrovo_ prefix and .db suffix must
            // match the ListarRespaldos pattern, or the file is never listed or pruned.
            var nombre = "renrovo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_"
                + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db";
            var destino = Path.Combine(carpetaDestino, nombre);

            // Backup seguro con backup nativo de SQLite (no copia el archivo con `File.Copy` directo, que puede estar abierto).
            CopiarBaseDatos(_dbPath, destino, soloLecturaOrigen: true);
            return destino;
        }

        public void Restaurar(string archivoRespaldo)
        {
            if (!File.Exists(archivoRespaldo))
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", archivoRespaldo);

            // Both checks run against the backup file before anything is written, so a damaged,
            // foreign or differently linked file leaves the live database untouched.
            ValidarBaseDatos(archivoRespaldo);
            ValidarVinculoNube(archivoRespaldo);

            // This snapshot of the current database, when there is one, goes to the temp folder
            // before it is overwritten, so a failed copy or a failed post-copy check can be rolled back.
            var copiaSeguridad = Path.Combine(Path.GetTempPath(),
                "renrovo_pre_restauracion_" + Guid.NewGuid().ToString("N") + ".db");
            // When no live file exists, nothing is snapshotted and the catch below has nothing to
            // restore.
            if (File.Exists(_dbPath)) CopiarBaseDatos(_dbPath, copiaSeguridad, soloLecturaOrigen: true);

            try
            {
                // The backup is opened read-only, so restoring never alters it; the check that
                // follows re-runs the integrity and schema tests on the copied result.
                CopiarBaseDatos(archivoRespaldo, _dbPath, soloLecturaOrigen: true);
                ValidarBaseDatos(_dbPath);
            }
            catch
            {
                // Rolls the live file back from the snapshot, then rethrows the original exception
                // so the caller still sees why the restore failed.
                if (File.Exists(copiaSeguridad)) CopiarBaseDatos(copiaSeguridad, _dbPath, soloLecturaOrigen: true);
                throw;
            }
            finally
            {
                // The temp snapshot is removed on success and on failure; a delete error is
                // swallowed so it cannot replace the restore's own outcome or exception.
                try { if (File.Exists(copiaSeguridad)) File.Delete(copiaSeguridad); }
                catch { }
            }
        }

        /// <summary>
        /// Refuses a backup whose cloud link keys differ from the live database's. If the live file
        /// is missing or has no nube.cuenta-id value, the check passes and the backup's link is
        /// adopted. Otherwise all four keys must match as strings, so a live account id paired with
        /// an empty value in the backup fails.
        /// </summary>
        private void ValidarVinculoNube(string respaldo)
        {
            if (!File.Exists(_dbPath)) return;
            const string sql = "SELECT valor FROM configuracion WHERE clave=@k";
            // Runs the same parameterized lookup on whichever connection it is given;
            // Convert.ToString turns a missing row into an empty string, so a key absent on both
            // sides compares equal.
            Func<SqliteConnection, string, string> Read = (conexion, key) =>
            {
                using (var c = conexion.CreateCommand())
                {
                    c.CommandText = sql;
                    c.Parameters.AddWithValue("@k", key);
                    return Convert.ToString(c.ExecuteScalar());
                }
            };
            // Both sides open read-only and unpooled, so this check writes nothing and leaves no
            // file handle open after disposal.
            var csActual = new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            var csRespaldo = new SqliteConnectionStringBuilder { DataSource = respaldo, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            using (var actual = new SqliteConnection(csActual))
            using (var backup = new SqliteConnection(csRespaldo))
            {
                actual.Open(); backup.Open();
                var cuenta = Read(actual, "nube.cuenta-id");
                if (string.IsNullOrEmpty(cuenta)) return; // instalación local nueva/previa: el enlace hereda el respaldo.
                foreach (var key in new[] { "nube.cuenta-id", "nube.negocio-id", "nube.sucursal-id", "nube.base-id" })
                    if (Read(actual, key) != Read(backup, key))
                        throw new InvalidDataException("Este respaldo no corresponde a la cuenta y sucursal vinculadas. No se permite mezclar datos. Recupera la copia correcta en una instalación nueva.");
            }
        }

        /// <summary>
        /// Checks run in order: SQLite integrity, then the sistema.producto marker, then the
        /// requirement that all four core tables exist, and last that none of the tables from the
        /// two other product layouts are present. The first failure throws.
        /// </summary>
        private static void ValidarBaseDatos(string ruta)
        {
            var cs = new SqliteConnectionStringBuilder { DataSource = ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            try
            {
                using (var conexion = new SqliteConnection(cs))
                {
                    conexion.Open();
                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = "PRAGMA integrity_check;";
                        var integridad = Convert.ToString(comando.ExecuteScalar());
                        if (!string.Equals(integridad, "ok", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("El respaldo está dañado: " + integridad);
                        comando.CommandText = "SELECT valor FROM configuracion WHERE clave='sistema.producto'";
                        var producto = Convert.ToString(comando.ExecuteScalar());
                        // A missing row becomes an empty string, so files without the marker still
                        // pass; any value other than renrovo-pos is refused.
                        if (producto.Length > 0 && producto != "renrovo-pos")
                            throw new InvalidDataException("El respaldo pertenece a otro producto.");
                        comando.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion')";
                        // The IN list names four tables and each table name appears once in
                        // sqlite_master, so exactly 4 means all are present and 3 means one is
                        // missing.
                        if (Convert.ToInt32(comando.ExecuteScalar()) != 4)
                            throw new InvalidDataException("El archivo no es un respaldo válido de Mi Carnicería.");
                        comando.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('ordenes_lavado','vehiculos','servicios_lavado')";
                        if (Convert.ToInt32(comando.ExecuteScalar()) != 0)
                            throw new InvalidDataException("El archivo pertenece a Mi Lavado y no se puede restaurar en Mi Carnicería.");
                        comando.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('lotes','recetas','cfdi_documentos')";
                        if (Convert.ToInt32(comando.ExecuteScalar()) != 0)
                            throw new InvalidDataException("El archivo pertenece a Mi Farmacia y no se puede restaurar en Mi Carnicería.");
                    }
                }
            }
            catch (InvalidDataException)
            {
                // Rethrown as is so the specific message built above is not rewrapped by the
                // general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a file that is not SQLite or lacks the configuracion
                // table, is wrapped so callers only need to catch InvalidDataException.
                throw new InvalidDataException("No se pudo validar el respaldo: " + ex.Message, ex);
            }
        }

        /// <summary>¿Corresponde crear un respaldo automático? Sólo una vez por día calendario.</summary>
        public bool DebeRespaldarHoy(string ultimaFechaIso)
        {
            // Today's local date in yyyy-MM-dd form; a null, empty or differently formatted stored
            // value never matches, so it yields true.
            var hoy = DateTime.Now.ToString("yyyy-MM-dd");
            return !string.Equals(ultimaFechaIso, hoy, StringComparison.Ordinal);
        }

        /// <summary>
        /// Crea un respaldo y, si <paramref name="conservar"/> es mayor que cero,
        /// elimina los más antiguos conservando sólo ese número. Devuelve la ruta del nuevo respaldo.
        /// </summary>
        public string CrearRespaldoYPodar(string carpetaDestino, int conservar)
        {
            // The new backup is written before pruning, so it counts toward conservar and, with
            // the latest write time, normally sits at index 0.
            var ruta = CrearRespaldo(carpetaDestino);
            if (conservar > 0)
            {
                var archivos = ListarRespaldos(carpetaDestino);
                var fallidos = new List<string>();
                // Keeps the first conservar entries of the newest-first list; with conservar 3 and
                // five files, indices 3 and 4 (the two oldest) are deleted.
                for (int i = conservar; i < archivos.Count; i++)
                {
                    try { archivos[i].Delete(); }
                    catch { fallidos.Add(archivos[i].Name); }
                }
                // Every deletion is attempted before reporting; the exception tells the caller the
                // new backup exists even though pruning partly failed.
                if (fallidos.Count > 0)
                    throw new IOException("El respaldo se creó, pero no se pudieron eliminar " + fallidos.Count + " respaldo(s) antiguo(s). Revise los permisos de la carpeta.");
            }
            return ruta;
        }

        /// <summary>Lista los respaldos de la carpeta ordenados del más reciente al más antiguo.</summary>
        public List<FileInfo> ListarRespaldos(string carpeta)
        {
            // A blank or missing folder gives an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
                return new List<FileInfo>();
            var archivos = new DirectoryInfo(carpeta)
                .GetFiles("renrovo_*.db");
            // Order is by last write time, not by the timestamp in the file name, so a file
            // modified later sorts as newer.
            return archivos.OrderByDescending(f => f.LastWriteTime).ToList();
        }

        /// <summary>
        /// Usa el mecanismo de backup nativo de SQLite para garantizar consistencia incluso con conexiones concurrentes.
        /// </summary>
        private static void CopiarBaseDatos(string origen, string destino, bool soloLecturaOrigen)
        {
            // The online backup takes a consistent copy even while the source is open elsewhere;
            // the destination is created if absent and its previous content is replaced. Pooling
            // is off so no cached connection keeps either file open after the using block, which
            // matters before the snapshot is deleted or the live file is overwritten.
            var csOrigen = new SqliteConnectionStringBuilder
            {
                DataSource = origen,
                Mode = soloLecturaOrigen ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString();
            var csDestino = new SqliteConnectionStringBuilder
            {
                DataSource = destino,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString();

            using (var conexionOrigen = new SqliteConnection(csOrigen))
            using (var conexionDestino = new SqliteConnection(csDestino))
            {
                conexionOrigen.Open();
                conexionDestino.Open();
                conexionOrigen.BackupDatabase(conexionDestino);
            }
        }
    }
}
