/*
 * Reads and writes categories, opening a connection per call. Activo is stored as 1 or 0. Eliminar
 * only deactivates the row, which Actualizar can later reactivate.
 */
using System.Collections.Generic;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class CategoriaRepository : RepositoryBase, ICategoriaRepository
    {
        public CategoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Categoria> Listar(bool soloActivas)
        {
            // The filter is either empty or ends in a space, so it can sit directly before ORDER
            // BY.
            string filtro = soloActivas ? "WHERE activo = 1 " : "";
            using (var cn = Open())
            {
                return cn.Query<Categoria>("SELECT id, nombre, activo FROM categorias " + filtro +
                                           "ORDER BY nombre").AsList();
            }
        }

        public Categoria ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                return cn.QueryFirstOrDefault<Categoria>(
                    "SELECT id, nombre, activo FROM categorias WHERE id = @id", new { id });
            }
        }

        /// <summary>
        /// Null or blank names return null without a query. The lookup includes inactive rows and
        /// compares with SQLite NOCASE, which folds only ASCII letters.
        /// </summary>
        public Categoria ObtenerPorNombreIncluyendoInactivas(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            using (var cn = Open())
            {
                return cn.QueryFirstOrDefault<Categoria>(
                    "SELECT id, nombre, activo FROM categorias WHERE nombre = @nombre COLLATE NOCASE",
                    new { nombre });
            }
        }

        public int Crear(Categoria categoria)
        {
            using (var cn = Open())
            {
                return cn.ExecuteScalar<int>(
                    "INSERT INTO categorias (nombre, activo) VALUES (@Nombre, @Activo); SELECT last_insert_rowid();",
                    new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0 });
            }
        }

        public void Actualizar(Categoria categoria)
        {
            using (var cn = Open())
            {
                cn.Execute("UPDATE categorias SET nombre = @Nombre, activo = @Activo WHERE id = @Id",
                    new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0, categoria.Id });
            }
        }

        /// <summary>
        /// A soft delete: the row is kept and only activo is set to 0.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var cn = Open())
            {
                cn.Execute("UPDATE categorias SET activo = 0 WHERE id = @id", new { id });
            }
        }
    }
}
