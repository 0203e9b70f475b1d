/*
 * Saves, lists, fetches and deletes Pendiente records; Guardar returns the record's id.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IPendienteRepository
    {
        int Guardar(Pendiente pendiente);
        List<Pendiente> Listar();
        Pendiente ObtenerPorId(int id);
        void Eliminar(int id);
    }
}
