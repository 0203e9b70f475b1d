/*
 * Runs offline password recovery in two steps that share state through two configuration keys.
 * CrearSolicitud builds a request for an active user, tied to this machine's fingerprint hash and
 * the current UTC time, then stores it and returns it. Restablecer later accepts an authorization,
 * checks it against the stored request, the same machine and the clock, and resets that user's
 * password.
 */
using System;
using RenroVo.Core.Models;
using RenroVo.Core.Interfaces;
using RenroVo.Licensing;

namespace RenroVo.Services
{
    public class PasswordRecoveryService
    {
        private readonly IUsuarioRepository _usuarios;
        private readonly AuthService _auth;
        private readonly ConfiguracionService _config;
        public PasswordRecoveryService(IUsuarioRepository usuarios,AuthService auth,ConfiguracionService config)
        { _usuarios=usuarios; _auth=auth; _config=config; }
        public string CrearSolicitud(string nombreUsuario)
        {
            var nombre=(nombreUsuario ?? "").Trim();
            var usuario=_usuarios.ObtenerPorNombreUsuario(nombre);
            if(usuario==null || !usuario.Activo) throw new ArgumentException("No existe un usuario activo con ese nombre.");
            var solicitud=PasswordRecoveryManager.CrearSolicitud(usuario.NombreUsuario,MachineFingerprint.ObtenerHash(),System.DateTime.UtcNow);
            _config.Guardar("seguridad.recuperacion.solicitud",solicitud);
            return solicitud;
        }
        public Usuario Restablecer(string autorizacion,string nuevaPassword)
        {
            var solicitudGuardada=_config.Get("seguridad.recuperacion.solicitud","");
            if(string.IsNullOrWhiteSpace(solicitudGuardada)) throw new InvalidOperationException("No hay una solicitud de recuperación activa. Genere una nueva.");
            PasswordRecoveryRequest solicitud; string error;
            // The request parsed by this call decides which user is reset, not anything passed in
            // by the caller.
            if(!PasswordRecoveryManager.VerificarAutorizacion(autorizacion,solicitudGuardada,MachineFingerprint.ObtenerHash(),System.DateTime.UtcNow,out solicitud,out error))
                throw new InvalidOperationException(error);
            var huella=PasswordRecoveryManager.HuellaAutorizacion(autorizacion);
            // Only the most recently used authorization fingerprint is stored, and presenting that
            // same one again is refused.
            if(string.Equals(_config.Get("seguridad.recuperacion.consumida",""),huella,StringComparison.Ordinal))
                throw new InvalidOperationException("Esta autorización ya fue utilizada.");
            var usuario=_usuarios.ObtenerPorNombreUsuario(solicitud.Usuario);
            if(usuario==null || !usuario.Activo) throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            // Checked before anything is written, so a rejected password leaves the request active
            // and nothing marked as used.
            AuthService.ValidarPasswordNueva(nuevaPassword);
            // Marked as used before the password changes, so if CambiarPassword throws, the same
            // authorization is still refused afterwards.
            _config.Guardar("seguridad.recuperacion.consumida",huella);
            _auth.CambiarPassword(usuario.Id,nuevaPassword);
            _usuarios.LimpiarIntentosLogin(usuario.Id);
            _config.Guardar("seguridad.recuperacion.solicitud","");
            return usuario;
        }
    }
}
