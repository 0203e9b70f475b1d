/*
 * Category storage: list all or only active ones, get by id, or get by name including inactive
 * ones. Crear returns the new id, and update and delete are also provided.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface ICategoriaRepository
    {
        List<Categoria> Listar(bool soloActivas);
        Categoria ObtenerPorId(int id);
        /// <summary>Busca por nombre INCLUYENDO las inactivas.</summary>
        Categoria ObtenerPorNombreIncluyendoInactivas(string nombre);
        int Crear(Categoria categoria);
        void Actualizar(Categoria categoria);
        void Eliminar(int id);
    }
}
