/*
 * Manages cash-register sessions: opening, adding cash movements, building the running summary,
 * closing with a cut record, and listing past cuts. Each public method opens its own connection.
 * AbrirCaja and CerrarCaja run their steps in one transaction. Their ownership and open-state
 * checks are written into the same SQL statement that does the write, so a check cannot pass and
 * then be undone before the write. CalcularResumen is shared: the public overload reads without a
 * transaction, while CerrarCaja passes its own so the totals it stores come from the state it is
 * locking in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class CajaRepository : RepositoryBase, ICajaRepository
    {
        /// <summary>
        /// Shared SELECT prefix ending in a space so callers can append WHERE and ORDER BY. The
        /// inner JOIN with usuarios means a session whose user row is missing is never returned.
        /// </summary>
        private const string SelectSesion =
            "SELECT s.id, s.usuario_id, s.fecha_apertura, s.monto_inicial, s.fecha_cierre, s.estado, " +
            "u.nombre AS UsuarioNombre " +
            "FROM caja_sesiones s JOIN usuarios u ON u.id = s.usuario_id ";

        public CajaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the open session of any user with the highest id, or null when no session is
        /// open.
        /// </summary>
        public CajaSesion ObtenerAbierta()
        {
            using (var cn = Open())
            {
                return cn.QueryFirstOrDefault<CajaSesion>(SelectSesion +
                                                          "WHERE s.estado = 'abierta' ORDER BY s.id DESC LIMIT 1");
            }
        }

        /// <summary>
        /// Same as ObtenerAbierta but limited to one user; returns null if that user has no open
        /// session.
        /// </summary>
        public CajaSesion ObtenerAbiertaPorUsuario(int usuarioId)
        {
            using (var cn = Open())
            {
                return cn.QueryFirstOrDefault<CajaSesion>(SelectSesion +
                                                          "WHERE s.estado = 'abierta' AND s.usuario_id = @usuarioId " +
                                                          "ORDER BY s.id DESC LIMIT 1",
                    new { usuarioId });
            }
        }

        /// <summary>
        /// Lists every open session, oldest id first.
        /// </summary>
        public List<CajaSesion> ListarAbiertas()
        {
            using (var cn = Open())
            {
                return cn.Query<CajaSesion>(SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id")
                         .AsList();
            }
        }

        public CajaSesion ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                return cn.QueryFirstOrDefault<CajaSesion>(SelectSesion + "WHERE s.id = @id", new { id });
            }
        }

        /// <summary>
        /// The INSERT ... SELECT ... WHERE NOT EXISTS writes nothing when the user already has an
        /// open session, so Execute returns 0. The throw happens before Commit, so disposing the
        /// transaction writes nothing. For example, user 5 opening with 500 while still holding an
        /// open session gets the exception and no apertura movement.
        /// </summary>
        public int AbrirCaja(int usuarioId, decimal montoInicial)
        {
            using (var cn = Open())
            using (IDbTransaction tx = cn.BeginTransaction())
            {
                DateTime ahora = DateTime.Now;
                // La comprobación y la escritura son UNA consulta atómica.
                int apertura = cn.Execute(
                    "INSERT INTO caja_sesiones (usuario_id, fecha_apertura, monto_inicial, estado) " +
                    "SELECT @usuarioId, @ahora, @montoInicial, 'abierta' WHERE NOT EXISTS (" +
                    "SELECT 1 FROM caja_sesiones " +
                    "WHERE usuario_id = @usuarioId AND estado = 'abierta')",
                    new { usuarioId, ahora, montoInicial }, tx);
                if (apertura != 1)
                    throw new InvalidOperationException("Usted ya tiene una caja abierta.");
                // last_insert_rowid is per connection, so it must run on this same cn, right after
                // the insert, to get the new session id.
                int id = cn.ExecuteScalar<int>("SELECT last_insert_rowid();", null, tx);

                // The apertura movement reuses the same timestamp and amount as the session, so
                // the movement list starts with the opening cash.
                cn.Execute(
                    "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                    "VALUES (@id, 'apertura', @montoInicial, 'Apertura de caja', @usuarioId, @ahora)",
                    new { id, montoInicial, usuarioId, ahora }, tx);

                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// A single conditional INSERT with no transaction. The row is written only if the session
        /// exists, belongs to m.UsuarioId and is still open; otherwise 0 rows are written and the
        /// method throws. A default Fecha is replaced by the current time.
        /// </summary>
        public void RegistrarMovimiento(MovimientoCaja m)
        {
            using (var cn = Open())
            {
                // La sesión PROPIA, abierta y comprobada en la misma consulta.
                int insertados = cn.Execute(
                    "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                    "SELECT @CajaSesionId, @Tipo, @Monto, @Motivo, @UsuarioId, @Fecha " +
                    "WHERE EXISTS (SELECT 1 FROM caja_sesiones " +
                    "              WHERE id = @CajaSesionId AND usuario_id = @UsuarioId " +
                    "                AND estado = 'abierta')",
                    new
                    {
                        m.CajaSesionId,
                        m.Tipo,
                        m.Monto,
                        m.Motivo,
                        m.UsuarioId,
                        Fecha = m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha
                    });
                if (insertados != 1)
                    throw new InvalidOperationException(
                        "La caja ya no está abierta o no pertenece al usuario actual.");
            }
        }

        /// <summary>
        /// Ordered by id, which is insertion order, so the apertura row written by AbrirCaja comes
        /// first.
        /// </summary>
        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            using (var cn = Open())
            {
                return cn.Query<MovimientoCaja>(
                        "SELECT id, caja_sesion_id, tipo, monto, motivo, usuario_id, fecha " +
                        "FROM movimientos_caja WHERE caja_sesion_id = @cajaSesionId ORDER BY id",
                        new { cajaSesionId })
                    .AsList();
            }
        }

        /// <summary>
        /// Read-only summary outside any transaction; returns null when the session id does not
        /// exist.
        /// </summary>
        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            using (var cn = Open())
                return CalcularResumen(cn, null, cajaSesionId);
        }

        /// <summary>
        /// Builds the summary from four queries, all run on the given connection and transaction.
        /// It returns null when the session cannot be read, before any totals are queried.
        /// </summary>
        private static ResumenCorte CalcularResumen(IDbConnection cn, IDbTransaction tx, int cajaSesionId)
        {
            CajaSesion sesion = cn.QueryFirstOrDefault<CajaSesion>(SelectSesion + "WHERE s.id = @id",
                new { id = cajaSesionId }, tx);
            if (sesion == null) return null;

            var resumen = new ResumenCorte
            {
                CajaSesionId = cajaSesionId,
                CajeroNombre = sesion.UsuarioNombre,
                FechaApertura = sesion.FechaApertura,
                MontoInicial = sesion.MontoInicial
            };

            // Only completed sales are counted and summed. For example, totals of 100 and 50
            // completed plus one cancelled sale give NumeroVentas 2 and TotalVentas 150.
            foreach (decimal total in cn.Query<decimal>(
                "SELECT total FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada'",
                new { id = cajaSesionId }, tx))
            {
                resumen.NumeroVentas++;
                resumen.TotalVentas += total;
            }

            // Cash payments are counted whatever the sale's state; card and transfer payments
            // count only for completed sales. Any metodo other than the three strings below is
            // read but added nowhere.
            foreach (PagoVenta pago in cn.Query<PagoVenta>(
                "SELECT pv.metodo, pv.monto FROM pagos_venta pv " +
                "JOIN ventas v ON v.id = pv.venta_id " +
                "WHERE v.caja_sesion_id = @id AND (v.estado = 'completada' OR pv.metodo = 'efectivo')",
                new { id = cajaSesionId }, tx))
            {
                if (pago.Metodo == "efectivo") resumen.TotalEfectivo += pago.Monto;
                else if (pago.Metodo == "tarjeta") resumen.TotalTarjeta += pago.Monto;
                else if (pago.Metodo == "transferencia") resumen.TotalTransferencia += pago.Monto;
            }

            // Only entrada and salida rows are read, which keeps the apertura row from being added
            // again on top of MontoInicial.
            foreach (MovimientoCaja m in cn.Query<MovimientoCaja>(
                "SELECT tipo, monto FROM movimientos_caja " +
                "WHERE caja_sesion_id = @id AND tipo IN ('entrada','salida')",
                new { id = cajaSesionId }, tx))
            {
                if (m.Tipo == "entrada") resumen.TotalEntradas += m.Monto;
                else if (m.Tipo == "salida") resumen.TotalSalidas += m.Monto;
            }

            return resumen;
        }

        /// <summary>
        /// Order inside one transaction: check ownership and open state, compute the summary, close
        /// the session with a guarded UPDATE, insert the cut, then commit. diferencia is
        /// efectivoReal minus the expected cash; counting 980 when 1000 is expected stores -20.
        /// </summary>
        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            using (var cn = Open())
            using (IDbTransaction tx = cn.BeginTransaction())
            {
                // Propiedad y estado se comprueban dentro de la transacción.
                int abiertas = cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM caja_sesiones " +
                    "WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                    new { cajaSesionId, usuarioId }, tx);

                if (abiertas != 1)
                    throw new InvalidOperationException(
                        "La caja no existe, ya fue cerrada o pertenece a otro usuario.");

                // The summary is read inside the transaction, so the stored totals match the
                // session being closed.
                ResumenCorte resumen = CalcularResumen(cn, tx, cajaSesionId);
                decimal esperado = resumen.EfectivoEsperado;
                decimal diferencia = efectivoReal - esperado;
                DateTime ahora = DateTime.Now;

                // El UPDATE repite la condición: si otra operación ya la cerró, no se escribe el corte.
                int cerradas = cn.Execute(
                    "UPDATE caja_sesiones SET estado = 'cerrada', fecha_cierre = @ahora " +
                    "WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                    new { ahora, cajaSesionId, usuarioId }, tx);

                // Zero rows means the session stopped matching the check since the COUNT. Throwing
                // before Commit leaves neither the closing nor the cut written.
                if (cerradas != 1)
                    throw new InvalidOperationException("La caja ya fue cerrada por otra operación.");

                // The INSERT and the SELECT last_insert_rowid run as one command on this
                // connection, so the scalar is the new cut's id.
                int corteId = cn.ExecuteScalar<int>(
                    "INSERT INTO cortes_caja (caja_sesion_id, fecha, total_ventas, total_efectivo, " +
                    "total_tarjeta, total_transferencia, efectivo_esperado, efectivo_real, diferencia, " +
                    "usuario_id) VALUES (@cajaSesionId, @ahora, @TotalVentas, @TotalEfectivo, " +
                    "@TotalTarjeta, @TotalTransferencia, @esperado, @efectivoReal, @diferencia, @usuarioId); " +
                    "SELECT last_insert_rowid();",
                    new
                    {
                        cajaSesionId,
                        ahora,
                        resumen.TotalVentas,
                        resumen.TotalEfectivo,
                        resumen.TotalTarjeta,
                        resumen.TotalTransferencia,
                        esperado,
                        efectivoReal,
                        diferencia,
                        usuarioId
                    },
                    tx);

                tx.Commit();

                // The result is built from values already held in memory, not re-read from
                // cortes_caja.
                return new CorteCaja
                {
                    Id = corteId,
                    CajaSesionId = cajaSesionId,
                    Fecha = ahora,
                    TotalVentas = resumen.TotalVentas,
                    TotalEfectivo = resumen.TotalEfectivo,
                    TotalTarjeta = resumen.TotalTarjeta,
                    TotalTransferencia = resumen.TotalTransferencia,
                    EfectivoEsperado = esperado,
                    EfectivoReal = efectivoReal,
                    Diferencia = diferencia,
                    UsuarioId = usuarioId,
                    UsuarioNombre = resumen.CajeroNombre,
                    MontoInicial = resumen.MontoInicial,
                    FechaApertura = resumen.FechaApertura
                };
            }
        }

        /// <summary>
        /// BETWEEN includes both ends and the newest cuts come first. The inner join drops cuts
        /// whose user row is missing. The LEFT JOIN keeps cuts whose session is missing, leaving
        /// MontoInicial and FechaApertura unfilled.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            using (var cn = Open())
            {
                string sql = "SELECT cc.id, cc.caja_sesion_id, cc.fecha, cc.total_ventas, cc.total_efectivo, " +
                             "cc.total_tarjeta, cc.total_transferencia, cc.efectivo_esperado, cc.efectivo_real, " +
                             "cc.diferencia, cc.usuario_id, u.nombre AS UsuarioNombre, " +
                             "s.monto_inicial AS MontoInicial, s.fecha_apertura AS FechaApertura " +
                             "FROM cortes_caja cc JOIN usuarios u ON u.id = cc.usuario_id " +
                             "LEFT JOIN caja_sesiones s ON s.id = cc.caja_sesion_id " +
                             "WHERE cc.fecha BETWEEN @desde AND @hasta ORDER BY cc.id DESC";
                return cn.Query<CorteCaja>(sql, new { desde, hasta }).AsList();
            }
        }
    }
}
