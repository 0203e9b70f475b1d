/*
 * Keeps customer credit accounts as a ledger of cuenta_movimientos rows (cargo, abono,
 * cancelacion). Balances are never stored; they are always the sum of each movement's Efecto. The
 * internal static helpers take the caller's connection and transaction so sale code can add or
 * reverse charges inside its own transaction. The public methods open their own connection.
 * RegistrarAbono validates the payment and, for cash, also writes a cash-drawer entry in the same
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class CuentaRepository : RepositoryBase, ICuentaRepository
    {
        public CuentaRepository(IDbConnectionFactory factory) : base(factory) { }

        // Saldo a partir de los movimientos, para poder invocarse ya dentro de la
        // transaccion de una venta o de un abono.
        internal static decimal SaldoDe(IDbConnection c, IDbTransaction tx, int clienteId)
        {
            // Only tipo and monto are loaded, which is what Efecto needs; a customer with no
            // movements has a balance of 0. tx may be null for a standalone read.
            decimal saldo = 0m;
            foreach (CuentaMovimiento m in c.Query<CuentaMovimiento>(
                "SELECT tipo, monto FROM cuenta_movimientos WHERE cliente_id = @clienteId",
                new { clienteId }, tx))
            {
                saldo += m.Efecto;
            }
            return saldo;
        }

        internal static void RegistrarCargo(IDbConnection c, IDbTransaction tx, int clienteId,
            decimal monto, int ventaId, int usuarioId, string folio, DateTime fecha)
        {
            // The row is tied to the sale through venta_id, which RevertirCargo later uses to find
            // it; the note is "Venta " plus the folio.
            c.Execute(
                "INSERT INTO cuenta_movimientos (cliente_id, fecha, tipo, monto, venta_id, "
                + "usuario_id, nota) VALUES (@clienteId, @fecha, 'cargo', @monto, @ventaId, "
                + "@usuarioId, @nota)",
                new
                {
                    clienteId,
                    fecha,
                    monto,
                    ventaId,
                    usuarioId,
                    nota = "Venta " + folio
                }, tx);
        }

        internal static void RevertirCargo(IDbConnection c, IDbTransaction tx, int ventaId,
            int usuarioId, DateTime fecha)
        {
            // Each cargo found for the sale gets a matching 'cancelacion' row with the same
            // customer and amount, and the original stays in place. A sale with no charge writes
            // nothing.
            foreach (CuentaMovimiento cargo in c.Query<CuentaMovimiento>(
                "SELECT cliente_id, monto FROM cuenta_movimientos "
                + "WHERE venta_id = @ventaId AND tipo = 'cargo'",
                new { ventaId }, tx))
            {
                c.Execute(
                    "INSERT INTO cuenta_movimientos (cliente_id, fecha, tipo, monto, venta_id, "
                    + "usuario_id, nota) VALUES (@ClienteId, @fecha, 'cancelacion', @Monto, "
                    + "@ventaId, @usuarioId, @nota)",
                    new
                    {
                        cargo.ClienteId,
                        fecha,
                        cargo.Monto,
                        ventaId,
                        usuarioId,
                        nota = "Cancelación de la venta fiada"
                    }, tx);
            }
        }

        public decimal Saldo(int clienteId)
        {
            using (IDbConnection c = Open())
            {
                // A null transaction runs SaldoDe as a plain read on its own connection.
                return SaldoDe(c, null, clienteId);
            }
        }

        public EstadoCuenta ObtenerEstado(int clienteId)
        {
            using (IDbConnection c = Open())
            {
                Cliente cliente = c.QueryFirstOrDefault<Cliente>(
                    "SELECT id, nombre, telefono, limite_credito FROM clientes WHERE id = @clienteId",
                    new { clienteId });
                // An unknown customer returns null before any movements are read.
                if (cliente == null)
                {
                    return null;
                }

                EstadoCuenta estado = new EstadoCuenta
                {
                    ClienteId = cliente.Id,
                    ClienteNombre = cliente.Nombre,
                    Telefono = cliente.Telefono,
                    LimiteCredito = cliente.LimiteCredito
                };
                // ORDER BY id lists movements in insertion order; the balance summed over this
                // same list therefore matches SaldoDe.
                estado.Movimientos = new List<CuentaMovimiento>(
                    c.Query<CuentaMovimiento>(
                        "SELECT cm.id, cm.cliente_id, cm.fecha, cm.tipo, cm.monto, cm.venta_id, "
                        + "cm.metodo, cm.caja_sesion_id, cm.usuario_id, cm.nota, "
                        + "v.folio AS Folio, u.nombre AS UsuarioNombre FROM cuenta_movimientos cm "
                        + "LEFT JOIN ventas v ON v.id = cm.venta_id "
                        + "LEFT JOIN usuarios u ON u.id = cm.usuario_id "
                        + "WHERE cm.cliente_id = @clienteId ORDER BY cm.id",
                        new { clienteId }));

                foreach (CuentaMovimiento m in estado.Movimientos)
                {
                    estado.Saldo += m.Efecto;
                }
                return estado;
            }
        }

        public CuentaMovimiento RegistrarAbono(int clienteId, decimal monto, MetodoPago metodo,
            int usuarioId, int? cajaSesionId, string nota)
        {
            // These input checks run before any connection is opened.
            if (monto <= 0m)
            {
                throw new InvalidOperationException("El abono debe ser mayor que cero.");
            }
            if (metodo == MetodoPago.Credito)
            {
                throw new InvalidOperationException("Un abono no puede pagarse con crédito.");
            }

            using (IDbConnection c = Open())
            using (IDbTransaction tx = c.BeginTransaction())
            {
                // Existence, balance and cash-drawer checks all run inside the transaction, so
                // they see the same data the inserts are committed against.
                int existe = c.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM clientes WHERE id = @clienteId", new { clienteId }, tx);
                if (existe != 1)
                {
                    throw new InvalidOperationException("El cliente no existe.");
                }

                // The payment may equal the balance but not exceed it: with a balance of 150.00,
                // 150.00 is accepted and 150.01 throws.
                decimal saldo = SaldoDe(c, tx, clienteId);
                if (saldo <= 0m)
                {
                    throw new InvalidOperationException("Este cliente no debe nada.");
                }
                if (monto > saldo)
                {
                    throw new InvalidOperationException(
                        "El abono ($" + monto.ToString("N2")
                        + ") es mayor que la deuda ($" + saldo.ToString("N2")
                        + "). Cobre solo lo que debe.");
                }

                DateTime ahora = DateTime.Now;
                // The method is stored as lowercase text, which is also what the returned movement
                // carries.
                string metodoTexto = TextoMetodo(metodo);

                // Un abono en efectivo entra en caja como cualquier otro ingreso.
                if (metodo == MetodoPago.Efectivo)
                {
                    if (cajaSesionId == null)
                    {
                        throw new InvalidOperationException(
                            "Abra su caja antes de recibir un abono en efectivo.");
                    }

                    // Cash requires the given session to exist, be 'abierta' and belong to the
                    // same user; any other combination throws and nothing is written.
                    int caja = c.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM caja_sesiones WHERE id = @cajaId AND usuario_id = @usuarioId "
                        + "AND estado = 'abierta'",
                        new { cajaId = cajaSesionId.Value, usuarioId }, tx);
                    if (caja != 1)
                    {
                        throw new InvalidOperationException(
                            "La caja ya no está abierta o pertenece a otro usuario.");
                    }

                    // The customer name is read only to build the cash-entry reason "Abono de "
                    // plus the name.
                    string cliente = c.ExecuteScalar<string>(
                        "SELECT nombre FROM clientes WHERE id = @clienteId", new { clienteId }, tx);
                    c.Execute(
                        "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) "
                        + "VALUES (@cajaId, 'entrada', @monto, @motivo, @usuarioId, @ahora)",
                        new { cajaId = cajaSesionId.Value, monto, motivo = "Abono de " + cliente,
                              usuarioId, ahora }, tx);
                }

                // The cash session id is stored only for cash payments and null for others;
                // last_insert_rowid() returns the new movement's id.
                int id = c.ExecuteScalar<int>(
                    "INSERT INTO cuenta_movimientos (cliente_id, fecha, tipo, monto, metodo, "
                    + "caja_sesion_id, usuario_id, nota) VALUES (@clienteId, @ahora, 'abono', @monto, "
                    + "@metodoTexto, @caja, @usuarioId, @nota); SELECT last_insert_rowid();",
                    new
                    {
                        clienteId,
                        ahora,
                        monto,
                        metodoTexto,
                        caja = metodo == MetodoPago.Efectivo ? cajaSesionId : null,
                        usuarioId,
                        nota
                    }, tx);

                tx.Commit();
                // The returned movement is built from the inputs rather than re-read, so join
                // fields such as Folio or UsuarioNombre stay empty.
                return new CuentaMovimiento
                {
                    Id = id,
                    ClienteId = clienteId,
                    Fecha = ahora,
                    Tipo = "abono",
                    Monto = monto,
                    Metodo = metodoTexto,
                    CajaSesionId = metodo == MetodoPago.Efectivo ? cajaSesionId : null,
                    UsuarioId = usuarioId,
                    Nota = nota
                };
            }
        }

        public List<CuentaMovimiento> Listar(DateTime desde, DateTime hasta)
        {
            using (IDbConnection c = Open())
            {
                // All customers' movements in the inclusive range, newest first; caja_sesion_id is
                // not selected, so that property keeps its default.
                return new List<CuentaMovimiento>(c.Query<CuentaMovimiento>(
                    "SELECT cm.id, cm.cliente_id, cm.fecha, cm.tipo, cm.monto, cm.venta_id, "
                    + "cm.metodo, cm.usuario_id, cm.nota, "
                    + "v.folio AS Folio, u.nombre AS UsuarioNombre FROM cuenta_movimientos cm "
                    + "LEFT JOIN ventas v ON v.id = cm.venta_id "
                    + "LEFT JOIN usuarios u ON u.id = cm.usuario_id "
                    + "WHERE cm.fecha BETWEEN @desde AND @hasta ORDER BY cm.id DESC",
                    new { desde, hasta }));
            }
        }

        /// <summary>
        /// Net sum of every movement of every customer, so a customer whose own sum is negative
        /// lowers the total owed by others.
        /// </summary>
        public decimal TotalPorCobrar()
        {
            decimal total = 0m;
            using (IDbConnection c = Open())
            {
                foreach (CuentaMovimiento m in c.Query<CuentaMovimiento>(
                    "SELECT tipo, monto FROM cuenta_movimientos"))
                {
                    total += m.Efecto;
                }
            }
            return total;
        }

        /// <summary>
        /// Any value not listed, Efectivo included, maps to "efectivo".
        /// </summary>
        internal static string TextoMetodo(MetodoPago metodo)
        {
            switch (metodo)
            {
                case MetodoPago.Tarjeta: return "tarjeta";
                case MetodoPago.Transferencia: return "transferencia";
                case MetodoPago.Credito: return "credito";
                default: return "efectivo";
            }
        }
    }
}
