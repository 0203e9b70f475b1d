using System;
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Dtos
{
    /// <summary>Datos ya resueltos para imprimir una etiqueta de peso/precio.</summary>
    public class EtiquetaData
    {
        public string NegocioNombre { get; set; }
        public string Producto { get; set; }
        public decimal Peso { get; set; }
        public string Unidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
        public string CodigoBarras { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? FechaEmpaque { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public string Leyenda { get; set; }
        public string MonedaSimbolo { get; set; } = "$";
        public int AnchoMm { get; set; } = 80;
    }

    /// <summary>Estado de cuenta (fiado) de un cliente.</summary>
    public class EstadoCuenta
    {
        public int ClienteId { get; set; }
        public string ClienteNombre { get; set; }
        public string Telefono { get; set; }
        public decimal LimiteCredito { get; set; }
        /// <summary>Lo que debe: la suma de los efectos de sus movimientos.</summary>
        public decimal Saldo { get; set; }
        /// <summary>En orden cronológico.</summary>
        public List<CuentaMovimiento> Movimientos { get; set; } = new List<CuentaMovimiento>();

        public decimal CreditoDisponible => Math.Max(0m, LimiteCredito - Saldo);
    }
}
