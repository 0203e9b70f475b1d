using Dapper;
using System;
using System.Data;
using System.IO;
using RenroVo.Core.Interfaces;
using Microsoft.Data.Sqlite;

namespace RenroVo.Data.Database
{
    /// <summary>
    /// Inicializa la base de datos de Mi Carnicería.
    /// Aplica el esquema completo SQLite, las migraciones pendientes y las
    /// reglas de unicidad listas para operación real.
    /// </summary>
    public static class DbInitializer
    {
        /// <summary>
        /// Target user_version for migrations. A database above it is refused, and an initialized
        /// one below it is backed up before any change.
        /// </summary>
        public const int VersionEsquemaActual = 10;

        /// <summary>
        /// Set by the first ConfigurarDapper call so that later calls return at once.
        /// </summary>
        private static bool _dapperConfigured;

        /// <summary>
        /// Ejecuta el esquema. Es idempotente: el esquema usa
        /// CREATE TABLE IF NOT EXISTS en todo, así que puede correr en cada arranque.
        /// </summary>
        public static void Inicializar(IDbConnectionFactory factory)
        {
            ConfigurarDapper();

            // Una actualización solo puede ejecutarse sobre una base inicializada por
            // esta aplicación. Si un archivo seleccionado no contiene tablas o no tiene
            // las tablas conocidas de Mi Carnicería, se rechaza sin modificarlo.
            using (var conn = factory.CreateOpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Counts user tables and excludes SQLite's internal ones such as sqlite_sequence.
                // A brand-new empty file counts 0 and skips the ownership check.
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('despieces')";
                    // A non-empty file must contain the despieces table. For example, a file
                    // holding only unrelated tables counts 0 here and is rejected before anything
                    // is written to it.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 1)
                    {
                        throw new InvalidOperationException("La base existente no pertenece a Mi Carnicería. Recupera únicamente el respaldo de este sistema.");
                    }
                }
            }

            RespaldarSiHayActualizacion(factory);

            using (var conn = factory.CreateOpenConnection())
            {
                using (var vcmd = conn.CreateCommand())
                {
                    vcmd.CommandText = "PRAGMA user_version;";
                    // A new file reports user_version 0 and passes. Refusing newer versions here,
                    // before WAL and the schema run, avoids altering a database this code cannot
                    // migrate.
                    if (Convert.ToInt32(vcmd.ExecuteScalar()) > VersionEsquemaActual)
                    {
                        throw new InvalidOperationException("La base de datos pertenece a una versión más nueva de Mi Carnicería.");
                    }
                }
                // Concurrencia: WAL permite lectores y escritor simultáneos.
                Ejecutar(conn, "PRAGMA journal_mode = WAL;");
                // In WAL mode SQLite's NORMAL setting keeps the file consistent but may lose the
                // most recent commits on a power loss.
                Ejecutar(conn, "PRAGMA synchronous = NORMAL;");

                // The whole embedded script runs as a single command text, before the migrations
                // that add columns older tables lack.
                Ejecutar(conn, LeerSchema());

                AplicarMigraciones(conn);
                // Runs after the migrations so the tables these indexes cover already exist.
                AsegurarIndicesUnicos(conn);

                // The indexes and both triggers are created together or, on failure, not at all.
                using (var tx = conn.BeginTransaction())
                {
                    AsegurarCodigosProductos(conn, tx);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Copies the live database beside itself when a migration is about to run. Any failure is
        /// turned into one exception that stops Inicializar.
        /// </summary>
        private static void RespaldarSiHayActualizacion(IDbConnectionFactory factory)
        {
            try
            {
                using (var conn = factory.CreateOpenConnection())
                {
                    int version;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA user_version;";
                        version = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    // A database at or above the current version needs no migration, so nothing is
                    // copied.
                    if (version >= VersionEsquemaActual) return;

                    // BackupDatabase exists only on SqliteConnection, so any other connection type
                    // is rejected.
                    var source = conn as SqliteConnection;
                    if (source == null) throw new InvalidOperationException("El respaldo requiere una conexión SQLite local.");

                    bool baseInicializada;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='usuarios'";
                        baseInicializada = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                    // Without the usuarios table there is nothing worth saving, as with a fresh
                    // file at version 0.
                    if (!baseInicializada) return;

                    // A relative DataSource is resolved against the process's current directory.
                    var databasePath = Path.GetFullPath(source.DataSource);
                    var dataFolder = Path.GetDirectoryName(databasePath);
                    var backupFolder = Path.Combine(dataFolder, "respaldos-actualizacion");
                    Directory.CreateDirectory(backupFolder);
                    // A version 7 file produces antes-de-actualizar-v7-<timestamp>-<32 hex
                    // digits>.db. The GUID in "N" format keeps two backups taken in the same
                    // second from colliding.
                    var backupPath = Path.Combine(backupFolder, "antes-de-actualizar-v" + version + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".db");

                    var builder = new SqliteConnectionStringBuilder();
                    builder.DataSource = backupPath;
                    using (var destination = new SqliteConnection(builder.ToString()))
                    {
                        destination.Open();
                        source.BackupDatabase(destination);
                        using (var cmd = destination.CreateCommand())
                        {
                            cmd.CommandText = "PRAGMA integrity_check";
                            // integrity_check returns the single row "ok" for a sound file. Any
                            // other first row fails the backup.
                            if (Convert.ToString(cmd.ExecuteScalar()) != "ok")
                            {
                                throw new IOException("El respaldo no superó la comprobación de integridad.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped the same way, including a non-SQLite connection or a
                // failed integrity check, and the original exception is kept as the inner one.
                throw new InvalidOperationException("No se pudo respaldar la base antes de actualizar. No se modificó el esquema.", ex);
            }
        }

        /// <summary>
        /// Steps the version forward one level at a time. Apart from the last one, each step runs
        /// outside a transaction and stamps user_version right after its changes.
        /// </summary>
        private static void AplicarMigraciones(IDbConnection conn)
        {
            int version;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA user_version;";
                version = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // Repeats Inicializar's guard against the value read on this connection after the
            // schema has run.
            if (version > VersionEsquemaActual) throw new InvalidOperationException("La base de datos pertenece a una versión más nueva de Mi Carnicería.");

            // A version 0 file is only stamped 1 and then passes through every later step. Columns
            // that already exist are skipped by AgregarColumnaSiFalta.
            if (version < 1)
            {
                Ejecutar(conn, "PRAGMA user_version = 1;");
                version = 1;
            }
            if (version < 2)
            {
                // Bases creadas con el esquema 1 se actualizan sin perder información.
                AgregarColumnaSiFalta(conn, "usuarios", "intentos_fallidos", "INTEGER NOT NULL DEFAULT 0");
                AgregarColumnaSiFalta(conn, "usuarios", "bloqueado_hasta", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 2;");
                version = 2;
            }
            if (version < 3)
            {
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general", "TEXT NOT NULL DEFAULT '0'");
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "producto_fecha_modificacion", "TEXT");
                AgregarColumnaSiFalta(conn, "detalle_ventas", "costo_unitario", "TEXT NOT NULL DEFAULT '0'");
                // Backfills sale lines still holding the default '0' with the product's current
                // cost. Lines whose product no longer exists keep '0'.
                Ejecutar(conn, "UPDATE detalle_ventas SET costo_unitario = COALESCE((SELECT costo FROM productos WHERE productos.id = detalle_ventas.producto_id), '0') WHERE costo_unitario = '0'");
                Ejecutar(conn, "PRAGMA user_version = 3;");
                version = 3;
            }
            if (version < 4) { AgregarColumnaSiFalta(conn, "pendientes_detalle", "es_promocion", "INTEGER NOT NULL DEFAULT 0"); Ejecutar(conn, "PRAGMA user_version = 4;"); version = 4; }
            // Version 5 changes nothing and only moves the stamp.
            if (version < 5) { Ejecutar(conn, "PRAGMA user_version = 5;"); version = 5; }
            if (version < 6) { AgregarColumnaSiFalta(conn, "clientes", "limite_credito", "TEXT NOT NULL DEFAULT '0'"); AgregarColumnaSiFalta(conn, "ventas", "cliente_id", "INTEGER"); Ejecutar(conn, "PRAGMA user_version = 6;"); version = 6; }
            // Makes despiece_origen quantities negative by text prefixing, so '2.5' becomes
            // '-2.5'. Rows already negative fail the > 0 test, so a rerun does not double the
            // sign.
            if (version < 7) { AgregarColumnaSiFalta(conn, "despieces", "proveedor_id", "INTEGER"); Ejecutar(conn, "UPDATE inventario_movimientos SET cantidad = '-' || cantidad WHERE tipo = 'despiece_origen' AND CAST(cantidad AS REAL) > 0"); Ejecutar(conn, "PRAGMA user_version = 7;"); version = 7; }
            if (version < 8)
            {
                AgregarColumnaSiFalta(conn, "despieces", "estado", "TEXT NOT NULL DEFAULT 'registrado'");
                AgregarColumnaSiFalta(conn, "despieces", "motivo_cancelacion", "TEXT");
                AgregarColumnaSiFalta(conn, "despieces", "usuario_cancela_id", "INTEGER");
                AgregarColumnaSiFalta(conn, "despieces", "fecha_cancelacion", "TEXT");
                AgregarColumnaSiFalta(conn, "despiece_salidas", "costo_anterior", "TEXT NOT NULL DEFAULT '0'");
                Ejecutar(conn, "PRAGMA user_version = 8;");
                version = 8;
            }
            // The local version is not advanced here, but it is still below VersionEsquemaActual,
            // so the final step always follows.
            if (version < 9) { AgregarColumnaSiFalta(conn, "productos", "dias_caducidad", "INTEGER NOT NULL DEFAULT 0"); Ejecutar(conn, "PRAGMA user_version = 9;"); }
            // The three scripts and the stamp share one transaction. If any script throws,
            // disposing the uncommitted transaction rolls them all back and leaves user_version at
            // its earlier value.
            if (version < VersionEsquemaActual)
            {
                using (var tx = conn.BeginTransaction())
                {
                    EjecutarOnline(conn, tx, LeerOnline("online-schema.sql"));
                    EjecutarOnline(conn, tx, LeerOnline("transfers-schema.sql"));
                    EjecutarOnline(conn, tx, LeerOnline("transfer-returns-schema.sql"));
                    EjecutarOnline(conn, tx, "PRAGMA user_version=10;");
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// table_info returns one row per column with the name in field 1. The match ignores case,
        /// as SQLite identifiers do, so the method can run repeatedly without failing.
        /// </summary>
        private static void AgregarColumnaSiFalta(IDbConnection conn, string tabla, string columna, string definicion)
        {
            bool existe = false;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tabla + ");";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (string.Equals(Convert.ToString(reader[1]), columna, StringComparison.OrdinalIgnoreCase)) { existe = true; break; }
                    }
                }
            }
            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given, which
            // each NOT NULL definition passed here includes.
            if (!existe) Ejecutar(conn, "ALTER TABLE " + tabla + " ADD COLUMN " + columna + " " + definicion + ";");
        }

        /// <summary>
        /// Lets the database itself reject products whose identifiers clash, so two terminals
        /// inserting at once cannot both succeed.
        /// </summary>
        private static void AsegurarCodigosProductos(IDbConnection conn, IDbTransaction tx)
        {
            // SKU y código de barras se capturan desde scanner. Los espacios ocultos
            // se ignoran al comparar.
            // Los índices aceleran la comparación y los disparadores cierran la carrera
            // natural entre dos terminales: el alta queda atómica en la base de datos.
            using (var cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command to carry the connection's active
                // transaction, or execution throws.
                cmd.Transaction = tx;
                // On insert, a non-blank trimmed SKU may not equal any existing SKU or barcode,
                // ignoring case. A non-blank barcode may not equal an existing SKU, so existing
                // 'ABC' blocks barcode ' abc '. On update, the row itself is excluded and a check
                // runs only when that value changed. Blank or whitespace-only values pass through
                // NULLIF.
                cmd.CommandText = @"
CREATE INDEX IF NOT EXISTS idx_productos_sku_normalizado ON productos(TRIM(clave) COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_productos_barras_normalizado ON productos(TRIM(codigo_barras) COLLATE NOCASE);

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_alta
BEFORE INSERT ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos
        WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
           OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave)
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_edicion
BEFORE UPDATE OF clave, codigo_barras ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL
      AND TRIM(NEW.clave) COLLATE NOCASE IS NOT TRIM(OLD.clave)
      AND EXISTS (
        SELECT 1 FROM productos WHERE id <> OLD.id
          AND (TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
               OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave))
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL
      AND NEW.codigo_barras IS NOT OLD.codigo_barras
      AND EXISTS (
        SELECT 1 FROM productos
        WHERE id <> OLD.id AND TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;
";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each partial unique index is created only when current data already satisfies it.
        /// Otherwise it is skipped and the rule stays unenforced for that file. The first index
        /// allows one 'abierta' session per user while closed sessions repeat freely.
        /// </summary>
        private static void AsegurarIndicesUnicos(IDbConnection conn)
        {
            // No se intentan índices únicos sobre bases que ya contienen estados heredados
            // incompatibles.
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT usuario_id FROM caja_sesiones WHERE estado='abierta' GROUP BY usuario_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_caja_abierta_usuario ON caja_sesiones(usuario_id) WHERE estado='abierta';");
            // Allows at most one cash cut per cash session.
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT caja_sesion_id FROM cortes_caja GROUP BY caja_sesion_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_corte_por_caja ON cortes_caja(caja_sesion_id);");
        }

        /// <summary>
        /// Returns the first column of the first row, converted to int.
        /// </summary>
        private static int EscalarInt(IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand()) { cmd.CommandText = sql; return Convert.ToInt32(cmd.ExecuteScalar()); }
        }

        /// <summary>
        /// Public so that code outside Inicializar can set up the mapping.
        /// </summary>
        public static void ConfigurarDapper()
        {
            if (_dapperConfigured) return;
            // Convención de nombres: columnas snake_case <-> propiedades PascalCase
            // (movimiento_id <-> MovimientoId). Igual para escribir y para leer.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            _dapperConfigured = true;
        }

        /// <summary>
        /// Runs without a transaction, so each statement commits on its own. A text with several
        /// statements runs them in order.
        /// </summary>
        private static void Ejecutar(IDbConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string LeerSchema()
        {
            var assembly = typeof(DbInitializer).Assembly;
            // The resource name is the assembly name plus ".Database.schema.sql". A missing
            // resource throws with that full name.
            var recurso = assembly.GetName().Name + ".Database.schema.sql";
            using (var stream = assembly.GetManifestResourceStream(recurso))
            {
                if (stream == null) throw new InvalidOperationException("No se encontró el recurso de esquema: " + recurso);
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        private static string LeerOnline(string name)
        {
            var assembly = typeof(DbInitializer).Assembly;
            // Follows the same naming as LeerSchema, but the error message does not say which
            // script is missing.
            using (var stream=assembly.GetManifestResourceStream(assembly.GetName().Name+".Database."+name))
            {
                if(stream==null)throw new InvalidOperationException("No se encontró el esquema de servicios.");
                using(var reader=new StreamReader(stream))return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Like Ejecutar, but enlisted in the given transaction, which must belong to conn.
        /// </summary>
        private static void EjecutarOnline(IDbConnection conn, IDbTransaction tx, string sql)
        {
            using(var cmd=conn.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText=sql;
                cmd.ExecuteNonQuery();
            }
        }

    }

    /// <summary>
    /// Conexión SQLite con caché compartida y llaves foráneas activas.
    /// </summary>
    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        /// <summary>
        /// ReadWriteCreate creates the file when it does not exist. Shared cache lets connections
        /// in this process share one page cache.
        /// </summary>
        public SqliteConnectionFactory(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            _connectionString = builder.ToString();
        }

        /// <summary>
        /// SQLite keeps foreign_keys per connection, so each new connection turns it on before it
        /// is handed out. The caller owns and disposes the returned connection.
        /// </summary>
        public IDbConnection CreateOpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA foreign_keys = ON;";
                cmd.ExecuteNonQuery();
            }
            return connection;
        }
    }
}
