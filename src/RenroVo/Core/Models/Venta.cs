/*
 * Sale records. A Venta owns its item lines and its payments, and it can point to a customer and
 * to the held ticket it was charged from. Pendiente is such a held ticket, which keeps its lines
 * as VentaLinea objects until it is charged.
 */
using System;
using System.Collections.Generic;

namespace RenroVo.Core.Models
{
    public class Venta
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public int CajaSesionId { get; set; }
        /// <summary>
        /// Subtotal, Descuento, Impuesto and Total are all stored; nothing here works out Total
        /// from the others or from the lines.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        /// <summary>completada o cancelada.</summary>
        public string Estado { get; set; }
        public string MotivoCancelacion { get; set; }
        public int? UsuarioCancelaId { get; set; }
        /// <summary>
        /// Nullable, so a sale need not name a customer.
        /// </summary>
        public int? ClienteId { get; set; }
        public string ClienteNombre { get; set; }
        /// <summary>Ticket pendiente que se consume al cobrar, o null.</summary>
        public int? PendienteId { get; set; }
        public List<DetalleVenta> Detalles { get; set; } = new List<DetalleVenta>();
        public List<PagoVenta> Pagos { get; set; } = new List<PagoVenta>();
    }

    public class DetalleVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>0 = línea de texto libre, sin producto ni inventario.</summary>
        public int ProductoId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// A discount on this line, kept apart from the sale's own Descuento.
        /// </summary>
        public decimal Descuento { get; set; }
        public decimal Subtotal { get; set; }
    }

    public class PagoVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>efectivo, tarjeta, transferencia o credito.</summary>
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    /// <summary>Ticket en espera (cuenta abierta) para cobrarse después.</summary>
    public class Pendiente
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public string Etiqueta { get; set; }
        public decimal DescuentoGeneral { get; set; }
        /// <summary>
        /// Partidas and Total are stored values that do not follow Lineas; if the lines change,
        /// these must be set again.
        /// </summary>
        public int Partidas { get; set; }
        public decimal Total { get; set; }
        public List<Dtos.VentaLinea> Lineas { get; set; } = new List<Dtos.VentaLinea>();
    }
}
