/*
 * Reads and writes the productos table, left-joined to categorias so that each product carries its
 * category name even when it has none. Every read appends its WHERE and ORDER BY to the shared
 * SelectBase prefix. Barcode and clave lookups, search, and the low-stock list return only active
 * products, while ObtenerPorId and ObtenerPorCodigoIncluyendoInactivos also return inactive ones.
 * Writes store an empty unit as "pieza" and negative expiry days as 0. Plain Actualizar leaves
 * stock untouched, whereas ActualizarIncluyendoExistencia also sets the stock and records the
 * change as an adjustment movement in the same transaction.
 */
using Dapper;
using System;
using System.Collections.Generic;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class ProductoRepository : RepositoryBase, IProductoRepository
    {
        // SELECT base con JOIN a categorías (alias de columnas para el modelo C#)
        private const string SelectBase =
            "SELECT p.id, p.codigo_barras, p.clave, p.nombre, p.categoria_id, p.costo, p.precio_venta, " +
            "p.precio_mayoreo, p.existencia, p.stock_minimo, p.unidad, p.dias_caducidad, " +
            "p.imagen_path, p.activo, p.fecha_creacion, p.fecha_modificacion, " +
            "c.nombre AS CategoriaNombre " +
            "FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id ";

        public ProductoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Has no activo filter, so deactivated products are found too. Returns null when the id
        /// does not exist.
        /// </summary>
        public Producto ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.id = @id", new { id });
        }

        /// <summary>
        /// Only active products match. Returns null when none does.
        /// </summary>
        public Producto ObtenerPorCodigo(string codigoBarras)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.codigo_barras = @codigoBarras AND p.activo = 1", new { codigoBarras });
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace code without querying. Unlike
        /// ObtenerPorCodigo, it also matches deactivated products.
        /// </summary>
        public Producto ObtenerPorCodigoIncluyendoInactivos(string codigoBarras)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return null;
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.codigo_barras = @codigoBarras", new { codigoBarras });
        }

        /// <summary>
        /// Looks up by clave among active products only, returning null when none matches.
        /// </summary>
        public Producto ObtenerPorClave(string clave)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.clave = @clave AND p.activo = 1", new { clave });
        }

        /// <summary>
        /// Among active products, a product matches when the term equals the barcode or clave
        /// exactly, or appears anywhere in the name, barcode or clave. For example, "12" matches
        /// barcode "A120". Results are sorted by name and cut to limite. A null or empty term makes
        /// the pattern "%", which matches every active product with a non-null name, code or clave.
        /// </summary>
        public List<Producto> Buscar(string termino, int limite)
        {
            string like = "%" + termino + "%";
            using (var c = Open())
                return c.Query<Producto>(
                    SelectBase +
                    "WHERE p.activo = 1 AND (p.codigo_barras = @exacto OR p.clave = @exacto " +
                    "OR p.nombre LIKE @like OR p.codigo_barras LIKE @like OR p.clave LIKE @like) " +
                    "ORDER BY p.nombre LIMIT @limite",
                    new { exacto = termino, like, limite }).AsList();
        }

        /// <summary>
        /// With soloActivos false, deactivated products are included.
        /// </summary>
        public List<Producto> Listar(bool soloActivos)
        {
            string where = soloActivos ? "WHERE p.activo = 1 " : "";
            using (var c = Open())
                return c.Query<Producto>(SelectBase + where + "ORDER BY p.nombre").AsList();
        }

        /// <summary>
        /// Loads all active products and filters them in memory. Stock equal to the minimum counts
        /// as low: Existencia 5 with StockMinimo 5 is included.
        /// </summary>
        public List<Producto> ListarBajoStock()
        {
            using (var c = Open())
                return c.Query<Producto>(SelectBase + "WHERE p.activo = 1 ORDER BY p.nombre").AsList()
                        .FindAll(p => p.Existencia <= p.StockMinimo);
        }

        /// <summary>
        /// Returns false for a blank code without querying. The row with id idExcluir is skipped,
        /// so a product being edited is not reported as a duplicate of itself. Deactivated products
        /// still count.
        /// </summary>
        public bool ExisteCodigo(string codigoBarras, int idExcluir)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return false;
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM productos WHERE codigo_barras = @codigoBarras AND id <> @idExcluir",
                    new { codigoBarras, idExcluir }) > 0;
        }

        /// <summary>
        /// Both fecha_creacion and fecha_modificacion get the same timestamp. Returns the new row
        /// id via last_insert_rowid() on the same connection.
        /// </summary>
        public int Crear(Producto p)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO productos (codigo_barras, clave, nombre, categoria_id, costo, precio_venta, " +
                    "precio_mayoreo, existencia, stock_minimo, unidad, dias_caducidad, imagen_path, activo, fecha_creacion, fecha_modificacion) " +
                    "VALUES (@CodigoBarras, @Clave, @Nombre, @CategoriaId, @Costo, @PrecioVenta, @PrecioMayoreo, @Existencia, @StockMinimo, " +
                    "@Unidad, @DiasCaducidad, @ImagenPath, @Activo, @Fecha, @Fecha); SELECT last_insert_rowid();",
                    new
                    {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId,
                        p.Costo, p.PrecioVenta, p.PrecioMayoreo, p.Existencia, p.StockMinimo,
                        Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        DiasCaducidad = p.DiasCaducidad < 0 ? 0 : p.DiasCaducidad,
                        p.ImagenPath, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now
                    });
        }

        /// <summary>
        /// existencia and fecha_creacion are not in the SET list, so stock and creation date are
        /// kept while everything else, including activo, is overwritten.
        /// </summary>
        public void Actualizar(Producto p)
        {
            using (var c = Open())
                c.Execute(
                    "UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre, " +
                    "categoria_id = @CategoriaId, costo = @Costo, precio_venta = @PrecioVenta, precio_mayoreo = @PrecioMayoreo, " +
                    "stock_minimo = @StockMinimo, unidad = @Unidad, dias_caducidad = @DiasCaducidad, imagen_path = @ImagenPath, " +
                    "activo = @Activo, fecha_modificacion = @Fecha WHERE id = @Id",
                    new
                    {
                        p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId,
                        p.Costo, p.PrecioVenta, p.PrecioMayoreo, p.StockMinimo,
                        Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        DiasCaducidad = p.DiasCaducidad < 0 ? 0 : p.DiasCaducidad,
                        p.ImagenPath, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                    });
        }

        /// <summary>
        /// Reads the previous stock inside the transaction before overwriting it, so the logged
        /// difference matches what this update replaced. For example, a previous stock of 10 with
        /// p.Existencia 7 logs an 'ajuste' with cantidad -3 and existencia_resultante 7.
        /// </summary>
        public void ActualizarIncluyendoExistencia(Producto p, int? usuarioId, string motivo, string referencia)
        {
            using (var c = Open())
            {
                using (var tx = c.BeginTransaction())
                {
                    var anterior = c.ExecuteScalar<decimal>(
                        "SELECT existencia FROM productos WHERE id = @Id", new { p.Id }, tx);
                    c.Execute(
                        "UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre, " +
                        "categoria_id = @CategoriaId, costo = @Costo, precio_venta = @PrecioVenta, precio_mayoreo = @PrecioMayoreo, " +
                        "existencia = @Existencia, stock_minimo = @StockMinimo, unidad = @Unidad, dias_caducidad = @DiasCaducidad, " +
                        "imagen_path = @ImagenPath, activo = @Activo, fecha_modificacion = @Fecha WHERE id = @Id",
                        new
                        {
                            p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId,
                            p.Costo, p.PrecioVenta, p.PrecioMayoreo, p.Existencia, p.StockMinimo,
                            Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                            DiasCaducidad = p.DiasCaducidad < 0 ? 0 : p.DiasCaducidad,
                            p.ImagenPath, Activo = p.Activo ? 1 : 0, Fecha = DateTime.Now, p.Id
                        }, tx);
                    // El cambio de existencia queda registrado como movimiento de ajuste
                    var diferencia = p.Existencia - anterior;
                    // An unchanged stock writes no movement row.
                    if (diferencia != 0m)
                    {
                        // A blank motivo is replaced by a default text, and any other motivo is
                        // trimmed. referencia and usuarioId are stored as given.
                        c.Execute(
                            "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) " +
                            "VALUES (@ProductoId, 'ajuste', @Cantidad, @Existencia, @Motivo, @Referencia, @UsuarioId, @Fecha)",
                            new
                            {
                                ProductoId = p.Id, Cantidad = diferencia, p.Existencia,
                                Motivo = string.IsNullOrWhiteSpace(motivo) ? "Actualización de producto" : motivo.Trim(),
                                Referencia = referencia, UsuarioId = usuarioId, Fecha = DateTime.Now
                            }, tx);
                    }
                    // The product update and its movement are committed together.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Only activo and fecha_modificacion change. Note that ObtenerPorId and
        /// ObtenerPorCodigoIncluyendoInactivos still return the product afterwards.
        /// </summary>
        public void Eliminar(int id)
        {
            // Eliminación lógica: el producto deja de aparecer en catálogo y búsquedas, pero conserva su historial
            using (var c = Open())
                c.Execute("UPDATE productos SET activo = 0, fecha_modificacion = @f WHERE id = @id",
                    new { id, f = DateTime.Now });
        }
    }
}
