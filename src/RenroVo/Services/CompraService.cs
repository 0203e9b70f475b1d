using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    /// <summary>Entrada de mercancía: compra del día a día.</summary>
    public class CompraService
    {
        private readonly ICompraRepository _compras;

        public CompraService(ICompraRepository compras)
        {
            _compras = compras;
        }

        /// <summary>Guarda la compra con sus productos; el repositorio decide,
        /// según <paramref name="actualizarCosto"/>, si actualiza el costo de cada producto.</summary>
        public Compra RegistrarCompra(int? proveedorId, IList<CompraLinea> lineas, string? nota, bool actualizarCosto, int usuarioId)
        {
            // A null or empty list is rejected before anything is built, so the repository never
            // receives a purchase without lines.
            if (lineas == null || lineas.Count == 0)
                throw new ArgumentException("La compra no tiene productos.");

            decimal total = 0;
            var compra = new Compra
            {
                ProveedorId = proveedorId,
                UsuarioId = usuarioId,
                Nota = nota,
            };

            // Each line is checked inside the loop, so one bad line throws before Registrar and
            // nothing from this purchase is saved.
            foreach (var l in lineas)
            {
                if (l.Cantidad <= 0)
                    throw new ArgumentException($"La cantidad de '{l.Nombre}' debe ser mayor a cero.");
                if (l.CostoUnitario < 0)
                    throw new ArgumentException($"El costo de '{l.Nombre}' no puede ser negativo.");

                compra.Detalles.Add(new DetalleCompra
                {
                    ProductoId = l.ProductoId,
                    Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoUnitario,
                    Subtotal = l.Subtotal,
                });
                // The total is the sum of each line's Subtotal as given. It is not recomputed here
                // from Cantidad and CostoUnitario.
                total += l.Subtotal;
            }

            compra.Total = total;
            return _compras.Registrar(compra, actualizarCosto);
        }

        /// <summary>Busca una compra por su ID. Devuelve <c>null</c> si no existe.</summary>
        public Compra? ObtenerPorId(int id) => _compras.ObtenerPorId(id);

        /// <summary>Lista las compras en un rango de fechas, opcionalmente de un solo proveedor.</summary>
        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
            => _compras.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), proveedorId);
    }
}
