/*
 * Checks a user name and password against stored hashes through the user repository. Failed
 * attempts are counted per account in the repository, and the account locks for five minutes after
 * five failures. When no users exist it creates an "admin" account. It also validates and stores
 * new passwords and PINs, and it authorizes actions by PIN by finding a user whose PIN matches and
 * who holds a given permission key. The PIN failure counter and PIN lock are instance fields, so
 * they are shared by all callers of one AuthService instance and are not persisted.
 */
using System;
using System.Linq;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;
using RenroVo.Services.Security;

namespace RenroVo.Services
{
    /// <summary>Inicio de sesión, alta del administrador inicial y verificación de credenciales.</summary>
    public class AuthService
    {
        private readonly IUsuarioRepository _usuarios;
        public AuthService(IUsuarioRepository usuarios) { _usuarios = usuarios; }

        private const int MaxIntentos = 5;

        /// <summary>Valida usuario y contraseña. Marca si la clave es la inicial del instalador.</summary>
        public Usuario Login(string nombreUsuario, string password) => Login(nombreUsuario, password, out _);

        /// <summary>Valida credenciales con bloqueo temporal de la cuenta tras varios intentos fallidos.</summary>
        public Usuario Login(string nombreUsuario, string password, out string error)
        {
            // The generic message is set first so that a blank name or an unknown user returns the
            // same text as a wrong password.
            error = "Usuario o contraseña incorrectos.";
            if (string.IsNullOrWhiteSpace(nombreUsuario)) return null;
            var u = _usuarios.ObtenerPorNombreUsuario(nombreUsuario.Trim());
            if (u == null) return null;
            if (!u.Activo) { error = "Esta cuenta está desactivada. Solicita ayuda al administrador del negocio."; return null; }
            var ahora = DateTime.Now;
            // While the lock is active, even a correct password returns null, and the stored
            // failure count is left unchanged.
            if (u.BloqueadoHasta.HasValue && u.BloqueadoHasta.Value > ahora)
            { error = MensajeBloqueo(u.BloqueadoHasta.Value, ahora); return null; }

            if (!PasswordHasher.Verificar(password, u.PasswordHash, u.Salt))
            {
                // A BloqueadoHasta value that reaches this line is already in the past, so an
                // expired lock restarts counting at 1. With no lock, the count grows by one; for
                // example, 4 earlier failures give 5, which meets MaxIntentos and sets a lock
                // until now plus 5 minutes.
                var fallidos = u.BloqueadoHasta.HasValue ? 1 : u.IntentosFallidos + 1;
                var bloqueo = fallidos >= MaxIntentos ? ahora.Add(DuracionBloqueo) : (DateTime?)null;
                _usuarios.RegistrarIntentoLogin(u.Id, fallidos, bloqueo);
                if (bloqueo.HasValue) error = MensajeBloqueo(bloqueo.Value, ahora);
                return null;
            }
            _usuarios.LimpiarIntentosLogin(u.Id);
            // This flag is set only on the returned object and is not written through the
            // repository. It is true only for user "admin", in any letter case, who logged in with
            // exactly "admin123".
            u.RequiereCambioPassword = string.Equals(u.NombreUsuario, "admin", StringComparison.OrdinalIgnoreCase)
                && string.Equals(password, "admin123", StringComparison.Ordinal);
            error = null;
            return u;
        }

        private static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(5);
        private static string MensajeBloqueo(DateTime hasta, DateTime ahora)
        {
            // Remaining time is rounded up with a floor of 1, so 4.2 seconds left shows 5 and 0.3
            // seconds shows 1.
            var seg = Math.Max(1, (int)Math.Ceiling((hasta - ahora).TotalSeconds));
            return $"Acceso bloqueado temporalmente por varios intentos fallidos. Intenta de nuevo en {seg} segundos. " +
                   "La contraseña no se ha cambiado.";
        }

        public System.Collections.Generic.HashSet<string> ObtenerPermisos(int usuarioId) => _usuarios.ObtenerPermisos(usuarioId);

        /// <summary>Retira el PIN público heredado de 1234; el administrador debe definir uno privado.</summary>
        public void RetirarPinPredeterminado()
        {
            // Each listed user named "admin" whose PIN hash verifies against "1234" has the PIN
            // cleared by passing null.
            foreach (var usuario in _usuarios.Listar(true))
            {
                if (string.Equals(usuario.NombreUsuario, "admin", StringComparison.OrdinalIgnoreCase)
                    && PasswordHasher.VerificarAutocontenido("1234", usuario.PinHash))
                    _usuarios.CambiarPin(usuario.Id, null);
            }
        }

        /// <summary>Garantiza que EXISTA al menos un usuario administrador por el que se pueda entrar.
        /// Si no hay usuarios (instalación nueva o base vacía), crea "admin" con
        /// contraseña inicial "admin123" y rol Administrador.</summary>
        public Usuario AsegurarUsuarioAdmin()
        {
            // If any user exists, nothing is created and null is returned, but the "1234" PIN
            // check runs first. Only an empty list creates "admin" with RolId 1 and no PIN.
            if (_usuarios.Listar(true).Count > 0) { RetirarPinPredeterminado(); return null; }
            PasswordHasher.CrearHash("admin123", out var hash, out var salt);
            var admin = new Usuario
            {
                Nombre = "Administrador",
                NombreUsuario = "admin",
                PasswordHash = hash,
                Salt = salt,
                PinHash = null,
                RolId = 1,
                Activo = true,
                FechaCreacion = DateTime.Now
            };
            // The new Id comes from the value Crear returns, so the returned object matches the
            // stored row.
            admin.Id = _usuarios.Crear(admin);
            return admin;
        }

        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            ValidarPasswordNueva(nuevaPassword);
            PasswordHasher.CrearHash(nuevaPassword, out var hash, out var salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }

        public static void ValidarPasswordNueva(string password)
        {
            // Whitespace-only text is rejected. The check against "admin123" ignores case, so
            // "ADMIN123" is refused even though Login detects the initial password
            // case-sensitively.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
                throw new ArgumentException("La contraseña debe tener al menos 8 caracteres.");
            if (string.Equals(password, "admin123", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Elija una contraseña diferente a la contraseña inicial.");
        }

        public void EstablecerPin(int usuarioId, string pin)
        {
            ValidarPinNuevo(pin);
            // A null or empty PIN passes validation and clears the stored PIN.
            var actualizado = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            _usuarios.CambiarPin(usuarioId, actualizado);
        }

        public static void ValidarPinNuevo(string pin)
        {
            // Empty is allowed because it means removal. Otherwise the PIN needs 4 to 8
            // characters, and char.IsDigit also accepts Unicode decimal digits from other scripts.
            if (string.IsNullOrEmpty(pin)) return;
            if (pin.Length < 4 || pin.Length > 8)
                throw new ArgumentException("El PIN debe tener entre 4 y 8 dígitos.");
            foreach (var c in pin)
                if (!char.IsDigit(c)) throw new ArgumentException("El PIN solamente puede contener dígitos.");
            if (pin == "1234") throw new ArgumentException("El PIN público 1234 no está permitido.");
        }

        public bool VerificarPin(Usuario usuario, string pin)
            => usuario != null && PasswordHasher.VerificarAutocontenido(pin, usuario.PinHash);

        private int _intentosPinFallidos;
        private DateTime? _pinBloqueadoHasta;

        /// <summary>Busca a un usuario activo con ese PIN y con un permiso específico.</summary>
        public Usuario AutorizarPorPin(string pin, string permisoClave)
        {
            if (string.IsNullOrWhiteSpace(pin)) return null;
            // While the PIN lock is active, no PIN is checked and the call does not count as an
            // attempt.
            if (_pinBloqueadoHasta.HasValue && _pinBloqueadoHasta.Value > DateTime.Now) return null;

            foreach (var usuario in _usuarios.Listar(false))
            {
                // The first user whose PIN matches and who has the permission is returned. A
                // matching user without the permission is skipped, and the scan continues.
                if (!usuario.TienePin || !PasswordHasher.VerificarAutocontenido(pin, usuario.PinHash)) continue;
                if (_usuarios.ObtenerPermisos(usuario.Id).Contains(permisoClave))
                {
                    _intentosPinFallidos = 0;
                    _pinBloqueadoHasta = null;
                    return usuario;
                }
            }

            // A wrong PIN and a missing permission both count as failures. On the fifth
            // consecutive failure the counter resets to 0 and every PIN is refused for one minute.
            _intentosPinFallidos++;
            if (_intentosPinFallidos >= MaxIntentos)
            {
                _intentosPinFallidos = 0;
                _pinBloqueadoHasta = DateTime.Now.AddMinutes(1);
            }
            return null;
        }

        public bool HayAutorizadorPorPin(string permisoClave)
        {
            // No PIN is verified here. The method returns true at the first active user who has a
            // PIN and the permission.
            foreach (var usuario in _usuarios.Listar(false))
                if (usuario.Activo && usuario.TienePin && _usuarios.ObtenerPermisos(usuario.Id).Contains(permisoClave))
                    return true;
            return false;
        }
    }
}
