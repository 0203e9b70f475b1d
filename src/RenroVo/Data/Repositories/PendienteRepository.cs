/*
 * Stores, lists, loads and deletes held tickets (pendientes), keeping a header row in pendientes
 * and one row per item in pendientes_detalle. Guardar writes the header and then rewrites every
 * detail line in one transaction, so saving an existing ticket replaces its lines instead of
 * merging them. Listar computes each ticket's total in memory from all detail rows, while
 * ObtenerPorId loads one header and then its lines as VentaLinea objects. Eliminar deletes the
 * detail rows before the header in one transaction, and each method opens and disposes its own
 * connection.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class PendienteRepository : RepositoryBase, IPendienteRepository
    {
        public PendienteRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Updates when p.Id is greater than 0 and inserts otherwise, returning the ticket id. The
        /// header and all of its lines are committed together or not at all.
        /// </summary>
        public int Guardar(Pendiente p)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The fecha column always gets the save time, not a date taken from p, on both
                // update and insert.
                int id; var ahora = DateTime.Now;
                if (p.Id > 0)
                {
                    var filas = c.Execute(
                        "UPDATE pendientes SET numero = @Numero, usuario_id = @UsuarioId, " +
                        "fecha = @ahora, etiqueta = @Etiqueta, descuento_general = @DescuentoGeneral " +
                        "WHERE id = @Id",
                        new { p.Numero, p.UsuarioId, ahora, p.Etiqueta, p.DescuentoGeneral, p.Id }, tx);
                    // If the UPDATE matched no row, for example because the ticket was deleted
                    // after it was loaded, this throws before Commit, so nothing from this call is
                    // kept.
                    if (filas != 1) throw new InvalidOperationException("El ticket pendiente ya no existe.");
                    id = p.Id;
                    // Removes the old lines so that the loop below re-inserts exactly the current
                    // set in p.Lineas.
                    c.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
                }
                else
                {
                    // last_insert_rowid() runs on the same connection right after the INSERT, so
                    // it returns the id of this new header.
                    id = c.ExecuteScalar<int>(
                        "INSERT INTO pendientes (numero, usuario_id, fecha, etiqueta, descuento_general) " +
                        "VALUES (@Numero, @UsuarioId, @ahora, @Etiqueta, @DescuentoGeneral); SELECT last_insert_rowid();",
                        new { p.Numero, p.UsuarioId, ahora, p.Etiqueta, p.DescuentoGeneral }, tx);
                }

                // Líneas del detalle guardado (re-insertar)
                foreach (var l in p.Lineas)
                {
                    // A ProductoId of 0 or less and an unset (default) ProductoFechaModificacion
                    // are stored as NULL, and the booleans are stored as 1/0. ObtenerPorId turns a
                    // NULL producto_id back into 0.
                    c.Execute(
                        "INSERT INTO pendientes_detalle (pendiente_id, producto_id, codigo_barras, descripcion, " +
                        "cantidad, precio_unitario, precio_normal, precio_mayoreo, mayoreo, es_promocion, descuento, unidad, imagen_path, producto_fecha_modificacion) " +
                        "VALUES (@id, @ProductoId, @CodigoBarras, @Nombre, @Cantidad, @PrecioUnitario, " +
                        "@PrecioNormal, @PrecioMayoreo, @Mayoreo, @EsPromocion, @Descuento, @Unidad, @ImagenPath, @ProductoFechaModificacion)",
                        new
                        {
                            id,
                            ProductoId = l.ProductoId > 0 ? (object)l.ProductoId : null,
                            l.CodigoBarras, l.Nombre, l.Cantidad, l.PrecioUnitario, l.PrecioNormal,
                            l.PrecioMayoreo, Mayoreo = l.Mayoreo ? 1 : 0, EsPromocion = l.EsPromocion ? 1 : 0,
                            l.Descuento, l.Unidad, l.ImagenPath,
                            ProductoFechaModificacion = l.ProductoFechaModificacion == default(DateTime)
                                ? null : (object)l.ProductoFechaModificacion },
                        tx);
                }
                // Commit happens only after every line has been inserted.
                tx.Commit(); return id;
            }
        }

        /// <summary>
        /// Returns the newest ids first. The inner join with usuarios drops any ticket whose user
        /// row is missing, and Partidas is the number of detail rows.
        /// </summary>
        public List<Pendiente> Listar()
        {
            using (var c = Open())
            {
                var lista = c.Query<Pendiente>(
                    "SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general, u.nombre AS UsuarioNombre, " +
                    "(SELECT COUNT(*) FROM pendientes_detalle d WHERE d.pendiente_id = p.id) AS Partidas " +
                    "FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id ORDER BY p.id DESC").AsList();
                var porId = new Dictionary<int, Pendiente>();
                foreach (var p in lista) porId[p.Id] = p;
                // Reads the detail rows of all tickets in one query instead of one query per
                // ticket. Rows whose ticket is not in the list are ignored.
                foreach (var f in c.Query<PendienteTotalFila>(
                    "SELECT pendiente_id, precio_unitario, cantidad, descuento FROM pendientes_detalle"))
                {
                    // Each line is rounded to 2 decimals, with halves rounded away from zero,
                    // before its discount is subtracted: 10.005 × 3 = 30.015 → 30.02, and with a
                    // Descuento of 1 it adds 29.02.
                    if (porId.TryGetValue(f.PendienteId, out var p))
                        p.Total += Math.Round(f.PrecioUnitario * f.Cantidad, 2, MidpointRounding.AwayFromZero) - f.Descuento;
                }
                // The general discount is applied once per ticket and the total never goes below
                // zero: a total of 29.02 with a DescuentoGeneral of 50 becomes 0.
                foreach (var p in lista)
                    p.Total = Math.Max(0m, p.Total - p.DescuentoGeneral);
                return lista;
            }
        }

        /// <summary>
        /// Holds only the four detail columns that the total needs, for the query in Listar.
        /// </summary>
        private class PendienteTotalFila
        {
            public int PendienteId { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Descuento { get; set; }
        }

        /// <summary>
        /// Returns null when no header matches or when its user row is missing. Otherwise the
        /// header is filled with all of its lines from a single query.
        /// </summary>
        public Pendiente ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                var p = c.QueryFirstOrDefault<Pendiente>(
                    "SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, p.descuento_general, u.nombre AS UsuarioNombre " +
                    "FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id WHERE p.id = @id", new { id });
                if (p == null) return null;
                // Eficiencia y coherencia: una sola query para todas las líneas
                p.Lineas = c.Query<VentaLinea>(
                    "SELECT COALESCE(producto_id,0) AS ProductoId, codigo_barras AS CodigoBarras, descripcion AS Nombre, " +
                    "unidad AS Unidad, precio_unitario AS PrecioUnitario, precio_normal AS PrecioNormal, " +
                    "precio_mayoreo AS PrecioMayoreo, mayoreo AS Mayoreo, es_promocion AS EsPromocion, " +
                    "descuento AS Descuento, cantidad AS Cantidad, imagen_path AS ImagenPath, producto_fecha_modificacion AS ProductoFechaModificacion " +
                    "FROM pendientes_detalle WHERE pendiente_id = @id", new { id }).AsList();
                return p;
            }
        }

        /// <summary>
        /// Deletes the detail rows before the header inside one transaction. An id with no rows
        /// simply deletes nothing.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                c.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
                c.Execute("DELETE FROM pendientes WHERE id = @id", new { id }, tx);
                tx.Commit();
            }
        }
    }
}
