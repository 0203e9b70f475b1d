/*
 * Records, reads, cancels and reports on sales in a SQLite database through Dapper. Registrar and
 * Cancelar each open their own connection and do every check and write inside one transaction,
 * covering sales, line items, payments, stock, inventory movements, cash-drawer movements,
 * customer credit and parked tickets. Commit is their last step, so an exception thrown earlier
 * leaves none of their writes committed. GenerarReporte and GenerarResumenNegocio share private
 * helpers, so both count only completed sales in an inclusive date range and compute estimated
 * profit the same way. The only shared state is a read-only table of weekday names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using RenroVo.Core;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class VentaRepository : RepositoryBase, IVentaRepository
    {
        /// <summary>
        /// Every public method calls Open for a new connection and disposes it before returning, so
        /// no connection is kept between calls.
        /// </summary>
        public VentaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Validates the sale, assigns the next folio, and writes the sale, its lines, stock
        /// changes, payments, cash movement and any credit charge. It returns the same Venta object
        /// with Id, Folio, Fecha and Estado filled in, and only does so after the commit succeeds.
        /// </summary>
        public Venta Registrar(Venta venta)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // The time is read once, so the sale, inventory movements, cash movement and
                // credit charge all carry the same timestamp.
                var ahora = DateTime.Now;

                // The session must be open and belong to the seller. A closed session, another
                // user's session or a missing id all give a count other than 1 and abort the sale.
                var existeSesion = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM caja_sesiones WHERE id = @CajaSesionId AND usuario_id = @UsuarioId AND estado = 'abierta'",
                    new { venta.CajaSesionId, venta.UsuarioId }, tx);
                if (existeSesion != 1)
                    throw new InvalidOperationException("La caja ya no está abierta o no pertenece al usuario actual.");

                // The parked ticket is checked here, before anything is written, and deleted at
                // the end. A ticket already taken by another checkout fails fast instead of after
                // all the inserts.
                if (venta.PendienteId != null)
                {
                    var restantes = cn.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM pendientes WHERE id = @id",
                        new { id = venta.PendienteId.Value }, tx);
                    if (restantes != 1)
                        throw new InvalidOperationException("El ticket pendiente ya fue utilizado o eliminado. Actualice la lista antes de cobrar.");
                }

                // A missing prefix row falls back to "V". A missing or non-numeric counter falls
                // back to 1.
                var prefijo = cn.ExecuteScalar<string>(
                    "SELECT valor FROM configuracion WHERE clave = 'folio.prefijo'", transaction: tx) ?? "V";
                var consecutivoTexto = cn.ExecuteScalar<string>(
                    "SELECT valor FROM configuracion WHERE clave = 'folio.consecutivo'", transaction: tx);
                int consecutivo;
                if (!int.TryParse(consecutivoTexto ?? "1", NumberStyles.Integer, CultureInfo.InvariantCulture, out consecutivo))
                    consecutivo = 1;

                // D6 pads to at least six digits. With prefix "V" and counter 42 the folio is
                // "V000042", and 43 is stored for the next sale. Values of a million or more print
                // every digit.
                var folio = prefijo + consecutivo.ToString("D6", CultureInfo.InvariantCulture);

                // The counter is read and bumped inside the same transaction as the sale insert,
                // so a rollback also undoes the bump and the number is not lost.
                cn.Execute(
                    "UPDATE configuracion SET valor = @v WHERE clave = 'folio.consecutivo'",
                    new { v = (consecutivo + 1).ToString(CultureInfo.InvariantCulture) }, tx);

                // SQLite's last_insert_rowid returns the rowid of the last insert on this
                // connection. Running it in the same command gives the new sale's id.
                var ventaId = cn.ExecuteScalar<int>(
                    @"INSERT INTO ventas (folio, fecha, usuario_id, caja_sesion_id, subtotal, descuento, impuesto, total, estado, cliente_id)
                      VALUES (@folio, @ahora, @UsuarioId, @CajaSesionId, @Subtotal, @Descuento, @Impuesto, @Total, 'completada', @ClienteId);
                      SELECT last_insert_rowid();",
                    new
                    {
                        folio,
                        ahora,
                        venta.UsuarioId,
                        venta.CajaSesionId,
                        venta.Subtotal,
                        venta.Descuento,
                        venta.Impuesto,
                        venta.Total,
                        venta.ClienteId
                    },
                    tx);

                // Line items are processed in list order. Each product line inserts its row, then
                // checks and lowers stock before the next line, so the first line that fails
                // aborts the whole sale.
                foreach (var d in venta.Detalles)
                {
                    // A ProductoId of zero or less marks a free-text line: it is stored with a
                    // NULL product and skips every stock step below.
                    object productoParam = d.ProductoId > 0 ? (object)d.ProductoId : null;
                    cn.Execute(
                        @"INSERT INTO detalle_ventas (venta_id, producto_id, descripcion, cantidad, precio_unitario, costo_unitario, descuento, subtotal)
                          VALUES (@ventaId, @productoId, @Descripcion, @Cantidad, @PrecioUnitario, @CostoUnitario, @Descuento, @Subtotal)",
                        new
                        {
                            ventaId,
                            productoId = productoParam,
                            d.Descripcion,
                            d.Cantidad,
                            d.PrecioUnitario,
                            d.CostoUnitario,
                            d.Descuento,
                            d.Subtotal
                        },
                        tx);

                    if (d.ProductoId > 0)
                    {
                        // Stock is re-read inside the transaction, not trusted from the caller's
                        // copy.
                        var prod = cn.QueryFirstOrDefault<StockFila>(
                            "SELECT existencia, unidad FROM productos WHERE id = @id",
                            new { id = d.ProductoId }, tx);
                        if (prod == null)
                            throw new InvalidOperationException("Uno de los productos ya no existe.");

                        // Una pieza no se puede fraccionar: se vende entera o no se vende.
                        if (!Unidades.EsPorPeso(prod.Unidad) && prod.Existencia < d.Cantidad)
                            throw new InvalidOperationException("Existencia insuficiente durante el registro de la venta.");

                        // For products sold by weight the check above is skipped, so this
                        // subtraction can leave existencia below zero. For example, 0.5 in stock
                        // minus 0.8 sold gives -0.3.
                        var nueva = prod.Existencia - d.Cantidad;

                        cn.Execute(
                            "UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, ahora, id = d.ProductoId }, tx);

                        // The movement stores the sold quantity as a negative number, the stock
                        // left after the sale, and the folio as its reference.
                        cn.Execute(
                            @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                              VALUES (@id, 'venta', @cantidad, @nueva, 'Venta', @folio, @usuarioId, @ahora)",
                            new
                            {
                                id = d.ProductoId,
                                cantidad = -d.Cantidad,
                                nueva,
                                folio,
                                usuarioId = venta.UsuarioId,
                                ahora
                            },
                            tx);
                    }
                }

                // Each payment row is inserted as given. The code does not check that the amounts
                // add up to Total.
                foreach (var pago in venta.Pagos)
                {
                    cn.Execute(
                        "INSERT INTO pagos_venta (venta_id, metodo, monto) VALUES (@ventaId, @Metodo, @Monto)",
                        new { ventaId, pago.Metodo, pago.Monto },
                        tx);
                }

                // The cash drawer receives the whole Total as one 'venta' movement, whatever mix
                // of payment methods was used.
                cn.Execute(
                    @"INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha)
                      VALUES (@CajaSesionId, 'venta', @Total, @motivo, @UsuarioId, @ahora)",
                    new
                    {
                        venta.CajaSesionId,
                        venta.Total,
                        motivo = "Venta " + folio,
                        venta.UsuarioId,
                        ahora
                    },
                    tx);

                // Lo pagado a crédito va a la cuenta del cliente.
                var porCredito = 0m;
                // The method name is compared ignoring case, so "Credito" and "CREDITO" both count
                // toward the credit amount.
                foreach (var pago in venta.Pagos)
                {
                    if (string.Equals(pago.Metodo, "credito", StringComparison.OrdinalIgnoreCase))
                        porCredito += pago.Monto;
                }

                // The customer checks run only when some part was paid on credit. A cash-only sale
                // with a ClienteId never reads the customer row.
                if (porCredito > 0)
                {
                    if (venta.ClienteId == null)
                        throw new InvalidOperationException("Una venta a crédito necesita un cliente.");

                    // Releer el cliente y su saldo DENTRO de la misma transacción: aquí se reserva el crédito.
                    var cliente = cn.QueryFirstOrDefault<Cliente>(
                        "SELECT id, nombre, limite_credito, activo FROM clientes WHERE id = @id",
                        new { id = venta.ClienteId.Value }, tx);
                    if (cliente == null || !cliente.Activo)
                        throw new InvalidOperationException("El cliente ya no existe o fue dado de baja.");

                    // The balance is read before the limit checks so that both error messages can
                    // quote it.
                    var saldo = CuentaRepository.SaldoDe(cn, tx, cliente.Id);
                    if (cliente.LimiteCredito <= 0)
                        throw new InvalidOperationException(
                            "A «" + cliente.Nombre + "» no se le fía: tiene límite de crédito en cero.");
                    // Example: a limit of 1000 and a balance of 800 allow at most 200 more. A
                    // credit payment of 300 gives 1100 > 1000 and throws, and the message offers
                    // 200. A payment of exactly 200 reaches the limit and passes.
                    if (saldo + porCredito > cliente.LimiteCredito)
                        throw new InvalidOperationException(
                            "«" + cliente.Nombre + "» debe $" + saldo.ToString("N2")
                            + " y su límite es $" + cliente.LimiteCredito.ToString("N2")
                            + ". Solo se le puede fiar $"
                            + (cliente.LimiteCredito - saldo).ToString("N2") + " más.");

                    // The charge is linked to the new sale id, which is how RevertirCargo in
                    // Cancelar later finds it.
                    CuentaRepository.RegistrarCargo(cn, tx, cliente.Id, porCredito, ventaId, venta.UsuarioId, folio, ahora);
                }

                // Exactly one row must be deleted. If the ticket vanished between the early check
                // and this point, the whole sale is rolled back.
                if (venta.PendienteId != null)
                {
                    var borrados = cn.Execute(
                        "DELETE FROM pendientes WHERE id = @id",
                        new { id = venta.PendienteId.Value }, tx);
                    if (borrados != 1)
                        throw new InvalidOperationException("No se pudo consumir el ticket pendiente.");
                }

                tx.Commit();

                // These fields are set only after Commit returns, so a failed sale leaves the
                // caller's object without an Id or Folio.
                venta.Id = ventaId;
                venta.Folio = folio;
                venta.Fecha = ahora;
                venta.Estado = "completada";
                return venta;
            }
        }

        /// <summary>
        /// Returns null when no sale matches. Details and payments are loaded by two further
        /// queries on the same connection, not in a transaction.
        /// </summary>
        public Venta ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                // The inner join on usuarios means a sale whose user row is missing also yields
                // null. The left join leaves ClienteNombre null for sales without a customer.
                var venta = cn.QueryFirstOrDefault<Venta>(
                    @"SELECT v.id, v.folio, v.fecha, v.usuario_id, v.caja_sesion_id, v.subtotal, v.descuento, v.impuesto,
                             v.total, v.estado, v.motivo_cancelacion, v.usuario_cancela_id, v.cliente_id,
                             u.nombre AS UsuarioNombre, cl.nombre AS ClienteNombre
                      FROM ventas v
                      JOIN usuarios u ON u.id = v.usuario_id
                      LEFT JOIN clientes cl ON cl.id = v.cliente_id
                      WHERE v.id = @id",
                    new { id });
                if (venta == null) return null;

                venta.Detalles = cn.Query<DetalleVenta>(
                    @"SELECT id, venta_id, producto_id, descripcion, cantidad, precio_unitario, costo_unitario, descuento, subtotal
                      FROM detalle_ventas WHERE venta_id = @id",
                    new { id })
                    .AsList();

                venta.Pagos = cn.Query<PagoVenta>(
                    "SELECT id, venta_id, metodo, monto FROM pagos_venta WHERE venta_id = @id",
                    new { id })
                    .AsList();

                return venta;
            }
        }

        /// <summary>
        /// Marks a completed sale as cancelled. It optionally returns stock, reverses any credit
        /// charge, and records a cash refund. It returns the per-method amounts to give back.
        /// </summary>
        public DevolucionResultado Cancelar(
            int ventaId,
            int usuarioId,
            string motivo,
            bool reintegrarStock,
            int? cajaSesionDevolucionId)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                var ahora = DateTime.Now;
                // The first read exists to tell "does not exist" apart from "already cancelled".
                // The guarded UPDATE below is what actually prevents cancelling twice.
                var estado = cn.ExecuteScalar<string>("SELECT estado FROM ventas WHERE id = @ventaId", new { ventaId }, tx);

                if (estado == null)
                    throw new InvalidOperationException("La venta no existe.");

                if (!string.Equals(estado, "completada", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La venta ya estaba cancelada.");

                // Cuánto se regresa en cada medio de pago.
                var pagos = cn.Query<PagoVenta>(
                    "SELECT metodo, monto FROM pagos_venta WHERE venta_id = @ventaId",
                    new { ventaId }, tx).AsList();

                // Payments are added up per method, ignoring case. A method outside the four known
                // names is not counted in any total.
                var devolucion = new DevolucionResultado();
                foreach (var pago in pagos)
                {
                    if (string.Equals(pago.Metodo, "efectivo", StringComparison.OrdinalIgnoreCase))
                        devolucion.Efectivo += pago.Monto;
                    else if (string.Equals(pago.Metodo, "tarjeta", StringComparison.OrdinalIgnoreCase))
                        devolucion.Tarjeta += pago.Monto;
                    else if (string.Equals(pago.Metodo, "transferencia", StringComparison.OrdinalIgnoreCase))
                        devolucion.Transferencia += pago.Monto;
                    else if (string.Equals(pago.Metodo, "credito", StringComparison.OrdinalIgnoreCase))
                        devolucion.Credito += pago.Monto;
                }

                // A cash refund needs an open drawer session owned by the user who cancels, which
                // may differ from the one that made the sale. Sales paid without cash skip this
                // check and accept a null session id.
                if (devolucion.Efectivo > 0)
                {
                    if (cajaSesionDevolucionId == null)
                        throw new InvalidOperationException("Abra su caja antes de devolver el efectivo de esta venta.");

                    var existeSesion = cn.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM caja_sesiones WHERE id = @cajaId AND usuario_id = @usuarioId AND estado = 'abierta'",
                        new { cajaId = cajaSesionDevolucionId.Value, usuarioId }, tx);
                    if (existeSesion != 1)
                        throw new InvalidOperationException("La caja para la devolución ya no está abierta o no pertenece al usuario actual.");
                }

                // The WHERE on estado = 'completada' makes this update the single point where the
                // state changes. Zero affected rows means another call got there first.
                var actualizadas = cn.Execute(
                    @"UPDATE ventas
                      SET estado = 'cancelada', motivo_cancelacion = @motivo, usuario_cancela_id = @usuarioId
                      WHERE id = @ventaId AND estado = 'completada'",
                    new { ventaId, motivo, usuarioId }, tx);
                if (actualizadas == 0)
                {
                    tx.Rollback();
                    throw new InvalidOperationException("La venta no existe o ya estaba cancelada.");
                }

                // When reintegrarStock is false, no detail row is read and stock stays as it was.
                if (reintegrarStock)
                {
                    var detalles = cn.Query<DetalleVenta>(
                        "SELECT producto_id, cantidad FROM detalle_ventas WHERE venta_id = @ventaId",
                        new { ventaId }, tx).AsList();
                    foreach (var d in detalles)
                    {
                        // Free-text lines were stored with a NULL product and are skipped here,
                        // mirroring Registrar.
                        if (d.ProductoId <= 0) continue;
                        var existencia = cn.ExecuteScalar<decimal>(
                            "SELECT existencia FROM productos WHERE id = @id", new { id = d.ProductoId }, tx);
                        // The sold quantity is added back as a positive 'entrada', so a line of 2
                        // on stock 5 gives 7. The reference uses the numeric sale id, not the
                        // folio.
                        var nueva = existencia + d.Cantidad;

                        cn.Execute(
                            "UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                            new { nueva, ahora, id = d.ProductoId }, tx);

                        cn.Execute(
                            @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                              VALUES (@id, 'entrada', @cantidad, @nueva, 'Cancelación de venta', @ref, @usuarioId, @ahora)",
                            new { id = d.ProductoId, cantidad = d.Cantidad, nueva, @ref = "Cancela venta " + ventaId, usuarioId, ahora },
                            tx);
                    }
                }

                // Si parte o toda la venta fue a crédito, esa deuda se revierte.
                if (devolucion.Credito > 0)
                    CuentaRepository.RevertirCargo(cn, tx, ventaId, usuarioId, ahora);

                // The cash refund goes out as a 'salida' on the cancelling user's session, checked
                // earlier in this method.
                if (devolucion.Efectivo > 0)
                {
                    cn.Execute(
                        @"INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha)
                          VALUES (@cajaId, 'salida', @monto, @motivoCaja, @usuarioId, @ahora)",
                        new
                        {
                            cajaId = cajaSesionDevolucionId.Value,
                            monto = devolucion.Efectivo,
                            motivoCaja = "Devolución de venta #" + ventaId,
                            usuarioId,
                            ahora
                        },
                        tx);
                }

                // Card, transfer and credit amounts are only reported back to the caller. Apart
                // from the credit reversal above, they cause no writes here.
                tx.Commit();
                return devolucion;
            }
        }

        /// <summary>
        /// Lists sales of both states. BETWEEN includes both endpoints, and rows come newest id
        /// first.
        /// </summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            using (var cn = Open())
            {
                return cn.Query<VentaResumen>(
                    @"SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, v.total, v.descuento, v.estado
                      FROM ventas v
                      JOIN usuarios u ON u.id = v.usuario_id
                      WHERE v.fecha BETWEEN @desde AND @hasta
                      ORDER BY v.id DESC",
                    new { desde, hasta })
                    .AsList();
            }
        }

        // 0 = Domingo … 6 = Sábado (la convención de DateTime.DayOfWeek).
        private static readonly string[] NombresDia = new[] { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };

        // --- Reporte del negocio ---

        private class PagoReporteFila
        {
            public string Metodo { get; set; }
            public decimal Monto { get; set; }
        }

        /// <summary>
        /// One row per sale line joined with its sale. DescuentoVenta repeats the sale-level
        /// discount on every line of that sale.
        /// </summary>
        private class DetalleReporteFila
        {
            public int VentaId { get; set; }
            public int ProductoId { get; set; }
            public string Nombre { get; set; }
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Descuento { get; set; }
            public decimal Subtotal { get; set; }
            public decimal Costo { get; set; }
            public decimal DescuentoVenta { get; set; }
        }

        // Sólo stock: para una venta de peso dice cuántos kilos quedan; para una pieza, cuántas piezas.
        private class StockFila
        {
            public decimal Existencia { get; set; }
            public string Unidad { get; set; }
        }

        // El "resumen del negocio": ventas del rango elegido, el día
        // de la semana que más se vende y contra qué mes anterior.
        public ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes)
        {
            // The two helper queries are separate reads with no transaction, so a sale written
            // between them could appear in one list but not the other.
            using (var cn = Open())
            {
                var resumen = new ResumenNegocio { Desde = desde, Hasta = hasta };
                var ventas = VentasCompletadas(cn, desde, hasta);
                var detalles = DetallesCompletados(cn, desde, hasta);

                resumen.NumeroVentas = ventas.Count;
                resumen.TotalVendido = ventas.Sum(v => v.Total);
                // Example: three sales totaling 300 give an average ticket of 100. With no sales
                // the average is 0 instead of dividing by zero.
                resumen.TicketPromedio = resumen.NumeroVentas > 0 ? resumen.TotalVendido / resumen.NumeroVentas : 0;

                resumen.UtilidadEstimada = UtilidadTotal(detalles);
                // Sólo se calcula cuando hubo ventas: es la misma utilidad que apunta el reporte.
                resumen.MargenPorcentaje = resumen.TotalVendido > 0 ? resumen.UtilidadEstimada / resumen.TotalVendido * 100m : 0;

                // Lines are grouped by product id and description, so free-text lines, which all
                // have id 0, stay separate when their descriptions differ. The star product is the
                // group with the largest amount sold.
                var estrella = detalles
                    .GroupBy(d => new { d.ProductoId, d.Nombre })
                    .Select(g => new { g.Key.Nombre, Cantidad = g.Sum(x => x.Cantidad), Importe = g.Sum(x => x.Subtotal) })
                    .OrderByDescending(x => x.Importe)
                    .FirstOrDefault();
                if (estrella != null)
                {
                    resumen.ProductoEstrella = estrella.Nombre;
                    resumen.ProductoEstrellaCantidad = estrella.Cantidad;
                    resumen.ProductoEstrellaImporte = estrella.Importe;
                }

                // All seven days are created first, so days without sales still appear with zero.
                for (int i = 0; i < 7; i++)
                    resumen.PorDiaSemana.Add(new VentaPorDiaSemana { DiaSemana = i, Nombre = NombresDia[i] });
                foreach (var v in ventas)
                {
                    // DayOfWeek counts Sunday as 0 up to Saturday as 6, which matches both
                    // NombresDia and the list index.
                    int idx = (int)v.Fecha.DayOfWeek;
                    resumen.PorDiaSemana[idx].NumeroVentas++;
                    resumen.PorDiaSemana[idx].Total += v.Total;
                }
                // The strict > keeps the first day in Sunday-first order on a tie. If no day sold
                // anything, MejorDiaNombre is never set.
                foreach (var dia in resumen.PorDiaSemana)
                    if (dia.Total > resumen.MejorDiaTotal)
                    {
                        resumen.MejorDiaTotal = dia.Total;
                        resumen.MejorDiaNombre = dia.Nombre;
                    }

                // Mes actual completo contra el anterior completo.
                var inicioMes = new DateTime(refMes.Year, refMes.Month, 1);
                // Subtracting one tick makes the end of the month its last instant, which suits
                // the inclusive BETWEEN. The previous month ends one tick before the current month
                // starts. The day of refMes does not matter, only its year and month.
                var finMes = inicioMes.AddMonths(1).AddTicks(-1);
                var inicioAnterior = inicioMes.AddMonths(-1);
                var finAnterior = inicioMes.AddTicks(-1);

                resumen.MesActualNombre = NombreMes(inicioMes);
                resumen.MesAnteriorNombre = NombreMes(inicioAnterior);
                resumen.MesActualTotal = TotalRango(cn, inicioMes, finMes);
                resumen.MesAnteriorTotal = TotalRango(cn, inicioAnterior, finAnterior);
                // Example: 1000 last month and 1250 this month give 25. With nothing last month,
                // any sales this month count as 100, and none as 0.
                resumen.VariacionPorcentaje = resumen.MesAnteriorTotal > 0
                    ? (resumen.MesActualTotal - resumen.MesAnteriorTotal) / resumen.MesAnteriorTotal * 100m
                    : (resumen.MesActualTotal > 0 ? 100m : 0m);

                return resumen;
            }
        }

        /// <summary>
        /// Sums the totals in memory, so a range with no completed sales gives 0 instead of a NULL.
        /// </summary>
        private static decimal TotalRango(IDbConnection c, DateTime desde, DateTime hasta)
        {
            return c.Query<decimal>(
                "SELECT total FROM ventas WHERE fecha BETWEEN @desde AND @hasta AND estado = 'completada'",
                new { desde, hasta }).Sum();
        }

        /// <summary>
        /// Uses Mexican Spanish month names no matter what the current culture of the thread is.
        /// </summary>
        private static string NombreMes(DateTime d)
        {
            return d.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-MX"));
        }

        /// <summary>
        /// Builds the sales report: totals, per-method amounts, estimated profit, sales per user,
        /// and the top products by quantity.
        /// </summary>
        public ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos)
        {
            using (var cn = Open())
            {
                var reporte = new ReporteVentas { Desde = desde, Hasta = hasta };

                // The list is kept on the report, and the discount total below adds up only the
                // sale-level discounts.
                reporte.Ventas = VentasCompletadas(cn, desde, hasta);

                reporte.NumeroVentas = reporte.Ventas.Count;
                reporte.TotalVendido = reporte.Ventas.Sum(v => v.Total);
                reporte.TotalDescuentos = reporte.Ventas.Sum(v => v.Descuento);

                // The join limits payments to completed sales in the same range used for the sales
                // list.
                var pagos = cn.Query<PagoReporteFila>(
                    @"SELECT pv.metodo, pv.monto
                      FROM pagos_venta pv
                      JOIN ventas v ON v.id = pv.venta_id
                      WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'",
                    new { desde, hasta });
                foreach (var p in pagos)
                {
                    // The method is matched ignoring case, as cancellation matches it. Credit
                    // payments are not added to any of these totals.
                    if (string.Equals(p.Metodo, "efectivo", StringComparison.OrdinalIgnoreCase))
                        reporte.TotalEfectivo += p.Monto;
                    else if (string.Equals(p.Metodo, "tarjeta", StringComparison.OrdinalIgnoreCase))
                        reporte.TotalTarjeta += p.Monto;
                    else if (string.Equals(p.Metodo, "transferencia", StringComparison.OrdinalIgnoreCase))
                        reporte.TotalTransferencia += p.Monto;
                }

                // Detalles completados (para utilidad estimada y productos más vendidos)
                var detalles = DetallesCompletados(cn, desde, hasta);
                // Profit comes from UtilidadTotal, which subtracts the sale-level discount once
                // per sale.
                reporte.UtilidadEstimada = UtilidadTotal(detalles);

                // Users are grouped by id and name together. The result is ordered by amount sold,
                // highest first.
                reporte.PorUsuario = reporte.Ventas
                    .GroupBy(v => new { v.UsuarioId, v.UsuarioNombre })
                    .Select(g => new VentaPorUsuario
                    {
                        UsuarioNombre = g.Key.UsuarioNombre,
                        NumeroVentas = g.Count(),
                        Total = g.Sum(v => v.Total)
                    })
                    .OrderByDescending(x => x.Total)
                    .ToList();

                // Per-product profit uses Utilidad, which subtracts each line's own discount
                // instead of the sale-level one. Math.Max turns a negative topProductos into an
                // empty list.
                reporte.MasVendidos = detalles
                    .GroupBy(d => new { d.ProductoId, d.Nombre })
                    .Select(g => new ProductoVendido
                    {
                        ProductoId = g.Key.ProductoId,
                        Nombre = g.Key.Nombre,
                        CantidadVendida = g.Sum(x => x.Cantidad),
                        ImporteTotal = g.Sum(x => x.Subtotal),
                        UtilidadEstimada = g.Sum(Utilidad)
                    })
                    .OrderByDescending(x => x.CantidadVendida)
                    .Take(Math.Max(0, topProductos))
                    .ToList();

                // Runs last, on the same connection, and receives the already filled sales list
                // together with the range.
                ConceptosVentaReporte.Cargar(cn, desde, hasta, reporte.Ventas);

                return reporte;
            }
        }

        // Ventas del rango con el nombre del usuario que las hizo (lo usan el reporte y el resumen).
        private static List<VentaResumen> VentasCompletadas(IDbConnection c, DateTime desde, DateTime hasta)
        {
            // Only completed sales are returned. Both ends of the range are inclusive, and the
            // newest id comes first.
            return c.Query<VentaResumen>(
                @"SELECT v.id, v.folio, v.fecha, v.usuario_id, u.nombre AS UsuarioNombre,
                         v.total, v.descuento, v.estado
                  FROM ventas v
                  JOIN usuarios u ON u.id = v.usuario_id
                  WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'
                  ORDER BY v.id DESC",
                new { desde, hasta })
                .AsList();
        }

        // Las partidas de las ventas completadas del rango, con lo que hace falta para la utilidad
        // estimada y el uso por producto.
        private static List<DetalleReporteFila> DetallesCompletados(IDbConnection c, DateTime desde, DateTime hasta)
        {
            // COALESCE turns the NULL product of a free-text line back into 0, so the int property
            // always receives a value.
            return c.Query<DetalleReporteFila>(
                @"SELECT dv.venta_id,
                         COALESCE(dv.producto_id,0) AS ProductoId,
                         dv.descripcion AS Nombre,
                         dv.cantidad,
                         dv.precio_unitario,
                         dv.descuento,
                         dv.subtotal,
                         dv.costo_unitario AS Costo,
                         v.descuento AS DescuentoVenta
                  FROM detalle_ventas dv
                  JOIN ventas v ON v.id = dv.venta_id
                  WHERE v.fecha BETWEEN @desde AND @hasta AND v.estado = 'completada'",
                new { desde, hasta })
                .AsList();
        }

        /// <summary>
        /// Example: price 10, cost 6, quantity 3 and line discount 2 give (10 - 6) * 3 - 2 = 10.
        /// </summary>
        private static decimal Utilidad(DetalleReporteFila d)
        {
            return (d.PrecioUnitario - d.Costo) * d.Cantidad - d.Descuento;
        }

        // Suma la utilidad de las partidas, restando una sola vez el
        // descuento de la venta de la que vienen (no se reparte por partida).
        private static decimal UtilidadTotal(List<DetalleReporteFila> detalles)
        {
            // Gross profit ignores line discounts. Two lines of (10 - 6) * 2 = 8 and (5 - 3) * 1 =
            // 2 give 10.
            var bruta = detalles.Sum(d => (d.PrecioUnitario - d.Costo) * d.Cantidad);
            // Each sale's discount is taken from its first line only. Continuing the example, a
            // sale discount of 3 repeated on both lines is subtracted once, which leaves 7.
            var descuentoPorVenta = detalles
                .GroupBy(d => d.VentaId)
                .Sum(g => g.First().DescuentoVenta);
            return bruta - descuentoPorVenta;
        }
    }
}
