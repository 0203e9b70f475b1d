/*
 * Holds a sales report for the period from Desde to Hasta. It carries the sale count, totals split
 * by payment method, discounts and estimated profit, plus lists of sale summaries, top-selling
 * products and sales per user.
 */
using System;
using System.Collections.Generic;

namespace RenroVo.Core.Dtos
{
    /// <summary>
    /// Reporte sobre un rango de fechas.
    /// </summary>
    public class ReporteVentas
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalDescuentos { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        /// <summary>Utilidad estimada de lo vendido. Solo referencia interna.</summary>
        public decimal UtilidadEstimada { get; set; }

        /// <summary>
        /// The three lists start empty rather than null, so callers can iterate or add to them
        /// without a null check.
        /// </summary>
        public List<VentaResumen> Ventas { get; set; } = new List<VentaResumen>();
        public List<ProductoVendido> MasVendidos { get; set; } = new List<ProductoVendido>();
        public List<VentaPorUsuario> PorUsuario { get; set; } = new List<VentaPorUsuario>();
    }
}
