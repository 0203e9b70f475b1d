using System;
using System.Collections.Generic;

namespace RenroVo.Core.Dtos
{
    /// <summary>
    /// KPIs estratégicos del negocio para la página Inicio: el rendimiento de un
    /// periodo (ventas, ticket promedio, margen, producto estrella) junto con el
    /// comparativo contra el mes anterior para ver la tendencia (arriba / abajo).
    /// </summary>
    public class ResumenNegocio
    {
        /// <summary>
        /// Desde and Hasta bound the period figures; the month comparison below uses calendar
        /// months taken from its own reference date.
        /// </summary>
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }

        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal UtilidadEstimada { get; set; }

        /// <summary>Promedio que gasta un cliente por ticket.</summary>
        public decimal TicketPromedio { get; set; }

        /// <summary>Utilidad ÷ venta, en %.</summary>
        public decimal MargenPorcentaje { get; set; }

        public string ProductoEstrella { get; set; }
        /// <summary>
        /// Quantity is decimal because products sold by the kilo (UnidadProducto.Granel) count
        /// fractional amounts.
        /// </summary>
        public decimal ProductoEstrellaCantidad { get; set; }
        public decimal ProductoEstrellaImporte { get; set; }

        /// <summary>Día de la semana en que más se vende dentro del periodo.</summary>
        public string MejorDiaNombre { get; set; }
        public decimal MejorDiaTotal { get; set; }

        /// <summary>Comparativo de calendario, siempre vs el mes anterior.</summary>
        public string MesActualNombre { get; set; }
        public decimal MesActualTotal { get; set; }
        public string MesAnteriorNombre { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        /// <summary>% de cambio del mes actual vs el anterior. Positivo = vas arriba.</summary>
        public decimal VariacionPorcentaje { get; set; }

        /// <summary>Distribución de la venta por día de la semana dentro del periodo.</summary>
        public List<VentaPorDiaSemana> PorDiaSemana { get; set; } = new List<VentaPorDiaSemana>();
    }
}
