/*
 * Reads and writes clients, opening a connection per call. Balances are not stored on the client
 * row; they are summed from cuenta_movimientos. Eliminar checks the balance through
 * CuentaRepository.SaldoDe on the same connection before deactivating, so a client who still owes
 * cannot be deactivated.
 */
using System.Collections.Generic;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class ClienteRepository : RepositoryBase, IClienteRepository
    {
        /// <summary>
        /// The shared column list gives every query the same shape. Saldo is not among these
        /// columns and is set only by ListarConSaldo.
        /// </summary>
        private const string Campos = "id, nombre, telefono, correo, notas, limite_credito, activo";

        public ClienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Cliente> Listar(bool soloActivos)
        {
            string filtro = soloActivos ? "WHERE activo = 1 " : "";
            using (var cn = Open())
                return cn.Query<Cliente>("SELECT " + Campos + " FROM clientes " + filtro + "ORDER BY nombre")
                         .AsList();
        }

        /// <summary>
        /// Loads all active clients, then every account movement of every client, summing each
        /// movement's Efecto per client id. Clients with no movements get 0. With soloConDeuda,
        /// only positive balances are kept; for example, Efecto values of 300 and -100 for one
        /// client give Saldo 200, which is kept.
        /// </summary>
        public List<Cliente> ListarConSaldo(bool soloConDeuda)
        {
            using (var cn = Open())
            {
                var clientes = cn.Query<Cliente>(
                    "SELECT " + Campos + " FROM clientes WHERE activo = 1 ORDER BY nombre").AsList();

                // El saldo se calcula de los movimientos y se adjunta a cada cliente.
                var saldos = new Dictionary<int, decimal>();
                foreach (CuentaMovimiento m in cn.Query<CuentaMovimiento>(
                    "SELECT cliente_id, tipo, monto FROM cuenta_movimientos"))
                {
                    decimal actual;
                    // When the id is not yet in the dictionary, TryGetValue leaves actual at 0, so
                    // a client's first movement starts the sum from zero.
                    saldos.TryGetValue(m.ClienteId, out actual);
                    saldos[m.ClienteId] = actual + m.Efecto;
                }

                var resultado = new List<Cliente>();
                foreach (Cliente c in clientes)
                {
                    decimal s;
                    c.Saldo = saldos.TryGetValue(c.Id, out s) ? s : 0m;
                    // A balance of zero or below is skipped only when soloConDeuda is true.
                    if (soloConDeuda && c.Saldo <= 0) continue;
                    resultado.Add(c);
                }
                return resultado;
            }
        }

        public Cliente ObtenerPorId(int id)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Cliente>(
                    "SELECT " + Campos + " FROM clientes WHERE id = @id", new { id });
        }

        public int Crear(Cliente cliente)
        {
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    "INSERT INTO clientes (nombre, telefono, correo, notas, limite_credito, activo) " +
                    "VALUES (@Nombre, @Telefono, @Correo, @Notas, @LimiteCredito, @Activo); " +
                    "SELECT last_insert_rowid();",
                    new { cliente.Nombre, cliente.Telefono, cliente.Correo, cliente.Notas, cliente.LimiteCredito,
                          Activo = cliente.Activo ? 1 : 0 });
        }

        public void Actualizar(Cliente cliente)
        {
            using (var cn = Open())
                cn.Execute(
                    "UPDATE clientes SET nombre = @Nombre, telefono = @Telefono, correo = @Correo, " +
                    "notas = @Notas, limite_credito = @LimiteCredito, activo = @Activo WHERE id = @Id",
                    new { cliente.Nombre, cliente.Telefono, cliente.Correo, cliente.Notas, cliente.LimiteCredito,
                          Activo = cliente.Activo ? 1 : 0, cliente.Id });
        }

        public void Eliminar(int id)
        {
            // Se desactiva (no se borra): sus compras y pagos anteriores se conservan.
            // No se puede dar de baja a quien todavía debe.
            using (var cn = Open())
            {
                // The balance is read on this open connection with no transaction. Only a balance
                // above 0 blocks the change; the message shows it with two decimals.
                decimal saldo = CuentaRepository.SaldoDe(cn, null, id);
                if (saldo > 0)
                    throw new System.InvalidOperationException(
                        "Este cliente todavía debe $" + saldo.ToString("N2") +
                        ". Registre el pago o cancele su cuenta antes de darlo de baja.");
                cn.Execute("UPDATE clientes SET activo = 0 WHERE id = @id", new { id });
            }
        }
    }
}
