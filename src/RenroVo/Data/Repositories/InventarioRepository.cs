/*
 * Applies signed stock changes to a product and reads the movement log back. AplicarMovimiento
 * updates productos.existencia and inserts the matching inventario_movimientos row in one
 * transaction, so the stock and its log entry are committed together. The two list methods filter
 * and limit that log, newest first.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class InventarioRepository : RepositoryBase, IInventarioRepository
    {
        public InventarioRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Cantidad is a signed change: stock 10 with Cantidad -3 stores 7, and 7 is both the row's
        /// existencia_resultante and the return value. A Fecha left at its default is replaced by
        /// the current time.
        /// </summary>
        public decimal AplicarMovimiento(InventarioMovimiento m)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                decimal actual = cn.ExecuteScalar<decimal>(
                    "SELECT existencia FROM productos WHERE id = @id", new { id = m.ProductoId }, tx);

                decimal resultante = actual + m.Cantidad;

                cn.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @id",
                    new { resultante, f = DateTime.Now, id = m.ProductoId }, tx);

                cn.Execute(
                    @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                      VALUES (@ProductoId, @Tipo, @Cantidad, @resultante, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                    new {
                        m.ProductoId, m.Tipo, m.Cantidad, resultante, m.Motivo, m.Referencia, m.UsuarioId,
                        Fecha = m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha
                    }, tx);

                tx.Commit();
                return resultante;
            }
        }

        /// <summary>
        /// The WHERE clause grows only for the filters given: productoId when it has a value, and
        /// tipo when it is not blank. productoId ?? 0 just supplies a value for a parameter the SQL
        /// may not use. The inner join to productos drops movements whose product row is missing,
        /// while the left join to usuarios keeps movements with no user.
        /// </summary>
        public List<InventarioMovimiento> Listar(DateTime desde, DateTime hasta, int? productoId, string tipo, int limite)
        {
            var sql = @"SELECT im.id, im.producto_id, im.tipo, im.cantidad,
                               im.existencia_resultante, im.motivo, im.referencia,
                               im.usuario_id, im.fecha,
                               p.nombre AS ProductoNombre, u.nombre AS UsuarioNombre
                          FROM inventario_movimientos im
                          JOIN productos p ON p.id = im.producto_id
                          LEFT JOIN usuarios u ON u.id = im.usuario_id
                         WHERE im.fecha BETWEEN @desde AND @hasta ";
            if (productoId.HasValue) sql += "AND im.producto_id = @productoId ";
            if (!string.IsNullOrWhiteSpace(tipo)) sql += "AND im.tipo = @tipo ";
            sql += "ORDER BY im.id DESC LIMIT @limite";

            using (var cn = Open())
                return cn.Query<InventarioMovimiento>(sql,
                    new { desde, hasta, productoId = productoId ?? 0, tipo, limite }).AsList();
        }

        /// <summary>
        /// Works like Listar but for one product, with no date range and without the user name.
        /// </summary>
        public List<InventarioMovimiento> ListarPorProducto(int productoId, int limite)
        {
            const string sql = @"SELECT im.id, im.producto_id, im.tipo, im.cantidad,
                                        im.existencia_resultante, im.motivo, im.referencia,
                                        im.usuario_id, im.fecha, p.nombre AS ProductoNombre
                                   FROM inventario_movimientos im
                                   JOIN productos p ON p.id = im.producto_id
                                  WHERE im.producto_id = @productoId
                                  ORDER BY im.id DESC LIMIT @limite";
            using (var cn = Open())
                return cn.Query<InventarioMovimiento>(sql, new { productoId, limite }).AsList();
        }
    }
}
