namespace RenroVo.Core.Dtos
{
    /// <summary>
    /// Desglose calculado del total de una venta.
    /// </summary>
    public class TotalesVenta
    {
        /// <summary>
        /// Values arrive already computed. This type enforces nothing, so whoever fills it keeps
        /// Total consistent.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
    }
}
