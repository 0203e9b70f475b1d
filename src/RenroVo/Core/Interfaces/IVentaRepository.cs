using System;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IVentaRepository
    {
        Venta Registrar(Venta venta);
        Venta ObtenerPorId(int id);
        /// <param name="cajaSesionDevolucionId">Caja a la que se asocia la devolución, o null.</param>
        DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId);
        /// <summary>
        /// topProductos caps how many entries MasVendidos holds.
        /// </summary>
        ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos);
        /// <summary>
        /// Resumen estratégico del negocio (página de Inicio). <paramref name="refMes"/>
        /// marca el mes calendario del que se calcula el comparativo vs el mes anterior.
        /// </summary>
        ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes);
        System.Collections.Generic.List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta);
    }
}
