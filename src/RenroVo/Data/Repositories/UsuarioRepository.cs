/*
 * Reads and writes user accounts with Dapper; each method opens its own connection and disposes of
 * it when done. Users load through one shared SELECT that joins the role name. Each write method
 * changes a narrow set of columns, so profile data, password, PIN, active flag and lockout
 * counters each have their own calls. Effective permissions are worked out in SQL, where a user
 * override wins over the role's grant, and overrides are read or set one permission at a time.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    /// <summary>
    /// Usuarios, roles y permisos. Los permisos efectivos son los del rol, más los overrides
    /// concedidos y menos los negados.
    /// </summary>
    public class UsuarioRepository : RepositoryBase, IUsuarioRepository
    {
        /// <summary>
        /// LEFT JOIN: a user whose role row is missing is still returned, with RolNombre null.
        /// </summary>
        private const string SelectBase =
            "SELECT u.id, u.nombre, u.nombre_usuario, u.password_hash, u.salt, u.pin_hash, u.rol_id, " +
            "u.activo, u.fecha_creacion, u.intentos_fallidos, u.bloqueado_hasta, r.nombre AS RolNombre " +
            "FROM usuarios u LEFT JOIN roles r ON r.id = u.rol_id ";

        /// <summary>
        /// Passes the factory to the base class, which supplies the connection that each method
        /// gets from Open.
        /// </summary>
        public UsuarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public Usuario ObtenerPorId(int id)
        {
            // Returns null when no row has this id, since QueryFirstOrDefault gives the default
            // for a class type.
            using (var c = Open())
                return c.QueryFirstOrDefault<Usuario>(SelectBase + "WHERE u.id = @id", new { id });
        }

        /// <summary>
        /// Inactive users are returned too, so the login can say the account is disabled.
        /// </summary>
        public Usuario ObtenerPorNombreUsuario(string nombreUsuario)
        {
            // Returns null for an unknown name; the match is SQL equality, so whether case matters
            // depends on the column's collation.
            using (var c = Open())
                return c.QueryFirstOrDefault<Usuario>(SelectBase + "WHERE u.nombre_usuario = @nombreUsuario",
                    new { nombreUsuario });
        }

        public List<Usuario> Listar(bool incluirInactivos)
        {
            // SelectBase and this filter both end in a space, so joining them with ORDER BY still
            // gives valid SQL; an empty filter includes inactive users.
            string where = incluirInactivos ? "" : "WHERE u.activo = 1 ";
            using (var c = Open())
                return c.Query<Usuario>(SelectBase + where + "ORDER BY u.nombre").AsList();
        }

        public int Crear(Usuario u)
        {
            // Both statements run on one connection, so last_insert_rowid() returns this insert's
            // id. Activo is written as 1 or 0, the values the filter u.activo = 1 tests for. A
            // FechaCreacion left at DateTime's default is replaced by the local current time.
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO usuarios (nombre, nombre_usuario, password_hash, salt, pin_hash, rol_id, activo, fecha_creacion) " +
                    "VALUES (@Nombre, @NombreUsuario, @PasswordHash, @Salt, @PinHash, @RolId, @Activo, @Fecha); SELECT last_insert_rowid();",
                    new
                    {
                        u.Nombre, u.NombreUsuario, u.PasswordHash, u.Salt, u.PinHash, u.RolId,
                        Activo = u.Activo ? 1 : 0,
                        Fecha = u.FechaCreacion == default(DateTime) ? DateTime.Now : u.FechaCreacion
                    });
        }

        /// <summary>
        /// Password, PIN and the active flag have their own methods and are not written here.
        /// </summary>
        public void Actualizar(Usuario u)
        {
            // If no row has this id, nothing changes and no error is raised, because the
            // affected-row count is not checked.
            using (var c = Open())
                c.Execute("UPDATE usuarios SET nombre = @Nombre, nombre_usuario = @NombreUsuario, rol_id = @RolId WHERE id = @Id",
                    new { u.Nombre, u.NombreUsuario, u.RolId, u.Id });
        }

        public void CambiarPassword(int usuarioId, string passwordHash, string salt)
        {
            // Hash and salt are written in one statement, so the stored pair always comes from the
            // same call.
            using (var c = Open())
                c.Execute("UPDATE usuarios SET password_hash = @passwordHash, salt = @salt WHERE id = @usuarioId",
                    new { passwordHash, salt, usuarioId });
        }

        /// <summary>
        /// A null pinHash removes the PIN.
        /// </summary>
        public void CambiarPin(int usuarioId, string pinHash)
        {
            using (var c = Open())
                c.Execute("UPDATE usuarios SET pin_hash = @pinHash WHERE id = @usuarioId", new { pinHash, usuarioId });
        }

        public void CambiarActivo(int usuarioId, bool activo)
        {
            // Stored as 1 or 0 so that Listar's filter on u.activo = 1 sees the change.
            using (var c = Open())
                c.Execute("UPDATE usuarios SET activo = @activo WHERE id = @usuarioId",
                    new { activo = activo ? 1 : 0, usuarioId });
        }

        public void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, DateTime? bloqueadoHasta)
        {
            // Overwrites the counter with the value given instead of adding to it, so the caller
            // works out the new count and the lock end; a null bloqueadoHasta clears the lock.
            using (var c = Open())
                c.Execute("UPDATE usuarios SET intentos_fallidos = @intentosFallidos, bloqueado_hasta = @bloqueadoHasta WHERE id = @usuarioId",
                    new { intentosFallidos, bloqueadoHasta, usuarioId });
        }

        public void LimpiarIntentosLogin(int usuarioId)
        {
            // Resets the counter and the lock in one statement, so a user is never left locked
            // with a zero count.
            using (var c = Open())
                c.Execute("UPDATE usuarios SET intentos_fallidos = 0, bloqueado_hasta = NULL WHERE id = @usuarioId",
                    new { usuarioId });
        }

        /// <summary>
        /// An override, when present, decides; otherwise the role does. An unknown user gets an
        /// empty set.
        /// </summary>
        public HashSet<string> ObtenerPermisos(int usuarioId)
        {
            // Every permission row is paired with the one user row. COALESCE takes the override's
            // permitido when a usuario_permisos row exists; otherwise it takes 1 or 0 for whether
            // the role has the permission. For example, if the role grants p and an override says
            // 0, p is left out; if the role lacks q and an override says 1, q is included.
            using (var c = Open())
                return new HashSet<string>(c.Query<string>(
                    "SELECT p.clave FROM permisos p JOIN usuarios u ON u.id = @usuarioId " +
                    "LEFT JOIN rol_permisos rp ON rp.rol_id = u.rol_id AND rp.permiso_id = p.id " +
                    "LEFT JOIN usuario_permisos up ON up.usuario_id = u.id AND up.permiso_id = p.id " +
                    "WHERE COALESCE(up.permitido, rp.permiso_id IS NOT NULL) = 1",
                    new { usuarioId }));
        }

        public List<Rol> ListarRoles()
        {
            using (var c = Open())
                return c.Query<Rol>("SELECT id, nombre, descripcion FROM roles ORDER BY id").AsList();
        }

        public List<Permiso> ListarPermisos()
        {
            using (var c = Open())
                return c.Query<Permiso>("SELECT id, clave, descripcion FROM permisos ORDER BY id").AsList();
        }

        public HashSet<string> ObtenerPermisosDeRol(int rolId)
        {
            // Only the role's own grants; unlike ObtenerPermisos, user overrides are not applied.
            using (var c = Open())
                return new HashSet<string>(c.Query<string>(
                    "SELECT p.clave FROM rol_permisos rp JOIN permisos p ON p.id = rp.permiso_id WHERE rp.rol_id = @rolId",
                    new { rolId }));
        }

        public Dictionary<int, bool> ObtenerOverrides(int usuarioId)
        {
            // Keys are permission ids, and values say whether the override grants (true) or denies
            // (false); a permission with no entry follows the role.
            var overrides = new Dictionary<int, bool>();
            using (var c = Open())
                foreach (var f in c.Query<OverrideFila>(
                    "SELECT permiso_id, permitido FROM usuario_permisos WHERE usuario_id = @usuarioId", new { usuarioId }))
                    overrides[f.PermisoId] = f.Permitido;
            return overrides;
        }

        /// <summary>
        /// Null removes the override, so the role decides again.
        /// </summary>
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido)
        {
            using (var c = Open())
            {
                // INSERT OR REPLACE replaces a row only when it clashes with a unique key, so
                // usuario_id with permiso_id must be unique to keep one override per permission.
                if (permitido == null)
                    c.Execute("DELETE FROM usuario_permisos WHERE usuario_id = @usuarioId AND permiso_id = @permisoId",
                        new { usuarioId, permisoId });
                else
                    c.Execute("INSERT OR REPLACE INTO usuario_permisos (usuario_id, permiso_id, permitido) VALUES (@usuarioId, @permisoId, @permitido)",
                        new { usuarioId, permisoId, permitido = permitido.Value ? 1 : 0 });
            }
        }

        /// <summary>
        /// Holds one usuario_permisos row while ObtenerOverrides copies it into the dictionary.
        /// </summary>
        private class OverrideFila
        {
            public int PermisoId { get; set; }
            public bool Permitido { get; set; }
        }
    }
}
