using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IProductoRepository
    {
        Producto ObtenerPorId(int id);
        Producto ObtenerPorCodigo(string codigoBarras);
        /// <summary>Busca por código SIN filtrar por activo.</summary>
        Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras);
        /// <summary>Busca por clave manual del producto.</summary>
        Producto ObtenerPorClave(string clave);
        List<Producto> Buscar(string termino, int limite);
        List<Producto> Listar(bool soloActivos);
        List<Producto> ListarBajoStock();
        /// <summary>
        /// idExcluir lets an edit check uniqueness while ignoring the product being edited.
        /// </summary>
        bool ExisteCodigo(string codigoBarras, int idExcluir);
        int Crear(Producto producto);
        void Actualizar(Producto producto);
        /// <summary>
        /// Igual que <see cref="Actualizar"/> pero también escribe la existencia.
        /// </summary>
        void ActualizarIncluyendoExistencia(Producto producto, int? usuarioId, string motivo, string referencia);
        void Eliminar(int id);
    }
}
