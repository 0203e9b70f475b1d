/*
 * User accounts with their stored password and PIN hashes, login lockout counters and role, plus
 * role and permission records. Permiso.Clave is the key that the permission sets returned by
 * UsuarioRepository are made of.
 */
using System;

namespace RenroVo.Core.Models
{
    public class Usuario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string NombreUsuario { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public string PinHash { get; set; }
        public int RolId { get; set; }
        public string RolNombre { get; set; }
        public bool Activo { get; set; } = true;
        public DateTime FechaCreacion { get; set; }
        public int IntentosFallidos { get; set; }
        public DateTime? BloqueadoHasta { get; set; }
        public bool RequiereCambioPassword { get; set; }

        /// <summary>
        /// True for any non-empty PinHash; CambiarPin with null clears the column, which makes this
        /// false once the user is loaded again.
        /// </summary>
        public bool TienePin => !string.IsNullOrEmpty(PinHash);
    }

    public class Rol
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
    }

    public class Permiso
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }
}
