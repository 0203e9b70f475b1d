using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroVo.Core.Models
{
    /// <summary>Una pieza (canal, pierna…) que se corta en varios productos.</summary>
    public class Despiece
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        public int ProductoOrigenId { get; set; }
        public string ProductoOrigen { get; set; }
        public decimal CantidadOrigen { get; set; }
        /// <summary>Costo total de la pieza.</summary>
        public decimal CostoOrigen { get; set; }
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public string Nota { get; set; }
        /// <summary>registrado o cancelado.</summary>
        public string Estado { get; set; } = "registrado";
        public string MotivoCancelacion { get; set; }
        public int? UsuarioCancelaId { get; set; }
        public DateTime? FechaCancelacion { get; set; }
        public List<DespieceSalida> Salidas { get; set; } = new List<DespieceSalida>();

        public bool Cancelado => string.Equals(Estado, "cancelado", StringComparison.OrdinalIgnoreCase);
        /// <summary>Lo que suman los cortes.</summary>
        public decimal CantidadSalida => Salidas == null ? 0m : Salidas.Sum(s => s.Cantidad);
        /// <summary>Lo que entró y no salió como corte.</summary>
        public decimal Merma => CantidadOrigen - CantidadSalida;
        public decimal MermaPorcentaje => CantidadOrigen > 0 ? decimal.Round(Merma * 100m / CantidadOrigen, 2) : 0m;
        /// <summary>Lo que valen los cortes a su precio de venta.</summary>
        public decimal ValorVenta => Salidas == null ? 0m : Salidas.Sum(s => decimal.Round(s.Cantidad * s.PrecioVenta, 2));
        public decimal UtilidadEsperada => ValorVenta - CostoOrigen;
    }

    public class DespieceSalida
    {
        public int Id { get; set; }
        public int DespieceId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>Parte del costo de la pieza que le toca a este corte.</summary>
        public decimal CostoAsignado { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>Costo que tenía el producto antes del despiece (para cancelar).</summary>
        public decimal CostoAnterior { get; set; }
    }
}
