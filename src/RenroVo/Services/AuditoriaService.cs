using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Registra acciones del sistema para mantener un rastro interno.</summary>
    public class AuditoriaService
    {
        private readonly IAuditoriaRepository _repo;
        public AuditoriaService(IAuditoriaRepository repo) { _repo = repo; }

        /// <summary>Anota un evento. Nunca lanza excepción: una falla de auditoría no detiene una venta.</summary>
        public void Registrar(int? usuarioId, string accion, string entidad = null,
            string entidadId = null, string detalle = null)
        {
            // Any failure while saving is swallowed. The event is then lost without notice, and
            // callers never see an exception from auditing.
            try
            {
                // Fecha is local machine time from DateTime.Now.
                _repo.Registrar(new Auditoria
                {
                    UsuarioId = usuarioId, Accion = accion, Entidad = entidad,
                    EntidadId = entidadId, Detalle = detalle, Fecha = DateTime.Now
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns at most 200 entries unless a limit is given.
        /// </summary>
        public List<Auditoria> Listar(int limite = 200) => _repo.Listar(limite);
    }
}
