/*
 * Carries everything needed to print one sale ticket as ready values: business header data, folio,
 * date, cashier, optional customer credit figures, the money totals, item lines and payments.
 * TicketLinea and TicketPago are the row types of its two lists, and ITicketPrinter takes a
 * TicketData to print or preview it.
 */
using System;
using System.Collections.Generic;

namespace RenroVo.Core.Dtos
{
    /// <summary>Datos ya resueltos (sin IDs) para imprimir un ticket.</summary>
    public class TicketData
    {
        public string LogoPng { get; set; }
        public string LogoRaster { get; set; }
        public string NegocioNombre { get; set; }
        public string Sucursal { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Rfc { get; set; }
        public string Mensaje { get; set; }
        /// <summary>
        /// Defaults are the "$" symbol and an 80 mm paper width unless the caller sets other
        /// values.
        /// </summary>
        public string MonedaSimbolo { get; set; } = "$";
        public int AnchoMm { get; set; } = 80;
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string Cajero { get; set; }
        public string ClienteNombre { get; set; }
        public decimal Fiado { get; set; }
        public decimal SaldoCliente { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public decimal Recibido { get; set; }
        public decimal Cambio { get; set; }
        public bool AbrirCajon { get; set; }

        /// <summary>
        /// Both lists start empty, never null, so a caller can add lines and payments directly.
        /// </summary>
        public List<TicketLinea> Lineas { get; set; } = new List<TicketLinea>();
        public List<TicketPago> Pagos { get; set; } = new List<TicketPago>();
    }

    public class TicketLinea
    {
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
    }

    public class TicketPago
    {
        /// <summary>
        /// Metodo is a plain string, not the MetodoPago enum, so the ticket shows whatever label
        /// the caller puts here.
        /// </summary>
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }
}
