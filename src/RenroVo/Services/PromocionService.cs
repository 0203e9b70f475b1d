/*
 * Validates promotions before handing them to the repository, and answers the current promotional
 * price of a product.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    public class PromocionService
    {
        private readonly IPromocionRepository _repo;

        public PromocionService(IPromocionRepository repo)
        { _repo = repo; }

        /// <summary>
        /// Unlike the supplier and product listings, the default here also returns inactive
        /// promotions.
        /// </summary>
        public List<Promocion> Listar(bool soloActivas = false)
        {
            return _repo.Listar(soloActivas);
        }

        /// <summary>
        /// Null means the repository found no current promotion for the product, and the repository
        /// decides which one counts as current. A promotion price of 0 is returned as 0, not null.
        /// </summary>
        public decimal? PrecioVigente(int productoId)
        {
            var p = _repo.ObtenerVigentePorProducto(productoId);
            return p == null ? (decimal?)null : p.PrecioPromo;
        }

        public int Crear(Promocion promocion)
        {
            Validar(promocion);
            return _repo.Crear(promocion);
        }

        public void Actualizar(Promocion promocion)
        {
            Validar(promocion);
            _repo.Actualizar(promocion);
        }

        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }

        private static void Validar(Promocion promocion)
        {
            if (promocion == null) throw new ArgumentNullException("promocion");
            if (string.IsNullOrWhiteSpace(promocion.Nombre))
                throw new ArgumentException("El nombre de la promoción es obligatorio.");
            if (promocion.ProductoId <= 0)
                throw new ArgumentException("Debe seleccionar un producto.");
            if (promocion.PrecioPromo < 0)
                throw new ArgumentException("El precio de promoción no puede ser negativo.");
            // Dates are compared only when both are set, and equal start and end dates pass. A
            // product id of 0 or less counts as no product chosen.
            if (promocion.Desde.HasValue && promocion.Hasta.HasValue && promocion.Desde.Value > promocion.Hasta.Value)
                throw new ArgumentException("La fecha inicial de la promoción no puede ser posterior a la fecha final.");
        }
    }
}
