using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;

namespace RenroVo.UI.Forms
{
    /// <summary>Una pestaña de ticket en la pantalla de venta: sus líneas, descuento, cliente y pendiente.</summary>
    public class TicketEnVenta
    {
        public int Numero { get; set; }
        public List<VentaLinea> Lineas { get; } = new List<VentaLinea>();
        public int? ClienteId { get; set; }
        public string ClienteNombre { get; set; }
        /// <summary>Descuento de toda la venta en pesos.</summary>
        public decimal DescuentoGeneral { get; set; }
        /// <summary>Si tiene valor, DescuentoGeneral se calcula de este % sobre las líneas.</summary>
        public decimal? DescuentoGeneralPorcentaje { get; set; }
        /// <summary>Pendiente guardado del que salió este ticket, o null.</summary>
        public int? PendienteId { get; set; }

        /// <summary>
        /// Recalcula los descuentos en % de cada línea y el de la venta (sobre la suma de las
        /// líneas ya con su descuento). El de la venta queda entre 0 y esa suma.
        /// </summary>
        public void RecalcularDescuentos()
        {
            decimal suma = 0;
            foreach (var l in Lineas) { l.RecalcularDescuento(); suma += l.Importe; }
            if (DescuentoGeneralPorcentaje.HasValue)
                DescuentoGeneral = Math.Round(suma * DescuentoGeneralPorcentaje.Value / 100m, 2);
            if (DescuentoGeneral < 0) DescuentoGeneral = 0;
            if (DescuentoGeneral > suma) DescuentoGeneral = suma;
        }

        public void LimpiarDescuentos()
        {
            DescuentoGeneral = 0;
            DescuentoGeneralPorcentaje = null;
            foreach (var l in Lineas) { l.Descuento = 0; l.DescuentoPorcentaje = null; }
        }

        public void OlvidarCliente()
        {
            ClienteId = null;
            ClienteNombre = null;
        }
    }
}
