/*
 * Passes pending tickets straight through to the repository for saving, listing, fetching by id
 * and deleting. It keeps no validation or state of its own, so every result and failure comes from
 * the repository.
 */
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>
    /// Tickets pendientes (apartados).
    /// </summary>
    public class PendienteService
    {
        private readonly IPendienteRepository _repo;

        public PendienteService(IPendienteRepository repo)
        {
            _repo = repo;
        }

        public int Guardar(Pendiente pendiente)
        {
            return _repo.Guardar(pendiente);
        }

        public List<Pendiente> Listar()
        {
            return _repo.Listar();
        }

        public Pendiente ObtenerPorId(int id)
        {
            return _repo.ObtenerPorId(id);
        }

        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }
    }
}
