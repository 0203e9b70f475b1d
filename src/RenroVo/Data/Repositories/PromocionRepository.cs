/*
 * Reads and writes promotions, each tied to one product through an inner join that supplies the
 * product name, so a promotion whose product row is missing is not listed. Activa is stored as
 * 1/0, and desde/hasta are optional bounds of the validity window. ObtenerVigentePorProducto picks
 * the promotion that applies at the current time, and Eliminar removes rows outright.
 */
using Dapper;
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class PromocionRepository : RepositoryBase, IPromocionRepository
    {
        private const string SelectBase =
            "SELECT pr.id, pr.nombre, pr.producto_id, pr.precio_promo, pr.activa, pr.desde, pr.hasta, " +
            "p.nombre AS ProductoNombre FROM promociones pr JOIN productos p ON p.id = pr.producto_id ";

        public PromocionRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// With soloActivas false, inactive promotions are included. Results are sorted by
        /// promotion name.
        /// </summary>
        public List<Promocion> Listar(bool soloActivas)
        {
            string where = soloActivas ? "WHERE pr.activa = 1 " : "";
            using (var c = Open())
                return c.Query<Promocion>(SelectBase + where + "ORDER BY pr.nombre").AsList();
        }

        /// <summary>
        /// A promotion is in effect when it is active and now falls inside its window, with both
        /// ends inclusive and a null end left open. If several qualify, the one with the highest id
        /// wins. For example, desde null and hasta yesterday excludes it. Returns null when none is
        /// in effect.
        /// </summary>
        public Promocion ObtenerVigentePorProducto(int productoId)
        {
            var ahora = DateTime.Now;
            using (var c = Open())
                return c.QueryFirstOrDefault<Promocion>(
                    SelectBase +
                    "WHERE pr.producto_id = @productoId AND pr.activa = 1 " +
                    "AND (pr.desde IS NULL OR pr.desde <= @ahora) AND (pr.hasta IS NULL OR pr.hasta >= @ahora) " +
                    "ORDER BY pr.id DESC LIMIT 1", new { productoId, ahora });
        }

        /// <summary>
        /// Returns the new id via last_insert_rowid() on the same connection.
        /// </summary>
        public int Crear(Promocion promocion)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO promociones (nombre, producto_id, precio_promo, activa, desde, hasta) " +
                    "VALUES (@Nombre, @ProductoId, @PrecioPromo, @Activa, @Desde, @Hasta); SELECT last_insert_rowid();",
                    new { promocion.Nombre, promocion.ProductoId, promocion.PrecioPromo, Activa = promocion.Activa ? 1 : 0, promocion.Desde, promocion.Hasta });
        }

        /// <summary>
        /// Overwrites every field, including the product and the window bounds.
        /// </summary>
        public void Actualizar(Promocion promocion)
        {
            using (var c = Open())
                c.Execute("UPDATE promociones SET nombre = @Nombre, producto_id = @ProductoId, precio_promo = @PrecioPromo, " +
                          "activa = @Activa, desde = @Desde, hasta = @Hasta WHERE id = @Id",
                          new { promocion.Nombre, promocion.ProductoId, promocion.PrecioPromo, Activa = promocion.Activa ? 1 : 0, promocion.Desde, promocion.Hasta, promocion.Id });
        }

        /// <summary>
        /// A physical delete: unlike products and suppliers, the row is removed rather than
        /// deactivated.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("DELETE FROM promociones WHERE id = @id", new { id });
        }
    }
}
