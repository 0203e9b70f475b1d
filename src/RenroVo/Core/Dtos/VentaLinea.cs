using System;

namespace RenroVo.Core.Dtos
{
    /// <summary>
    /// Una línea de la venta en curso (carrito). El precio se guarda aquí para
    /// poder usar un precio distinto al del producto (ej. promoción o mayoreo).
    /// </summary>
    public class VentaLinea
    {
        public int ProductoId { get; set; }
        public string CodigoBarras { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>Precio normal (detalle) del producto, por si se trata de mayoreo.</summary>
        public decimal PrecioNormal { get; set; }
        /// <summary>Precio de mayoreo del producto, o null si no tiene mayoreo configurado.</summary>
        public decimal? PrecioMayoreo { get; set; }
        public bool Mayoreo { get; set; }
        public bool EsPromocion { get; set; }
        public string ImagenPath { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Amount in money for the whole line, not per unit. Importe subtracts it once from the
        /// gross.
        /// </summary>
        public decimal Descuento { get; set; }
        /// <summary>El descuento en % pedido en esta línea. Si tiene valor, el monto $
        /// se calcula de este % sobre el bruto. null = el monto $ manda.</summary>
        public decimal? DescuentoPorcentaje { get; set; }

        /// <summary>
        /// Si hay un % pedido (DescuentoPorcentaje), calcula el monto $ de ese %
        /// sobre el bruto (redondeado a 2 decimales) y lo guarda en Descuento.
        /// El descuento queda siempre entre 0 y el bruto.
        /// </summary>
        public void RecalcularDescuento()
        {
            // The gross is read once, so the percentage and both clamps use the same rounded
            // value. Example: 2.5 kg at 180.00 is 450.00, and 10% gives 45.00.
            var bruto = ImporteBruto;
            if (DescuentoPorcentaje.HasValue)
                Descuento = Math.Round(bruto * DescuentoPorcentaje.Value / 100m, 2);
            // The clamps also run with no percentage, so a typed amount is bounded too. A 150%
            // request ends up equal to the gross.
            if (Descuento < 0) Descuento = 0;
            if (Descuento > bruto) Descuento = bruto;
        }
        /// <summary>Existencia en inventario al momento de agregar el producto.</summary>
        public decimal ExistenciaDisponible { get; set; }

        /// <summary>
        /// FechaModificacion del producto leído de la base al agregar la línea.
        /// </summary>
        public DateTime ProductoFechaModificacion { get; set; }

        /// <summary>True si el producto tiene precio de mayoreo configurado (mayor a 0).</summary>
        public bool TieneMayoreo => PrecioMayoreo.HasValue && PrecioMayoreo.Value > 0;

        /// <summary>Alterna entre precio normal y mayoreo si el producto tiene precio de mayoreo configurado.</summary>
        public void AplicarMayoreo(bool activar)
        {
            // Asking for wholesale without a price (null or 0) keeps the normal price and leaves
            // Mayoreo false.
            Mayoreo = activar && TieneMayoreo;
            // Overwrites PrecioUnitario either way, so a promotional or hand-set price is lost.
            // Descuento is not recomputed, so a percentage follows the new price only after
            // RecalcularDescuento.
            PrecioUnitario = Mayoreo ? PrecioMayoreo.Value : PrecioNormal;
        }

        /// <summary>Importe bruto sin descuento (lo que cuesta la línea antes del descuento).</summary>
        public decimal ImporteBruto => decimal.Round(PrecioUnitario * Cantidad, 2, System.MidpointRounding.AwayFromZero);
        /// <summary>Importe final de la línea (bruto − descuento, nunca negativo).</summary>
        public decimal Importe
        {
            get
            {
                // A Descuento above the gross, for example left over after a price change, yields
                // 0 instead of a negative line.
                var neto = ImporteBruto - Descuento;
                return neto < 0 ? 0 : neto;
            }
        }
    }
}
