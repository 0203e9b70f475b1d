/*
 * Thin layer over ICajaRepository for cash-register sessions that enforces input rules before
 * delegating each call. A session is opened per user, receives cash entries and withdrawals as
 * movements, can be summarized, and is closed with the counted cash to produce a cut record.
 * Storage, totals and closing are handled by the repository. This class checks amounts, reasons
 * and the one-open-session-per-user rule, and widens date ranges to whole days.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    public class CajaService
    {
        private readonly ICajaRepository _caja;

        public CajaService(ICajaRepository caja)
        {
            _caja = caja;
        }

        /// <summary>
        /// Has no user filter, unlike ObtenerAbiertaDeUsuario; which open session comes back is up
        /// to the repository.
        /// </summary>
        public CajaSesion ObtenerAbierta()
        {
            return _caja.ObtenerAbierta();
        }

        /// <summary>Caja abierta de un usuario concreto; regla: cada cajero solo cuida su propia caja.</summary>
        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId)
        {
            return _caja.ObtenerAbiertaPorUsuario(usuarioId);
        }

        public List<CajaSesion> ListarAbiertas()
        {
            return _caja.ListarAbiertas();
        }

        /// <summary>Un usuario solo puede tener una caja abierta a la vez.</summary>
        public CajaSesion AbrirCaja(int usuarioId, decimal montoInicial)
        {
            // A zero starting float is allowed; only negatives are refused.
            if (montoInicial < 0) throw new ArgumentException("El monto inicial no puede ser negativo.");

            var existente = _caja.ObtenerAbiertaPorUsuario(usuarioId);
            if (existente != null)
                throw new InvalidOperationException("Usted ya tiene una caja abierta.");

            var id = _caja.AbrirCaja(usuarioId, montoInicial);
            // The session is re-read by its new id so the caller gets the stored record rather
            // than one assembled here.
            return _caja.ObtenerPorId(id);
        }

        public void RegistrarEntrada(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "entrada", monto, motivo, usuarioId);
        }

        public void RegistrarSalida(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "salida", monto, motivo, usuarioId);
        }

        /// <summary>
        /// Shared by entries and withdrawals. tipo carries the direction, so the amount is always
        /// positive. A zero or negative amount or a blank reason is rejected before the repository
        /// is called. The reason is stored trimmed, with a timestamp from the local clock.
        /// </summary>
        private void RegistrarMovimiento(int cajaSesionId, string tipo, decimal monto, string motivo, int usuarioId)
        {
            if (monto <= 0) throw new ArgumentException("El monto debe ser mayor a cero.");
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo es obligatorio.");

            _caja.RegistrarMovimiento(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId,
                Tipo = tipo,
                Monto = monto,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            });
        }

        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            return _caja.ListarMovimientos(cajaSesionId);
        }

        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            return _caja.CalcularResumen(cajaSesionId);
        }

        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            // Only the sign of the counted cash is checked here; session id and user pass through
            // as given.
            if (efectivoReal < 0) throw new ArgumentException("El efectivo contado no puede ser negativo.");
            return _caja.CerrarCaja(cajaSesionId, efectivoReal, usuarioId);
        }

        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            // Widens the range to whole days: desde becomes midnight of its day and hasta the last
            // tick of its day, so a query with desde equal to hasta covers that full day.
            return _caja.ListarCortes(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
        }
    }
}
