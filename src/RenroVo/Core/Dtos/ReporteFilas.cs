/*
 * Row shapes for sales reports and for what a cancelled sale returns. Each class only carries
 * values that a query elsewhere fills in. The one derived value is DevolucionResultado.Total,
 * which adds its four payment amounts every time it is read.
 */
using System;

namespace RenroVo.Core.Dtos
{
    public class VentaResumen
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal Total { get; set; }
        public decimal Descuento { get; set; }
        public string Estado { get; set; }
        /// <summary>Lo vendido en el ticket, en una línea.</summary>
        public string Conceptos { get; set; }
    }

    public class ProductoVendido
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal CantidadVendida { get; set; }
        public decimal ImporteTotal { get; set; }
        public decimal UtilidadEstimada { get; set; }
    }

    public class VentaPorUsuario
    {
        public string UsuarioNombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    public class VentaPorDiaSemana
    {
        /// <summary>0 = domingo … 6 = sábado.</summary>
        public int DiaSemana { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Paired with DiaSemana, where 0 is Sunday, so sorting rows by DiaSemana gives a week that
        /// starts on Sunday.
        /// </summary>
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>Lo que se regresa por cada medio de pago al cancelar una venta.</summary>
    public class DevolucionResultado
    {
        public decimal Efectivo { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Transferencia { get; set; }
        public decimal Credito { get; set; }
        /// <summary>
        /// Computed on each read, so a change to any one amount shows at once; for example,
        /// Efectivo 100 and Credito 50 give 150.
        /// </summary>
        public decimal Total => Efectivo + Tarjeta + Transferencia + Credito;
    }
}
