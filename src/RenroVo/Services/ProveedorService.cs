/*
 * Validates suppliers and passes them to the repository, trimming the name on create and update.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Capa de servicio para el catálogo de proveedores.</summary>
    public class ProveedorService
    {
        private readonly IProveedorRepository _repo;

        public ProveedorService(IProveedorRepository repo)
        {
            _repo = repo;
        }

        public List<Proveedor> Listar(bool soloActivos = true)
        {
            return _repo.Listar(soloActivos);
        }

        public Proveedor ObtenerPorId(int id)
        {
            return _repo.ObtenerPorId(id);
        }

        public int Crear(Proveedor p)
        {
            Validar(p);
            // Validar runs before the trim, so the name is known to be non-blank here. A new
            // supplier is always stored active, while Actualizar keeps whatever Activo value it
            // receives.
            p.Nombre = p.Nombre.Trim();
            p.Activo = true;
            return _repo.Crear(p);
        }

        public void Actualizar(Proveedor p)
        {
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            _repo.Actualizar(p);
        }

        /// <summary>
        /// Deletion goes straight to the repository without any check.
        /// </summary>
        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }

        private static void Validar(Proveedor p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre))
                throw new ArgumentException("El nombre del proveedor es obligatorio.");
        }
    }
}
