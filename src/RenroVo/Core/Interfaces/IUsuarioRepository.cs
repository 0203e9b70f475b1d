/*
 * Persists users, their credentials and their permissions, with lookups by id or user name.
 * Password and PIN changes take already-hashed values, and the password also takes a salt. Failed
 * logins are tracked as an attempt count with an optional lock-out time. Effective permissions
 * come back as a set of key strings, built from roles plus per-user overrides.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IUsuarioRepository
    {
        Usuario ObtenerPorId(int id);
        Usuario ObtenerPorNombreUsuario(string nombreUsuario);
        List<Usuario> Listar(bool incluirInactivos);
        int Crear(Usuario usuario);
        void Actualizar(Usuario usuario);
        void CambiarPassword(int usuarioId, string passwordHash, string salt);
        void CambiarPin(int usuarioId, string pinHash);
        void CambiarActivo(int usuarioId, bool activo);
        void RegistrarIntentoLogin(int usuarioId, int intentosFallidos, System.DateTime? bloqueadoHasta);
        void LimpiarIntentosLogin(int usuarioId);

        /// <summary>
        /// Permisos efectivos del usuario.
        /// </summary>
        HashSet<string> ObtenerPermisos(int usuarioId);

        List<Rol> ListarRoles();
        List<Permiso> ListarPermisos();
        /// <summary>
        /// Role permissions come back as key strings, while overrides are keyed by numeric permiso
        /// id.
        /// </summary>
        HashSet<string> ObtenerPermisosDeRol(int rolId);

        /// <summary>Overrides del usuario: permisoId → permitido.</summary>
        Dictionary<int, bool> ObtenerOverrides(int usuarioId);

        /// <summary>Guarda un override del permiso para el usuario.</summary>
        void EstablecerOverride(int usuarioId, int permisoId, bool? permitido);
    }
}
