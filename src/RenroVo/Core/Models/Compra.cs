/*
 * Purchase and stock-movement records. A Compra owns its DetalleCompra lines, and CompraLinea
 * holds a line still being typed in and works out its own subtotal. InventarioMovimiento records
 * one signed stock change, the stock left after it, and a label for its type that users can read.
 */
using System;
using System.Collections.Generic;

namespace RenroVo.Core.Models
{
    public class Compra
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a purchase can be saved with no supplier.
        /// </summary>
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Nota { get; set; }
        /// <summary>
        /// Starts as an empty list, so code that adds lines to a new Compra needs no null check.
        /// </summary>
        public List<DetalleCompra> Detalles { get; set; } = new List<DetalleCompra>();
    }

    public class DetalleCompra
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Stored here, unlike CompraLinea.Subtotal, which is worked out on each read.
        /// </summary>
        public decimal Subtotal { get; set; }
    }

    /// <summary>Línea de una compra mientras se captura.</summary>
    public class CompraLinea
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Math.Round with no mode rounds half to even: 3 × 1.125 = 3.375 becomes 3.38, but 1 ×
        /// 0.125 becomes 0.12, not 0.13.
        /// </summary>
        public decimal Subtotal => Math.Round(Cantidad * CostoUnitario, 2);
    }

    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        /// <summary>venta, compra, ajuste, entrada, salida, despiece_origen o despiece_corte.</summary>
        public string Tipo { get; set; }
        /// <summary>Con signo: negativa cuando sale.</summary>
        public decimal Cantidad { get; set; }
        /// <summary>
        /// The product's stock right after this movement, so a running balance can be shown without
        /// adding up earlier rows.
        /// </summary>
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }

        /// <summary>El tipo como lo lee el usuario (mismos textos que el filtro del kardex).</summary>
        public string TipoLegible
        {
            get
            {
                // Matches exact lowercase codes only; any other value, including one with
                // different casing, is shown as stored, and null gives null.
                switch (Tipo)
                {
                    case "venta": return "Venta";
                    case "compra": return "Compra";
                    case "ajuste": return "Ajuste manual";
                    case "despiece_origen": return "Se fue a despiece";
                    case "despiece_corte": return "Salió del despiece";
                    case "entrada": return "Entrada";
                    case "salida": return "Salida";
                    default: return Tipo;
                }
            }
        }
    }
}
