/*
 * Records the cutting of one stock product (the origin) into several other products (the cuts),
 * reverses it, and reads those records back. Registrar validates the input first. Then, in one
 * transaction, it lowers the origin's stock, writes a despieces row and one despiece_salidas row
 * per cut, raises each cut's stock, sets the cut's cost, and logs every stock change in
 * inventario_movimientos. Cancelar walks the same rows backwards, using the costo_anterior saved
 * at registration to restore each cut's old cost. ObtenerPorId and Listar only read, filling
 * Salidas from despiece_salidas.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenroVo.Core;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class DespieceRepository : RepositoryBase, IDespieceRepository
    {
        public DespieceRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Checks that need no database run first, so bad input fails before a connection is
        /// opened. On success the same object comes back with Id, Fecha, ProductoOrigen and each
        /// cut's name, price and previous cost filled in. If any exception is thrown, the
        /// transaction is never committed.
        /// </summary>
        public Despiece Registrar(Despiece d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            if (d.Salidas == null || d.Salidas.Count == 0)
                throw new InvalidOperationException("El despiece no tiene ningún corte de salida.");
            if (d.CostoOrigen <= 0)
                throw new InvalidOperationException("El despiece debe llevar el costo de la pieza.");

            // HashSet.Add returns false on a repeat, so the first duplicated ProductoId stops the
            // call; for example, cuts for products 7, 9, 7 fail on the second 7.
            var repetidos = new HashSet<int>();
            foreach (var s in d.Salidas)
                if (!repetidos.Add(s.ProductoId))
                    throw new InvalidOperationException("El mismo corte aparece dos veces en el despiece.");

            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // Read once, so the despiece row, the product updates and every movement row carry
                // the same time.
                var ahora = DateTime.Now;

                // --- Origen: comprobar y bajar la existencia ---
                var nombreOrigen = cn.ExecuteScalar<string>(
                    "SELECT nombre FROM productos WHERE id = @id AND activo = 1",
                    new { id = d.ProductoOrigenId }, tx);
                // ExecuteScalar<string> gives null when no active row matches, which covers both a
                // missing origin and an inactive one.
                if (nombreOrigen == null)
                    throw new InvalidOperationException("La pieza de origen ya no existe o fue dada de baja.");

                // Read inside the transaction so the later update starts from this value; the new
                // stock is computed in code as this value minus CantidadOrigen, not by the
                // database.
                var existenciaOrigen = cn.ExecuteScalar<decimal>(
                    "SELECT existencia FROM productos WHERE id = @id",
                    new { id = d.ProductoOrigenId }, tx);

                // This check comes after the origin lookup, so an unknown origin is reported
                // before a zero or negative quantity.
                if (d.CantidadOrigen <= 0)
                    throw new InvalidOperationException("La cantidad a despiezar debe ser mayor que cero.");
                // Example: stock 10 with CantidadOrigen 12 stops here, while stock 10 with
                // CantidadOrigen 4 goes on and later leaves 6.
                if (existenciaOrigen < d.CantidadOrigen)
                    throw new InvalidOperationException(
                        "No hay suficiente «" + nombreOrigen + "»: hay " + existenciaOrigen +
                        " y se intentan despiezar " + d.CantidadOrigen + ".");

                // --- Comprobar cada corte y leer su precio de venta vigente ---
                foreach (var s in d.Salidas)
                {
                    if (s.Cantidad <= 0)
                        throw new InvalidOperationException("Cada corte debe llevar una cantidad mayor que cero.");
                    // Without this rule the origin would be lowered and then raised again as a cut
                    // of the same despiece.
                    if (s.ProductoId == d.ProductoOrigenId)
                        throw new InvalidOperationException("Un corte no puede ser el mismo producto que la pieza de origen.");

                    var nombre = cn.ExecuteScalar<string>(
                        "SELECT nombre FROM productos WHERE id = @id AND activo = 1",
                        new { id = s.ProductoId }, tx);
                    // Same null test as for the origin: a missing product and an inactive one both
                    // fail here.
                    if (nombre == null)
                        throw new InvalidOperationException("Uno de los cortes ya no existe o fue dado de baja.");

                    // Name and sale price are copied onto the cut, so the despiece_salidas row
                    // keeps the values in force at this moment, whatever later changes the product
                    // gets.
                    s.ProductoNombre = nombre;
                    s.PrecioVenta = cn.ExecuteScalar<decimal>(
                        "SELECT precio_venta FROM productos WHERE id = @id",
                        new { id = s.ProductoId }, tx);
                    // El costo anterior se guarda para poder cancelar: vuelve el producto a como estaba.
                    s.CostoAnterior = cn.ExecuteScalar<decimal>(
                        "SELECT costo FROM productos WHERE id = @id",
                        new { id = s.ProductoId }, tx);
                }

                // Checked only after every cut has passed its own checks and has its sale price
                // loaded.
                if (d.CantidadSalida > d.CantidadOrigen)
                    throw new InvalidOperationException(
                        "Los cortes suman " + d.CantidadSalida + ", más de los " + d.CantidadOrigen +
                        " que entraron. Revise las cantidades.");

                // --- Reparto del costo entre los cortes, proporcional a su valor de venta ---
                DespieceCosteo.Repartir(d.Salidas, d.CostoOrigen);

                d.ProductoOrigen = nombreOrigen;
                d.Fecha = ahora;

                // SQLite's last_insert_rowid() returns the rowid just inserted on this connection.
                // That id becomes the foreign key of every despiece_salidas row and part of the
                // movement reference. CantidadSalida and Merma are read from the object after
                // Repartir has run.
                var id = cn.ExecuteScalar<int>(
                    @"INSERT INTO despieces (fecha, producto_origen_id, producto_origen, cantidad_origen, costo_origen, cantidad_salida, merma, usuario_id, nota, proveedor_id)
                      VALUES (@ahora, @ProductoOrigenId, @ProductoOrigen, @CantidadOrigen, @CostoOrigen, @salida, @merma, @UsuarioId, @Nota, @ProveedorId);
                      SELECT last_insert_rowid();",
                    new { ahora, d.ProductoOrigenId, d.ProductoOrigen, d.CantidadOrigen, d.CostoOrigen,
                          salida = d.CantidadSalida, merma = d.Merma, d.UsuarioId, d.Nota, d.ProveedorId }, tx);

                // Shared by the origin's movement row and every cut's movement row, so the log can
                // be traced back to this despiece, e.g. "Despiece #42".
                var referencia = "Despiece #" + id;

                // Origen sale del inventario
                var restanteOrigen = existenciaOrigen - d.CantidadOrigen;
                cn.Execute("UPDATE productos SET existencia = @restanteOrigen, fecha_modificacion = @ahora WHERE id = @id",
                    new { restanteOrigen, ahora, id = d.ProductoOrigenId }, tx);
                // The movement stores the quantity as a negative number together with the stock
                // left over, e.g. -4 and 6 for the example above.
                cn.Execute(
                    @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                      VALUES (@id, 'despiece_origen', @cantidad, @restanteOrigen, 'Despiece: entra a corte', @referencia, @usuarioId, @ahora)",
                    new { id = d.ProductoOrigenId, cantidad = -d.CantidadOrigen, restanteOrigen, referencia, usuarioId = d.UsuarioId, ahora }, tx);

                // Cada corte entra al inventario
                foreach (var s in d.Salidas)
                {
                    // CostoAnterior is written here so that Cancelar can later put the cut's cost
                    // back.
                    cn.Execute(
                        @"INSERT INTO despiece_salidas (despiece_id, producto_id, producto_nombre, cantidad, precio_venta, costo_asignado, costo_unitario, costo_anterior)
                          VALUES (@despieceId, @ProductoId, @ProductoNombre, @Cantidad, @PrecioVenta, @CostoAsignado, @CostoUnitario, @CostoAnterior)",
                        new { despieceId = id, s.ProductoId, s.ProductoNombre, s.Cantidad, s.PrecioVenta,
                              s.CostoAsignado, s.CostoUnitario, s.CostoAnterior }, tx);

                    // Each cut's stock is read right before its update. For example, stock 2 plus
                    // a cut of 3 gives 5, which is both the new stock and the movement's
                    // existencia_resultante.
                    var existencia = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id",
                        new { id = s.ProductoId }, tx);
                    var nueva = existencia + s.Cantidad;

                    // El corte toma el costo que le tocó del reparto.
                    cn.Execute("UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, costo = s.CostoUnitario, ahora, id = s.ProductoId }, tx);
                    // The cut's movement has a positive quantity, the mirror of the origin's
                    // negative one.
                    cn.Execute(
                        @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                          VALUES (@id, 'despiece_corte', @cantidad, @nueva, 'Despiece: sale como corte', @referencia, @usuarioId, @ahora)",
                        new { id = s.ProductoId, cantidad = s.Cantidad, nueva, referencia, usuarioId = d.UsuarioId, ahora }, tx);
                }

                // Nothing above is saved until this commit; an exception anywhere earlier leaves
                // products, despieces and the movement log unchanged.
                tx.Commit();
                // Id is set only after the commit succeeds, so a caller never sees an id for a
                // despiece that was not saved.
                d.Id = id;
                return d;
            }
        }

        /// <summary>
        /// Returns null when no despiece has that id. The header and the cuts come from two
        /// separate queries on the same connection. The user and supplier names come from LEFT
        /// JOINs, so a despiece with no matching user or supplier row still loads, with those names
        /// null.
        /// </summary>
        public Despiece ObtenerPorId(int id)
        {
            const string sql = @"SELECT de.id, de.fecha, de.producto_origen_id,
                                        de.producto_origen, de.cantidad_origen,
                                        de.costo_origen, de.usuario_id, de.nota, de.proveedor_id,
                                        de.estado, de.motivo_cancelacion,
                                        de.usuario_cancela_id, de.fecha_cancelacion,
                                        u.nombre AS UsuarioNombre, pr.nombre AS ProveedorNombre
                                   FROM despieces de
                                   LEFT JOIN usuarios u ON u.id = de.usuario_id
                                   LEFT JOIN proveedores pr ON pr.id = de.proveedor_id
                                  WHERE de.id = @id";
            using (var cn = Open())
            {
                var d = cn.QueryFirstOrDefault<Despiece>(sql, new { id });
                if (d == null) return null;

                // Ordering by id gives the cuts in the order Registrar inserted them.
                d.Salidas = cn.Query<DespieceSalida>(
                    @"SELECT id, despiece_id, producto_id, producto_nombre,
                             cantidad, precio_venta,
                             costo_asignado, costo_unitario, costo_anterior
                        FROM despiece_salidas WHERE despiece_id = @id ORDER BY id", new { id }).AsList();
                return d;
            }
        }

        /// <summary>
        /// Cancela un despiece y deshace sus movimientos de inventario.
        /// Revisa primero que lo que quedó de cada corte alcance; si ya se vendió parte, pide corregir
        /// con un ajuste en vez de cancelar, para no dejar existencias negativas.
        /// </summary>
        public Despiece Cancelar(int despieceId, int usuarioId, string motivo)
        {
            // A reason is required and is stored trimmed; blank or whitespace-only text stops the
            // call before any connection is opened.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Diga por qué se cancela el despiece.");

            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                var ahora = DateTime.Now;

                var despiece = cn.QueryFirstOrDefault<Despiece>(
                    @"SELECT id, fecha, producto_origen_id, producto_origen,
                             cantidad_origen, costo_origen, usuario_id,
                             nota, proveedor_id, estado
                        FROM despieces
                       WHERE id = @despieceId", new { despieceId }, tx);
                // Both checks run before any stock is read, so a missing or already-cancelled
                // despiece changes nothing.
                if (despiece == null) throw new InvalidOperationException("El despiece no existe.");
                if (despiece.Cancelado) throw new InvalidOperationException("Este despiece ya estaba cancelado.");

                var salidas = cn.Query<DespieceSalida>(
                    @"SELECT id, despiece_id, producto_id, producto_nombre,
                             cantidad, precio_venta,
                             costo_asignado, costo_unitario, costo_anterior
                        FROM despiece_salidas WHERE despiece_id = @despieceId ORDER BY id",
                    new { despieceId }, tx).AsList();

                // Antes de tocar nada: que cada corte siga en inventario por lo menos lo que salió de él.
                foreach (var s in salidas)
                {
                    var existencia = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id",
                        new { id = s.ProductoId }, tx);
                    // Example: a cut registered with 3 that now has 2 fails here, while one at 5
                    // passes and later drops to 2. The format "0.###" prints up to three decimals
                    // with no trailing zeros.
                    if (existencia < s.Cantidad)
                        throw new InvalidOperationException(
                            "No se puede cancelar: de «" + s.ProductoNombre + "» quedan " + existencia.ToString("0.###") +
                            " y el despiece había dejado " + s.Cantidad.ToString("0.###") + ". Ya se vendió parte. " +
                            "Corrija el inventario con un ajuste en vez de cancelar.");
                }

                var referencia = "Cancela despiece #" + despieceId;

                // Cada corte sale del inventario y vuelve el costo que tenía.
                foreach (var s in salidas)
                {
                    // Stock is read again here rather than reused from the check loop. The cut's
                    // cost goes back to CostoAnterior, the value saved when the despiece was
                    // registered.
                    var existencia = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id",
                        new { id = s.ProductoId }, tx) - s.Cantidad;
                    cn.Execute("UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva = existencia, costo = s.CostoAnterior, ahora, id = s.ProductoId }, tx);
                    // Logged as a plain 'salida' with a negative quantity, not as one of the
                    // 'despiece_' types that Registrar uses.
                    cn.Execute(
                        @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                          VALUES (@id, 'salida', @cantidad, @nueva, 'Cancelación de despiece', @referencia, @usuarioId, @ahora)",
                        new { id = s.ProductoId, cantidad = -s.Cantidad, nueva = existencia, referencia, usuarioId, ahora }, tx);
                }

                // Regresa al origen lo que había salido.
                var existenciaOrigen = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id",
                    new { id = despiece.ProductoOrigenId }, tx) + despiece.CantidadOrigen;
                // The origin's stock is raised by CantidadOrigen, e.g. from 6 back to 10 if
                // nothing else moved it. Its cost is left as it is, since Registrar never changed
                // it.
                cn.Execute("UPDATE productos SET existencia = @nuevaOrigen, fecha_modificacion = @ahora WHERE id = @id",
                    new { nuevaOrigen = existenciaOrigen, ahora, id = despiece.ProductoOrigenId }, tx);
                cn.Execute(
                    @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                      VALUES (@id, 'entrada', @cantidad, @nuevaOrigen, 'Cancelación de despiece', @referencia, @usuarioId, @ahora)",
                    new { id = despiece.ProductoOrigenId, cantidad = despiece.CantidadOrigen, nuevaOrigen = existenciaOrigen, referencia, usuarioId, ahora }, tx);

                // If another operation cancelled the despiece after the check above, the estado <>
                // 'cancelado' condition makes this update touch zero rows. The exception below
                // then keeps every stock change from being committed.
                var actualizado = cn.Execute(
                    @"UPDATE despieces SET estado = 'cancelado', motivo_cancelacion = @motivo, usuario_cancela_id = @usuarioId,
                             fecha_cancelacion = @ahora WHERE id = @despieceId AND estado <> 'cancelado'",
                    new { motivo = motivo.Trim(), usuarioId, ahora, despieceId }, tx);
                if (actualizado != 1)
                    throw new InvalidOperationException("El despiece ya fue cancelado por otra operación.");

                tx.Commit();
                // The returned object is updated only after the commit, with the same trimmed
                // reason and time that were written to the database, and it carries the cuts that
                // were reversed.
                despiece.Estado = "cancelado";
                despiece.MotivoCancelacion = motivo.Trim();
                despiece.UsuarioCancelaId = usuarioId;
                despiece.FechaCancelacion = ahora;
                despiece.Salidas = salidas;
                return despiece;
            }
        }

        /// <summary>
        /// Both dates are inclusive, because BETWEEN includes its ends. All cuts are loaded with
        /// one extra query for the whole range, not one query per despiece, and are attached
        /// through a dictionary keyed by despiece id.
        /// </summary>
        public List<Despiece> Listar(DateTime desde, DateTime hasta)
        {
            using (var cn = Open())
            {
                var lista = cn.Query<Despiece>(
                    @"SELECT de.id, de.fecha, de.producto_origen_id,
                             de.producto_origen, de.cantidad_origen,
                             de.costo_origen, de.usuario_id, de.nota,
                             de.proveedor_id, de.estado, de.motivo_cancelacion,
                             de.usuario_cancela_id, de.fecha_cancelacion,
                             u.nombre AS UsuarioNombre, pr.nombre AS ProveedorNombre
                        FROM despieces de
                        LEFT JOIN usuarios u ON u.id = de.usuario_id
                        LEFT JOIN proveedores pr ON pr.id = de.proveedor_id
                       WHERE de.fecha BETWEEN @desde AND @hasta
                       ORDER BY de.id DESC", new { desde, hasta }).AsList();
                // Every despiece gets an empty list first, so Salidas is never null, even for one
                // with no rows in despiece_salidas.
                foreach (var d in lista) d.Salidas = new List<DespieceSalida>();
                // With no despieces there is nothing to attach, so the second query is skipped.
                if (lista.Count == 0) return lista;

                var porId = new Dictionary<int, Despiece>();
                foreach (var d in lista) porId[d.Id] = d;

                // Uses the same date filter as the first query, so it returns the cuts of the
                // listed despieces; ordering by id keeps each list in insertion order.
                var salidas = cn.Query<DespieceSalida>(
                    @"SELECT s.id, s.despiece_id, s.producto_id, s.producto_nombre,
                             s.cantidad, s.precio_venta,
                             s.costo_asignado, s.costo_unitario, s.costo_anterior
                        FROM despiece_salidas s
                        JOIN despieces de ON de.id = s.despiece_id
                       WHERE de.fecha BETWEEN @desde AND @hasta
                       ORDER BY s.id", new { desde, hasta });
                foreach (var s in salidas)
                {
                    Despiece d;
                    // A cut whose despiece is not in the dictionary is skipped rather than raising
                    // an error.
                    if (porId.TryGetValue(s.DespieceId, out d)) d.Salidas.Add(s);
                }
                return lista;
            }
        }
    }
}
