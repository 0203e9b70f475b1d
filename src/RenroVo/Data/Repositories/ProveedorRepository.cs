/*
 * Reads and writes the proveedores table with one connection per call. Lists can be limited to
 * active suppliers, and deletion only clears the activo flag, so ObtenerPorId still returns a
 * deleted supplier.
 */
using Dapper;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class ProveedorRepository : RepositoryBase, IProveedorRepository
    {
        public ProveedorRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// With soloActivos false, deactivated suppliers are included. Results are sorted by name.
        /// </summary>
        public List<Proveedor> Listar(bool soloActivos)
        {
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (var c = Open())
                return c.Query<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo FROM proveedores " + where +
                    "ORDER BY nombre").AsList();
        }

        /// <summary>
        /// Has no activo filter and returns null when the id does not exist.
        /// </summary>
        public Proveedor ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo FROM proveedores WHERE id = @id",
                    new { id });
        }

        /// <summary>
        /// Activo is stored as 1/0. Returns the new id via last_insert_rowid() on the same
        /// connection.
        /// </summary>
        public int Crear(Proveedor p)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO proveedores (nombre, contacto, telefono, direccion, notas, activo) " +
                    "VALUES (@Nombre, @Contacto, @Telefono, @Direccion, @Notas, @Activo); SELECT last_insert_rowid();",
                    new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0 });
        }

        /// <summary>
        /// Overwrites all editable columns, including activo, so this call can also reactivate a
        /// supplier.
        /// </summary>
        public void Actualizar(Proveedor p)
        {
            using (var c = Open())
                c.Execute(
                    "UPDATE proveedores SET nombre = @Nombre, contacto = @Contacto, telefono = @Telefono, " +
                    "direccion = @Direccion, notas = @Notas, activo = @Activo WHERE id = @Id",
                    new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0, p.Id });
        }

        /// <summary>
        /// Nothing is physically removed, so calling this twice has no further effect.
        /// </summary>
        public void Eliminar(int id)
        {
            // Eliminación lógica (histórico): se desactiva, no se borra, conservando compras asociadas
            using (var c = Open())
                c.Execute("UPDATE proveedores SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
