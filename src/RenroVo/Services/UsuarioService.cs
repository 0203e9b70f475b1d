/*
 * Validates, creates and edits users through the repository. Crear checks the fields, the password
 * and the PIN, then hashes the password with a separate salt and the PIN as one self-contained
 * hash. It stamps the creation time and stores the new id back on the same object. Actualizar only
 * validates and then hands the object on. Listar, ListarRoles and CambiarActivo pass straight
 * through to the repository.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;
using RenroVo.Services.Security;

namespace RenroVo.Services
{
    /// <summary>Alta y edición de usuarios del sistema.</summary>
    public class UsuarioService
    {
        private readonly IUsuarioRepository _usuarios;

        public UsuarioService(IUsuarioRepository usuarios)
        {
            _usuarios = usuarios;
        }

        public List<Usuario> Listar(bool incluirInactivos) => _usuarios.Listar(incluirInactivos);

        public List<Rol> ListarRoles() => _usuarios.ListarRoles();

        /// <summary>Crea el usuario con su contraseña y, si se da, su PIN. Devuelve el id nuevo.</summary>
        public int Crear(Usuario usuario, string password, string pin)
        {
            // Field validation comes first and trims Nombre and NombreUsuario on the caller's
            // object, so the stored user holds the trimmed names.
            Validar(usuario);
            AuthService.ValidarPasswordNueva(password);
            AuthService.ValidarPinNuevo(pin);
            // The password gives two values, a hash and a salt, kept in separate fields. The PIN
            // below stores only one value.
            PasswordHasher.CrearHash(password, out var hash, out var salt);
            usuario.PasswordHash = hash;
            usuario.Salt = salt;
            // An empty PIN means the user has none.
            usuario.PinHash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            usuario.FechaCreacion = DateTime.Now;
            // The repository's id is written onto the passed object as well as returned.
            usuario.Id = _usuarios.Crear(usuario);
            return usuario.Id;
        }

        public void Actualizar(Usuario usuario)
        {
            Validar(usuario);
            // No hashing happens here, so this path never sets a password or a PIN.
            _usuarios.Actualizar(usuario);
        }

        public void CambiarActivo(int usuarioId, bool activo) => _usuarios.CambiarActivo(usuarioId, activo);

        private static void Validar(Usuario u)
        {
            if (u == null) throw new ArgumentNullException("usuario");
            if (string.IsNullOrWhiteSpace(u.Nombre)) throw new ArgumentException("El nombre es obligatorio.");
            if (string.IsNullOrWhiteSpace(u.NombreUsuario)) throw new ArgumentException("El nombre de usuario es obligatorio.");
            // Trimming comes after the blank checks, so a name made only of spaces is rejected
            // rather than stored empty.
            u.Nombre = u.Nombre.Trim();
            u.NombreUsuario = u.NombreUsuario.Trim();
        }
    }
}
