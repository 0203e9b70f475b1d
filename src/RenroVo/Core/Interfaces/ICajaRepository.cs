/*
 * Manages cash-register sessions: opening one with a starting amount, recording movements against
 * it, and computing its ResumenCorte. Closing it with the counted cash produces a CorteCaja.
 * Sessions can be fetched by id, as the single open one, per user, or all open ones.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface ICajaRepository
    {
        CajaSesion ObtenerAbierta();
        /// <summary>La sesión abierta DE ESTE usuario, o null si no tiene ninguna.</summary>
        CajaSesion ObtenerAbiertaPorUsuario(int usuarioId);
        /// <summary>Todas las cajas abiertas.</summary>
        List<CajaSesion> ListarAbiertas();
        CajaSesion ObtenerPorId(int id);
        int AbrirCaja(int usuarioId, decimal montoInicial);
        void RegistrarMovimiento(MovimientoCaja movimiento);
        List<MovimientoCaja> ListarMovimientos(int cajaSesionId);
        ResumenCorte CalcularResumen(int cajaSesionId);
        CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId);
        List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta);
    }
}
