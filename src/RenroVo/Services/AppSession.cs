using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Mantiene el usuario activo, sus permisos y la caja abierta durante la sesión.</summary>
    public class AppSession
    {
        /// <summary>Aumenta cada vez que se inicia o se cierra la sesión.</summary>
        public long Revision { get; private set; }
        public Usuario UsuarioActual { get; private set; }
        public HashSet<string> Permisos { get; private set; } = new HashSet<string>();
        public CajaSesion CajaActual { get; set; }

        public bool Autenticado => UsuarioActual != null;
        public bool HayCajaAbierta => CajaActual != null;

        public void Iniciar(Usuario usuario, HashSet<string> permisos)
        {
            // Each sign-in and sign-out yields a new Revision, so a stored value that no longer
            // matches means the user or permissions have changed since it was read.
            Revision++;
            UsuarioActual = usuario;
            // A null set becomes an empty one, so TienePermiso returns false instead of throwing.
            Permisos = permisos ?? new HashSet<string>();
        }

        public void Cerrar()
        {
            Revision++;
            UsuarioActual = null;
            Permisos = new HashSet<string>();
            // Closing the session also drops the open cash drawer.
            CajaActual = null;
        }

        public bool TienePermiso(string clave) => Permisos != null && Permisos.Contains(clave);
    }
}
