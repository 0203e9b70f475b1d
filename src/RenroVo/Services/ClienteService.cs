/*
 * Validates and normalizes client records before handing them to IClienteRepository. Crear and
 * Actualizar share Validar and trim the name, and only Crear forces Activo to true; listing,
 * lookup and deletion pass straight through.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    public class ClienteService
    {
        private readonly IClienteRepository _repo;

        public ClienteService(IClienteRepository repo)
        {
            _repo = repo;
        }

        public List<Cliente> Listar(bool soloActivos = true) { return _repo.Listar(soloActivos); }
        public Cliente ObtenerPorId(int id) { return _repo.ObtenerPorId(id); }

        public int Crear(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            c.Activo = true;
            return _repo.Crear(c);
        }

        public void Actualizar(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            _repo.Actualizar(c);
        }

        public void Eliminar(int id) { _repo.Eliminar(id); }

        /// <summary>
        /// Runs before the Trim calls, so a null client raises ArgumentNullException instead of a
        /// NullReferenceException, and a whitespace-only name is refused rather than stored empty.
        /// </summary>
        private static void Validar(Cliente c)
        {
            if (c == null) throw new ArgumentNullException("c");
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new ArgumentException("El nombre del cliente es obligatorio.");
        }
    }
}
