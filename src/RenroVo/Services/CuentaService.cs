using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Caso de uso: cuentas por cobrar.</summary>
    public class CuentaService
    {
        private readonly ICuentaRepository _cuentas;
        private readonly IClienteRepository _clientes;

        public CuentaService(ICuentaRepository cuentas, IClienteRepository clientes)
        {
            _cuentas = cuentas;
            _clientes = clientes;
        }

        public decimal Saldo(int clienteId) => _cuentas.Saldo(clienteId);

        /// <summary>El estado de cuenta completo del cliente.</summary>
        public EstadoCuenta ObtenerEstado(int clienteId)
        {
            // A null from the repository becomes an exception, so callers never get a null
            // statement.
            return _cuentas.ObtenerEstado(clienteId)
                ?? throw new InvalidOperationException("El cliente no existe.");
        }

        /// <summary>Todos los clientes que deben algo, del que más debe al que menos.</summary>
        public List<Cliente> Deudores()
        {
            var lista = _clientes.ListarConSaldo(soloConDeuda: true);
            // The comparison is b against a, which gives descending order: the largest balance
            // comes first.
            lista.Sort((a, b) => b.Saldo.CompareTo(a.Saldo));
            return lista;
        }

        /// <summary>Todos los clientes con su saldo, los que deben y los que no.</summary>
        public List<Cliente> TodosConSaldo() => _clientes.ListarConSaldo(soloConDeuda: false);

        /// <summary>Lo que todos los clientes deben en conjunto.</summary>
        public decimal TotalPorCobrar() => _cuentas.TotalPorCobrar();

        /// <summary>Lo que al cliente aún le queda en su línea de crédito.
        /// Si no existe, está inactivo o no tiene un límite, el resultado es cero.</summary>
        public decimal CreditoDisponible(int clienteId)
        {
            var cliente = _clientes.ObtenerPorId(clienteId);
            // A client who is missing, inactive, or has no limit (zero or negative) gets zero. It
            // never throws.
            if (cliente == null || !cliente.Activo || cliente.LimiteCredito <= 0) return 0;
            var disponible = cliente.LimiteCredito - _cuentas.Saldo(clienteId);
            // This clamps at zero. For example, a limit of 1000 with a balance of 1200 gives -200,
            // which is returned as 0.
            return disponible > 0 ? disponible : 0;
        }

        /// <summary>Registra un abono del cliente.</summary>
        public CuentaMovimiento RegistrarAbono(int clienteId, decimal monto, MetodoPago metodo,
            int usuarioId, int? cajaSesionId, string? nota)
            => _cuentas.RegistrarAbono(clienteId, monto, metodo, usuarioId, cajaSesionId, nota);

        /// <summary>
        /// Whole days are used: from 00:00 of desde to the last tick of hasta's day. For example,
        /// desde on the 5th at 10:30 and hasta on the 7th cover the 5th at 00:00 through the 7th at
        /// 23:59:59.9999999.
        /// </summary>
        public List<CuentaMovimiento> Movimientos(DateTime desde, DateTime hasta)
            => _cuentas.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
    }
}
