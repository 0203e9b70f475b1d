using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IPromocionRepository
    {
        /// <summary>
        /// Lista las promociones. Si <paramref name="soloActivas"/> es true, sólo las activas.
        /// </summary>
        List<Promocion> Listar(bool soloActivas);

        /// <summary>
        /// Devuelve la promoción vigente del producto, o null si no tiene ninguna.
        /// </summary>
        Promocion ObtenerVigentePorProducto(int productoId);

        int Crear(Promocion promocion);
        void Actualizar(Promocion promocion);
        void Eliminar(int id);
    }
}
