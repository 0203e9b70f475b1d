/*
 * Records supplier purchases and reads them back, with every method opening and disposing its own
 * connection through the base class. Registrar runs all its writes on one connection and
 * transaction. It inserts the header and takes its generated id. For each line it inserts the
 * line, adds the quantity to the product's stock, optionally replaces its cost, and logs an
 * inventory movement that points back to the purchase. ObtenerPorId loads one header with supplier
 * and user names and then its lines. Listar returns headers in a date range without lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class CompraRepository : RepositoryBase, ICompraRepository
    {
        public CompraRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Writes the header, its lines, the stock changes and the inventory movements in one
        /// transaction. If any step throws, the transaction is disposed without commit and nothing
        /// is kept. The stored total is compra.Total as given; it is never recomputed from the
        /// lines.
        /// </summary>
        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            using (IDbConnection connection = Open())
            using (IDbTransaction tx = connection.BeginTransaction())
            {
                // One timestamp is taken once, so the header, each product's modification date and
                // each movement share the same instant; any Fecha already on the incoming object
                // is ignored and overwritten after commit.
                DateTime ahora = DateTime.Now;
                // last_insert_rowid() is SQLite's id of the row just inserted on this connection;
                // running it in the same command returns the new header id, which becomes
                // compra_id for every line and part of the movement reference.
                int compraId = connection.ExecuteScalar<int>(
                    "INSERT INTO compras (proveedor_id, fecha, total, usuario_id, nota) "
                    + "VALUES (@ProveedorId, @ahora, @Total, @UsuarioId, @Nota); SELECT last_insert_rowid();",
                    new
                    {
                        compra.ProveedorId, ahora, compra.Total,
                        compra.UsuarioId, compra.Nota
                    }, tx);

                // An empty Detalles list commits a header with no lines and no stock change. If
                // two lines name the same product, the second reads the stock already raised by
                // the first inside the transaction: stock 10 with lines of 3 and 4 ends at 13,
                // then 17.
                foreach (DetalleCompra det in compra.Detalles)
                {
                    connection.Execute(
                        "INSERT INTO detalle_compras "
                        + "(compra_id, producto_id, cantidad, costo_unitario, subtotal) "
                        + "VALUES (@compraId, @ProductoId, @Cantidad, @CostoUnitario, @Subtotal)",
                        new
                        {
                            compraId,
                            det.ProductoId,
                            det.Cantidad,
                            det.CostoUnitario,
                            det.Subtotal
                        }, tx);

                    // The current stock is read inside the transaction and the line quantity added
                    // in C#, then written back as an absolute value: existencia 5 plus Cantidad 12
                    // stores 17.
                    decimal nueva = connection.ExecuteScalar<decimal>(
                        "SELECT existencia FROM productos WHERE id = @id",
                        new { id = det.ProductoId }, tx) + det.Cantidad;

                    // When actualizarCosto is true, the product's cost becomes this line's unit
                    // cost, with no averaging against earlier stock; otherwise only stock and
                    // modification date change.
                    if (actualizarCosto)
                    {
                        connection.Execute(
                            "UPDATE productos SET existencia = @nueva, costo = @costo, "
                            + "fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, costo = det.CostoUnitario, ahora, id = det.ProductoId }, tx);
                    }
                    else
                    {
                        connection.Execute(
                            "UPDATE productos SET existencia = @nueva, "
                            + "fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, ahora, id = det.ProductoId }, tx);
                    }

                    // The movement stores both the quantity added and the stock it produced, so
                    // the log can be followed without recomputing; the reference reads like
                    // "Compra #42".
                    connection.Execute(
                        "INSERT INTO inventario_movimientos "
                        + "(producto_id, tipo, cantidad, existencia_resultante, motivo, "
                        + "referencia, usuario_id, fecha) "
                        + "VALUES (@id, 'compra', @cantidad, @nueva, 'Compra', @ref, @usuarioId, @ahora)",
                        new
                        {
                            id = det.ProductoId,
                            cantidad = det.Cantidad,
                            nueva,
                            @ref = "Compra #" + compraId,
                            usuarioId = compra.UsuarioId,
                            ahora
                        }, tx);
                }

                // Id and Fecha are set on the caller's object only after the commit succeeds, so
                // on an exception they keep their previous values; the same instance is returned.
                tx.Commit();
                compra.Id = compraId;
                compra.Fecha = ahora;
                return compra;
            }
        }

        public Compra ObtenerPorId(int id)
        {
            using (IDbConnection connection = Open())
            {
                // LEFT JOINs keep the purchase even when its supplier or user row is absent,
                // leaving those names null; no matching purchase yields null and skips the line
                // query.
                Compra compra = connection.QueryFirstOrDefault<Compra>(
                    "SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, "
                    + "p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre FROM compras co "
                    + "LEFT JOIN proveedores p ON p.id = co.proveedor_id "
                    + "LEFT JOIN usuarios u ON u.id = co.usuario_id "
                    + "WHERE co.id = @id", new { id });
                if (compra == null)
                {
                    return null;
                }

                // Lines use an inner JOIN on productos, so a line whose product row is gone is
                // left out of Detalles.
                compra.Detalles = connection.Query<DetalleCompra>(
                    "SELECT dc.id, dc.compra_id, dc.producto_id, dc.cantidad, dc.costo_unitario, "
                    + "dc.subtotal, pr.nombre AS ProductoNombre FROM detalle_compras dc "
                    + "JOIN productos pr ON pr.id = dc.producto_id "
                    + "WHERE dc.compra_id = @id", new { id }).AsList();
                return compra;
            }
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // The supplier condition is added only when proveedorId has a value; the parameter is
            // always passed and simply unused otherwise.
            string filtro = proveedorId.HasValue ? "AND co.proveedor_id = @proveedorId " : "";
            // BETWEEN includes both bounds, and results come newest id first; Detalles is not
            // filled here.
            string sql =
                "SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, "
                + "p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre FROM compras co "
                + "LEFT JOIN proveedores p ON p.id = co.proveedor_id "
                + "LEFT JOIN usuarios u ON u.id = co.usuario_id "
                + "WHERE co.fecha BETWEEN @desde AND @hasta " + filtro
                + "ORDER BY co.id DESC";
            using (IDbConnection connection = Open())
            {
                return connection.Query<Compra>(
                    sql, new { desde, hasta, proveedorId }).AsList();
            }
        }
    }
}
