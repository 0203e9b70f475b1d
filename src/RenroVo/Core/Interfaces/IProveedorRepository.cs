/*
 * Supplier storage: list all or only active ones, get by id, create (returns the new id), update
 * and delete.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor proveedor);
        void Actualizar(Proveedor proveedor);
        void Eliminar(int id);
    }
}
