/*
 * Summarises one cash-register session for the cash count: who opened it and when, the opening
 * float, sale totals by payment method, and cash added or taken out.
 */
namespace RenroVo.Core.Dtos
{
    public class ResumenCorte
    {
        public int CajaSesionId { get; set; }
        public string CajeroNombre { get; set; }
        public System.DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }

        public int NumeroVentas { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        /// <summary>
        /// Card and transfer totals are reported but do not enter EfectivoEsperado. For example,
        /// MontoInicial 500 + TotalEfectivo 1200 + TotalEntradas 100 − TotalSalidas 300 gives 1500.
        /// </summary>
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSalidas { get; set; }

        /// <summary>
        /// Efectivo que debería haber en caja = fondo inicial + efectivo de ventas + entradas - salidas
        /// </summary>
        public decimal EfectivoEsperado => MontoInicial + TotalEfectivo + TotalEntradas - TotalSalidas;
    }
}
