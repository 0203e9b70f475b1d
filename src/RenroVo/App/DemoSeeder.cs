/*
 * Fills a database that has no products with demo settings, categories, products, suppliers,
 * customers, cutting records and one promotion, and draws a PNG card for each product. Sembrar
 * returns at once if the product listing is not empty, so calling it again adds nothing. Kg and
 * Pieza create weight and unit products; each picks a palette color and calls GenerarImagen, which
 * returns the saved path or null. SembrarDespiece turns parallel arrays of cuts and kilos into
 * outputs and records them, and it swallows errors so the rest of the seeding continues.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using RenroVo.Core.Models;
using RenroVo.Data;

namespace RenroVo.App
{
    /// <summary>Siembra datos demo y genera imágenes por producto con el tema de carnicería.</summary>
    public static class DemoSeeder
    {
        /// <summary>
        /// Eight colors. Products pick one by index modulo the array length, so an index of 9 would
        /// map to 1, the pink-meat tone.
        /// </summary>
        static readonly Color[] Paleta =
        {
            Color.FromArgb(178, 34, 52),   // rojo
            Color.FromArgb(214, 93, 79),   // rosa carne
            Color.FromArgb(231, 145, 86),  // naranja
            Color.FromArgb(150, 64, 88),   // vino
            Color.FromArgb(196, 110, 64),  // cobre
            Color.FromArgb(120, 54, 60),   // marrón
            Color.FromArgb(52, 73, 94),    // azul-gris
            Color.FromArgb(39, 174, 96),   // verde
        };

        public static void Sembrar(AppServices s)
        {
            // Only the product list is checked; if any product exists, no settings, suppliers or
            // customers are seeded either.
            if (s.Productos.Listar(true).Count > 0) return;

            // Saves all the business, ticket, scale and label settings in one call.
            s.Config.GuardarVarios(new Dictionary<string, string>
            {
                { "negocio.nombre", "CARNICERÍA DEMO" },
                { "negocio.sucursal", "Matriz" },
                { "negocio.direccion", "Av. Reforma 123, Centro" },
                { "negocio.telefono", "555-123-4567" },
                { "ticket.mensaje", "¡Gracias por su compra! Vuelva pronto." },
                { "balanza.activa", "1" },
                { "balanza.tipo", "peso" },
                { "balanza.divisor", "1000" },
                { "etiqueta.dias_caducidad", "3" },
            });

            // The category ids are kept so that each product below is created in its category.
            int resId = s.Productos.CrearCategoria("Res");
            int cerdoId = s.Productos.CrearCategoria("Cerdo");
            int polloId = s.Productos.CrearCategoria("Pollo");
            int embutidosId = s.Productos.CrearCategoria("Embutidos");
            int despieceId = s.Productos.CrearCategoria("Piezas para despiece");
            int otrosId = s.Productos.CrearCategoria("Otros");

            // RES (fresco por kg)
            int bistecRes = Kg(s, "101", "Bistec de res", resId, 145, 199, 185, 18, 5, 0, "🥩");
            int molidaRes = Kg(s, "102", "Molida de res", resId, 105, 149, 139, 22, 6, 0, "🥩");
            Kg(s, "103", "Milanesa de res", resId, 155, 215, 199, 12, 4, 1, "🥩");
            int costillaRes = Kg(s, "104", "Costilla de res", resId, 95, 139, null, 15, 5, 1, "🥩");
            int huesoRes = Kg(s, "105", "Hueso con tuétano", resId, 25, 45, null, 10, 3, 5, "🦴");

            // CERDO
            int bistecCerdo = Kg(s, "201", "Bistec de cerdo", cerdoId, 110, 159, 149, 16, 5, 2, "🥓");
            Kg(s, "202", "Chuleta ahumada", cerdoId, 120, 180, null, 14, 4, 2, "🥓");
            int molidaCerdo = Kg(s, "203", "Molida de cerdo", cerdoId, 85, 125, 115, 18, 5, 3, "🥩");
            int costillaCerdo = Kg(s, "204", "Costilla de cerdo", cerdoId, 105, 155, null, 12, 4, 3, "🥓");

            // POLLO
            Kg(s, "301", "Pechuga de pollo", polloId, 95, 139, 129, 20, 6, 4, "🍗");
            Kg(s, "302", "Pierna y muslo", polloId, 55, 85, 78, 25, 8, 4, "🍗");

            // EMBUTIDOS
            Kg(s, "401", "Chorizo", embutidosId, 90, 135, null, 8, 3, 5, "🌭");
            Kg(s, "402", "Longaniza", embutidosId, 85, 125, null, 7, 3, 5, "🌭");
            Kg(s, "403", "Tocino", embutidosId, 130, 189, null, 6, 2, 2, "🥓");

            // PIEZAS PARA DESPIECE (se destazan a sus cortes)
            int canal = Kg(s, "901", "Pierna de cerdo (canal)", despieceId, 95, 0, null, 40, 10, 6, "🐖");
            int pulpa = Kg(s, "902", "Pulpa de res (pieza)", despieceId, 130, 0, null, 30, 8, 6, "🐄");

            // PIEZAS Y ABARROTES (por unidad)
            Pieza(s, "7501234500019", "501", "Carbón 3 kg", otrosId, 55, 85, null, 20, 5, 7, "🔥");
            Pieza(s, "7501234500026", "502", "Salsa botanera 1L", otrosId, 22, 35, null, 24, 6, 7, "🌶");

            // PROVEEDORES
            int proSalazar = s.Proveedores.Crear(new Proveedor
            {
                Nombre = "Rastro y Empacadora del Valle", Contacto = "Ing. Salazar",
                Telefono = "555-987-6543", Direccion = "Carretera al Rastro km 4",
            });
            int proIbarra = s.Proveedores.Crear(new Proveedor
            {
                Nombre = "Carnes del Norte", Contacto = "Sra. Ibarra",
                Telefono = "555-321-7788", Direccion = "Bodega 12, Central de Abastos",
            });

            // CLIENTES y fiado
            s.Clientes.Crear(new Cliente { Nombre = "Cliente Mostrador", Telefono = "", LimiteCredito = 0m });
            s.Clientes.Crear(new Cliente { Nombre = "Taquería El Güero", Telefono = "555-222-1133", LimiteCredito = 8000m, Notas = "Paga los lunes" });
            s.Clientes.Crear(new Cliente { Nombre = "Fonda Doña Mati", Telefono = "555-333-2211", LimiteCredito = 5000m, Notas = "Pedido diario de molida y milanesa" });
            s.Clientes.Crear(new Cliente { Nombre = "María González", Telefono = "555-444-8890", LimiteCredito = 1500m });

            // Uses the first user the listing returns; the id stays 0 when there is none.
            int usuarioId = 0;
            foreach (var u in s.Usuarios.Listar(true))
            {
                usuarioId = u.Id;
                break;
            }

            // Compras / despieces de piezas a proveedores
            SembrarDespiece(s, canal, 20m, 1900m, proSalazar, "Canal del viernes", usuarioId,
                new[] { bistecCerdo, molidaCerdo, costillaCerdo }, new[] { 8m, 6m, 4.2m });
            SembrarDespiece(s, canal, 18m, 1710m, proIbarra, "Canal del martes", usuarioId,
                new[] { bistecCerdo, molidaCerdo, costillaCerdo }, new[] { 6.5m, 5m, 3m });
            SembrarDespiece(s, pulpa, 15m, 1950m, proSalazar, "Pulpa entera", usuarioId,
                new[] { bistecRes, molidaRes, costillaRes, huesoRes }, new[] { 5m, 4m, 3m, 1.5m });

            // Sets a promotion price of 179 for the beef steak, against its sale price of 199.
            s.Promociones.Crear(new Promocion { Nombre = "Bistec de res en oferta", ProductoId = bistecRes, PrecioPromo = 179m, Activa = true });
        }

        /// <summary>
        /// Same as Kg, but the product is stored with a barcode and the unit "pieza".
        /// </summary>
        static int Pieza(AppServices s, string codigo, string clave, string nombre, int categoria,
            decimal costo, decimal precio, decimal? mayoreo, decimal existencia, decimal minimo,
            int color, string icono)
        {
            return s.Productos.Crear(new Producto
            {
                CodigoBarras = codigo, Clave = clave, Nombre = nombre, CategoriaId = categoria,
                Costo = costo, PrecioVenta = precio, PrecioMayoreo = mayoreo, Existencia = existencia,
                StockMinimo = minimo, Unidad = "pieza", ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length], icono),
            });
        }

        static int Kg(AppServices s, string clave, string nombre, int categoria,
            decimal costo, decimal precio, decimal? mayoreo, decimal existencia, decimal minimo,
            int color, string icono)
        {
            return s.Productos.Crear(new Producto
            {
                Clave = clave, Nombre = nombre, CategoriaId = categoria, Costo = costo,
                PrecioVenta = precio, PrecioMayoreo = mayoreo, Existencia = existencia, StockMinimo = minimo,
                Unidad = "kg",
                ImagenPath = GenerarImagen(nombre, precio, Paleta[color % Paleta.Length], icono),
            });
        }

        /// <summary>
        /// Draws a 420×420 card: a 60-degree gradient from a lightened to a darkened version of the
        /// color, a translucent white disc behind the icon, then the name, and the price when it is
        /// positive.
        /// </summary>
        static string GenerarImagen(string nombre, decimal precio, Color color, string icono)
        {
            try
            {
                // The file name comes from Limpia, so two names that clean to the same string
                // write the same file.
                string ruta = Path.Combine(AppPaths.ImagenesDirectory, Limpia(nombre) + ".png");
                using (var bmp = new Bitmap(420, 420))
                using (var g = Graphics.FromImage(bmp))
                using (var centro = Center())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    using (var fondo = new LinearGradientBrush(new Rectangle(0, 0, 420, 420),
                        ControlPaint.Light(color, 0.2f), ControlPaint.Dark(color, 0.15f), 60f))
                        g.FillRectangle(fondo, 0, 0, 420, 420);
                    using (var disco = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                        g.FillEllipse(disco, 110, 60, 200, 200);
                    using (var fIcono = new Font("Segoe UI Emoji", 80))
                        g.DrawString(icono ?? "🥩", fIcono, Brushes.White,
                            new RectangleF(130, 70, 180, 180), centro);
                    using (var fNombre = new Font("Segoe UI", 26, FontStyle.Bold))
                        g.DrawString(nombre, fNombre, Brushes.White,
                            new RectangleF(20, 270, 380, 100), centro);
                    // The price is drawn with two decimals in the current culture's format, e.g.
                    // 199 as "$199.00".
                    if (precio > 0)
                    using (var fPrecio = new Font("Segoe UI", 30, FontStyle.Bold))
                        g.DrawString("$" + precio.ToString("N2"), fPrecio, Brushes.White,
                            new RectangleF(20, 360, 380, 50), centro);
                    bmp.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
                }
                // The returned path is stored as the product's image path.
                return ruta;
            }
            catch
            {
                // Any drawing or saving failure returns null, so the product is still created,
                // only without an image.
                return null;
            }
        }

        /// <summary>
        /// A new format is created on each call and disposed by the caller's using block.
        /// </summary>
        static StringFormat Center()
        {
            return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }

        /// <summary>
        /// Keeps letters and digits, accented ones included, and replaces everything else with '_':
        /// "Carbón 3 kg" becomes "Carbón_3_kg".
        /// </summary>
        static string Limpia(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        static void SembrarDespiece(AppServices s, int origen, decimal entran, decimal costo,
            int proveedor, string nota, int usuarioId, int[] cortes, decimal[] kilos)
        {
            // Any exception here is swallowed, so the remaining seeding still runs.
            try
            {
                var salidas = new List<DespieceSalida>();
                // The length of cortes drives the loop, so kilos needs at least as many entries;
                // cuts and weights are paired by position.
                for (int i = 0; i < cortes.Length; i++)
                    salidas.Add(new DespieceSalida { ProductoId = cortes[i], Cantidad = kilos[i] });
                // The source piece's id, weight and cost come first, then the outputs, the note,
                // the user and the supplier.
                s.Despieces.Registrar(origen, entran, costo, salidas, nota, usuarioId, proveedor);
            }
            catch
            {
            }
        }
    }
}
