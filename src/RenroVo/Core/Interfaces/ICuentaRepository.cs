/*
 * Customer account operations: balance and statement per customer, and recording a payment with
 * its method, user and optional cash session. It also lists movements by date and returns the
 * total receivable.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface ICuentaRepository
    {
        decimal Saldo(int clienteId);
        EstadoCuenta ObtenerEstado(int clienteId);

        CuentaMovimiento RegistrarAbono(int clienteId, decimal monto,
            MetodoPago metodo, int usuarioId, int? cajaSesionId, string nota);

        List<CuentaMovimiento> Listar(DateTime desde, DateTime hasta);
        decimal TotalPorCobrar();
    }
}
