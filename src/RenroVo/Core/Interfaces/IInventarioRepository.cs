/*
 * Applies an inventory movement and returns the resulting stock. Movements can be listed per
 * product, or by date range with an optional product, a type and a row limit.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IInventarioRepository
    {
        /// <summary>Devuelve la existencia resultante del producto después del movimiento.</summary>
        decimal AplicarMovimiento(InventarioMovimiento movimiento);
        List<InventarioMovimiento> ListarPorProducto(int productoId, int limite);
        List<InventarioMovimiento> Listar(DateTime desde, DateTime hasta, int? productoId, string tipo, int limite);
    }
}
