using System;
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface ICompraRepository
    {
        /// <summary>
        /// Registra la compra. <paramref name="actualizarCosto"/> indica si también
        /// se actualiza el costo de los productos.
        /// </summary>
        Compra Registrar(Compra compra, bool actualizarCosto);

        Compra ObtenerPorId(int id);
        /// <summary>
        /// A null proveedorId means no supplier filter.
        /// </summary>
        List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId);
    }
}
