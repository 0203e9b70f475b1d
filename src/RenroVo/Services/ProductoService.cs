/*
 * Manages the product and category catalog and stock adjustments on top of the repositories, and
 * turns scanner input, including scale labels, into a product and quantity. Create, update and
 * import pass products through Normalizar and Validar. A barcode that belongs to an inactive
 * product revives that product instead of adding a row. The CSV import reuses CrearCategoria and
 * Crear per row and collects per-row failures in a ResultadoImport rather than stopping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RenroVo.Core;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Services
{
    public class ProductoService
    {
        private readonly IProductoRepository _productos;
        private readonly ICategoriaRepository _categorias;
        private readonly IInventarioRepository _inventario;
        /// <summary>
        /// May be null; LeerBalanzaConfig is its only reader and falls back to default settings in
        /// that case.
        /// </summary>
        private readonly ConfiguracionService _config;

        public ProductoService(IProductoRepository productos, ICategoriaRepository categorias,
            IInventarioRepository inventario, ConfiguracionService config)
        {
            _productos = productos;
            _categorias = categorias;
            _inventario = inventario;
            _config = config;
        }

        // --- Categorías ---
        public List<Categoria> ListarCategorias(bool soloActivas = true)
        {
            return _categorias.Listar(soloActivas);
        }

        /// <summary>
        /// The name is trimmed before the lookup, which includes inactive categories. An active
        /// match is refused as a duplicate, while an inactive one is reactivated under the trimmed
        /// name and its existing id is returned, so no second row is created.
        /// </summary>
        public int CrearCategoria(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) throw new ArgumentException("El nombre de la categoría es obligatorio.");
            nombre = nombre.Trim();
            var existente = _categorias.ObtenerPorNombreIncluyendoInactivas(nombre);
            if (existente != null)
            {
                if (existente.Activo) throw new ArgumentException("Ya existe una categoría con ese nombre.");
                existente.Activo = true;
                existente.Nombre = nombre;
                _categorias.Actualizar(existente);
                return existente.Id;
            }
            return _categorias.Crear(new Categoria { Nombre = nombre, Activo = true });
        }

        public void ActualizarCategoria(Categoria c)
        {
            _categorias.Actualizar(c);
        }

        public void EliminarCategoria(int id)
        {
            _categorias.Eliminar(id);
        }

        // --- Productos ---
        public List<Producto> Listar(bool soloActivos = true)
        {
            return _productos.Listar(soloActivos);
        }

        public List<Producto> Buscar(string termino, int limite = 50)
        {
            return _productos.Buscar(termino, limite);
        }

        public List<Producto> ListarBajoStock()
        {
            return _productos.ListarBajoStock();
        }

        public Producto ObtenerPorId(int id)
        {
            return _productos.ObtenerPorId(id);
        }

        public Producto BuscarParaVenta(string codigoOClave)
        {
            // Barcode wins over key: the trimmed input is tried as a barcode first and only then
            // as a key, and blank input returns null without querying.
            if (string.IsNullOrWhiteSpace(codigoOClave)) return null;
            codigoOClave = codigoOClave.Trim();
            return _productos.ObtenerPorCodigo(codigoOClave)
                ?? _productos.ObtenerPorClave(codigoOClave);
        }

        public BalanzaConfig LeerBalanzaConfig()
        {
            var c = new BalanzaConfig
            {
                Activa = _config != null && _config.GetBool("balanza.activa", false),
                Tipo = _config == null ? "peso" : _config.Get("balanza.tipo", "peso"),
                Divisor = _config == null ? 1000m : _config.GetDecimal("balanza.divisor", 1000m),
            };
            // Prefixes may be separated by commas, semicolons or spaces, and empty pieces are
            // dropped, so "20; 21,,22" gives 20, 21 and 22. With no configuration the list stays
            // empty, since the default string is used only when configuration exists.
            var pref = _config == null ? "" : _config.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29");
            foreach (var p in pref.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                c.Prefijos.Add(p.Trim());
            return c;
        }

        public EscaneoResultado InterpretarEscaneo(string codigo)
        {
            var res = new EscaneoResultado();
            if (string.IsNullOrWhiteSpace(codigo)) return res;
            codigo = codigo.Trim();
            var cfg = LeerBalanzaConfig();
            string clave; decimal dato;
            if (BalanzaParser.TryParse(codigo, cfg, out clave, out dato))
            {
                // The second lookup strips leading zeros, so a key "00123" read from a label also
                // finds a product stored as "123".
                var p = _productos.ObtenerPorClave(clave)
                        ?? _productos.ObtenerPorClave(clave.TrimStart('0'));
                if (p != null)
                {
                    res.Producto = p;
                    res.EsBalanza = true;
                    // In price mode the label value becomes a quantity by dividing it by the sale
                    // price and rounding to three decimals with Math.Round's default banker's
                    // rounding: 45.50 at a price of 91 gives 0.5. A product with no positive price
                    // gets quantity 1. In any other mode the label value is the quantity itself.
                    if (string.Equals(cfg.Tipo, "precio", StringComparison.OrdinalIgnoreCase))
                        res.Cantidad = p.PrecioVenta > 0 ? Math.Round(dato / p.PrecioVenta, 3) : 1m;
                    else
                        res.Cantidad = dato;
                    return res;
                }
            }
            // Reached when the code is not a scale label or its key matches no product. The whole
            // code is then looked up as a normal barcode or key, and EsBalanza is not set.
            res.Producto = BuscarParaVenta(codigo);
            return res;
        }

        public void Validar(Producto p)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El nombre del producto es obligatorio.");
            if (p.PrecioVenta < 0 || p.Costo < 0) throw new ArgumentException("Los precios no pueden ser negativos.");
            if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value < 0)
                throw new ArgumentException("El precio de mayoreo no puede ser negativo.");
            if (p.Existencia < 0) throw new ArgumentException("La existencia no puede ser negativa.");
            if (p.StockMinimo < 0) throw new ArgumentException("El stock mínimo no puede ser negativo.");
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras))
            {
                // Barcodes must be unique across active and inactive products. A match is allowed
                // only when it is the same product by Id, which lets updates and reactivations
                // pass. The message tells an active owner apart from an inactive one that could be
                // reactivated.
                var productoConCodigo = _productos.ObtenerPorCodigoIncluyendoInactivos(p.CodigoBarras.Trim());
                if (productoConCodigo != null && productoConCodigo.Id != p.Id)
                    throw new ArgumentException(productoConCodigo.Activo
                        ? "Ya existe un producto con ese código de barras: «" + productoConCodigo.Nombre + "»."
                        : "Ese código de barras pertenece al producto «" + productoConCodigo.Nombre
                          + "», que fue eliminado. Puede reactivarlo desde el alta de productos o capture otro código.");
            }
        }

        public Producto BuscarEliminadoPorCodigo(string codigoBarras)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return null;
            var productoConCodigo = _productos.ObtenerPorCodigoIncluyendoInactivos(codigoBarras.Trim());
            return productoConCodigo != null && !productoConCodigo.Activo ? productoConCodigo : null;
        }

        public int Crear(Producto p, int? usuarioId = null)
        {
            if (p == null) throw new ArgumentNullException("p");
            Normalizar(p);
            var inactivo = string.IsNullOrWhiteSpace(p.CodigoBarras)
                ? null : _productos.ObtenerPorCodigoIncluyendoInactivos(p.CodigoBarras);
            // An inactive product with the same barcode is revived in place. It takes that
            // product's Id, so Validar's uniqueness check passes, and the stock-aware update
            // records a reactivation reason and the barcode. A barcode held by an active product
            // fails in Validar instead.
            if (inactivo != null && !inactivo.Activo)
            {
                p.Id = inactivo.Id;
                p.Activo = true;
                Validar(p);
                _productos.ActualizarIncluyendoExistencia(p, usuarioId, "Reactivación de producto", p.CodigoBarras);
                return p.Id;
            }
            Validar(p);
            p.Activo = true;
            return _productos.Crear(p);
        }

        public void Actualizar(Producto p)
        {
            if (p == null) throw new ArgumentNullException("p");
            Normalizar(p);
            Validar(p);
            _productos.Actualizar(p);
        }

        public void Eliminar(int id)
        {
            _productos.Eliminar(id);
        }

        /// <summary>
        /// A blank barcode and key become null rather than empty strings, and a null or empty unit
        /// becomes pieza; a whitespace-only unit is kept as is.
        /// </summary>
        private static void Normalizar(Producto p)
        {
            p.Nombre = p.Nombre.Trim();
            p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
            p.Clave = string.IsNullOrWhiteSpace(p.Clave) ? null : p.Clave.Trim();
            if (string.IsNullOrEmpty(p.Unidad)) p.Unidad = "pieza";
        }

        /// <summary>Ajuste manual de inventario. Devuelve la nueva existencia.</summary>
        public decimal AjustarInventario(int productoId, decimal delta, string tipo, string motivo, int usuarioId)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new ArgumentException("El motivo del ajuste es obligatorio.");
            var p = _productos.ObtenerPorId(productoId);
            if (p == null) throw new ArgumentException("El producto no existe.");
            // Checked against the stock just read: with stock 5, a delta of -5 leaves 0 and is
            // allowed, while -7 would leave -2 and is refused.
            if (p.Existencia + delta < 0)
                throw new ArgumentException("La existencia resultante no puede ser negativa.");
            // An empty type is recorded as ajuste. The movement is stamped with local time, and
            // the repository applies it and returns the resulting stock.
            return _inventario.AplicarMovimiento(new InventarioMovimiento
            {
                ProductoId = productoId,
                Tipo = string.IsNullOrEmpty(tipo) ? "ajuste" : tipo,
                Cantidad = delta,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            });
        }

        public List<InventarioMovimiento> HistorialInventario(int productoId, int limite = 100)
        {
            return _inventario.ListarPorProducto(productoId, limite);
        }

        public List<InventarioMovimiento> Kardex(DateTime desde, DateTime hasta, int? productoId = null,
            string tipo = null, int limite = 2000)
        {
            // Both ends are widened to whole days: desde at any hour of day 3 and hasta on day 5
            // query from midnight of day 3 up to the last tick of day 5.
            return _inventario.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), productoId, tipo, limite);
        }

        /// <summary>
        /// Importa productos/precios desde un archivo CSV.
        /// Columnas: CodigoBarras,Nombre,PrecioVenta,Costo,Existencia,Categoria,Clave,PrecioMayoreo,StockMinimo
        /// (solo Nombre y PrecioVenta son requeridas).
        /// Coincide por código de barras; las filas sin código se crean como productos nuevos. Separador ; o ,
        /// </summary>
        public ResultadoImport ImportarProductos(string ruta, int? usuarioId = null)
        {
            var res = new ResultadoImport();
            var lineas = File.ReadAllLines(ruta);
            if (lineas.Length == 0) return res;
            // The separator is chosen from the first line only: any semicolon there makes every
            // row split on semicolons, otherwise rows split on commas.
            var sep = lineas[0].Contains(";") ? ';' : ',';

            // Built from active categories and matched case-insensitively; if two share a name,
            // the first listed keeps the entry. Names not found here go through CrearCategoria,
            // which may reactivate an inactive category, and the id is cached for later rows.
            var catIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _categorias.Listar(true))
                if (!catIndex.ContainsKey(c.Nombre)) catIndex[c.Nombre] = c.Id;

            var primeraCols = PartirCsv(lineas[0], sep);
            int inicio = 0;
            // The first line is a header when it has at least two columns and its third column,
            // after removing $ and spaces, does not parse as an invariant decimal. A one-column
            // first line is always treated as data.
            if (primeraCols.Length >= 2 && !decimal.TryParse(Limpia(Columna(primeraCols, 2)), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                inicio = 1; // hay encabezado

            for (int n = inicio; n < lineas.Length; n++)
            {
                var linea = (lineas[n] ?? "").Trim();
                if (linea.Length == 0) continue;
                try
                {
                    var cols = PartirCsv(linea, sep);
                    string codigo = Columna(cols, 0);
                    string nombre = Columna(cols, 1);
                    // Row numbers in messages are 1-based file lines, counting the header. A row
                    // without a name counts as an error without throwing.
                    if (string.IsNullOrWhiteSpace(nombre)) { res.Errores++; Mensaje(res, "Fila " + (n + 1) + ": sin nombre."); continue; }
                    decimal precio = ParseDecRequerido(Columna(cols, 2), "precio");
                    decimal? costo = ParseDecOpcional(Columna(cols, 3), "costo");
                    decimal? existencia = ParseDecOpcional(Columna(cols, 4), "existencia");
                    string catNombre = Columna(cols, 5);
                    string clave = Columna(cols, 6);
                    decimal? mayoreo = ParseDecOpcional(Columna(cols, 7), "precio mayoreo");
                    decimal? stockMin = ParseDecOpcional(Columna(cols, 8), "stock mínimo");

                    int? catId = null;
                    if (!string.IsNullOrWhiteSpace(catNombre))
                    {
                        catNombre = catNombre.Trim();
                        int cid;
                        if (!catIndex.TryGetValue(catNombre, out cid))
                        {
                            cid = CrearCategoria(catNombre);
                            catIndex[catNombre] = cid;
                        }
                        catId = cid;
                    }

                    // Only rows with a barcode can match an existing product, active or not; rows
                    // without one always create a new product.
                    var existente = string.IsNullOrWhiteSpace(codigo)
                        ? null
                        : _productos.ObtenerPorCodigoIncluyendoInactivos(codigo.Trim());

                    if (existente != null)
                    {
                        existente.Nombre = nombre.Trim();
                        existente.PrecioVenta = precio;
                        if (costo.HasValue) existente.Costo = costo.Value;
                        if (existencia.HasValue) existente.Existencia = existencia.Value;
                        if (catId.HasValue) existente.CategoriaId = catId;
                        if (!string.IsNullOrWhiteSpace(clave)) existente.Clave = clave.Trim();
                        // A wholesale price of 0 or less is cleared to null rather than stored,
                        // while an empty column leaves the current value untouched.
                        if (mayoreo.HasValue) existente.PrecioMayoreo = mayoreo.Value > 0 ? (decimal?)mayoreo.Value : null;
                        if (stockMin.HasValue) existente.StockMinimo = stockMin.Value;
                        // Matching an inactive product reactivates it, and the stock-aware update
                        // records the import reason and the file name without its directory.
                        existente.Activo = true;
                        Validar(existente);
                        Normalizar(existente);
                        _productos.ActualizarIncluyendoExistencia(existente, usuarioId, "Importación CSV",
                            Path.GetFileName(ruta));
                        res.Actualizados++;
                    }
                    else
                    {
                        // Missing optional numbers default to 0 for cost, stock and minimum stock,
                        // and the unit is set to pieza.
                        var p = new Producto
                        {
                            CodigoBarras = string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim(),
                            Clave = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim(),
                            Nombre = nombre.Trim(),
                            CategoriaId = catId,
                            PrecioVenta = precio,
                            Costo = costo ?? 0,
                            Existencia = existencia ?? 0,
                            PrecioMayoreo = (mayoreo.HasValue && mayoreo.Value > 0) ? (decimal?)mayoreo.Value : null,
                            StockMinimo = stockMin ?? 0,
                            Unidad = "pieza",
                        };
                        Crear(p, usuarioId);
                        res.Creados++;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including parse errors and validation, is counted and reported
                    // for that row only, and the loop continues. A category created earlier in the
                    // same row stays created.
                    res.Errores++;
                    Mensaje(res, "Fila " + (n + 1) + ": " + ex.Message);
                }
            }
            return res;
        }

        /// <summary>
        /// At most 15 messages are kept, while Errores keeps counting every failed row.
        /// </summary>
        private static void Mensaje(ResultadoImport r, string m)
        { if (r.Mensajes.Count < 15) r.Mensajes.Add(m); }

        private static string Columna(string[] cols, int i)
        {
            if (i < 0 || i >= cols.Length) return "";
            return cols[i].Trim();
        }

        private static string Limpia(string s)
        {
            return (s ?? "").Replace("$", "").Replace(" ", "").Trim();
        }

        private static decimal ParseDecRequerido(string s, string campo)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s)) throw new FormatException("El " + campo + " es obligatorio.");
            // Commas become dots before an invariant parse, so "12,50" reads as 12.50, but
            // "1,250.00" becomes "1.250.00" and is rejected as not a number.
            s = s.Replace(",", ".");
            decimal d;
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                throw new FormatException("El " + campo + " no es un número válido.");
            return d;
        }

        private static decimal? ParseDecOpcional(string s, string campo)
        {
            s = Limpia(s);
            // Blank means absent and gives null; anything else must parse, or the row fails with
            // the field named in the message.
            if (string.IsNullOrEmpty(s)) return null;
            return ParseDecRequerido(s, campo);
        }

        /// <summary>Parte una línea CSV respetando comillas dobles.</summary>
        private static string[] PartirCsv(string linea, char sep)
        {
            var cols = new List<string>();
            var sb = new StringBuilder();
            bool enComillas = false;
            foreach (var ch in linea)
            {
                // Each double quote only toggles quoting and is dropped, so separators inside
                // quotes stay in the value: with ';', a;"b;c";d gives a, b;c and d. A doubled
                // quote toggles twice and leaves nothing, and the result always has at least one
                // element.
                if (ch == '"') { enComillas = !enComillas; continue; }
                if (ch == sep && !enComillas) { cols.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(ch);
            }
            cols.Add(sb.ToString());
            return cols.ToArray();
        }
    }
}
