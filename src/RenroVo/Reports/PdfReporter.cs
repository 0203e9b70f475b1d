using System;
using System.Collections.Generic;
using RenroVo.Core.Dtos;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenroVo.Reports
{
    /// <summary>
    /// Generación de reportes en PDF usando PDFsharp: no recibe las pantallas,
    /// recibe DTOs y entrega un .pdf.
    /// </summary>
    public static class PdfReporter
    {
        private const double Margen = 40.0;

        /// <summary>
        /// Genera un PDF con el resumen del reporte de ventas: totales del periodo,
        /// desglose por método de pago, y la tabla de ventas y más vendidos.
        /// </summary>
        public static void GenerarReporteVentas(ReporteVentas rep, string negocioNombre, string monedaSimbolo, string rutaArchivo)
        {
            // A null or empty symbol falls back to "$".
            string moneda = string.IsNullOrEmpty(monedaSimbolo) ? "$" : monedaSimbolo;

            PdfDocument doc = new PdfDocument();
            doc.Info.Title = "Reporte de ventas";
            doc.Info.Author = negocioNombre ?? "Mi Carnicería";

            PdfFontResolver.Registrar(); // PDFsharp 6 no trae fuentes: se instala una vez antes de dibujar.
            XFont fTitulo = new XFont("Arial", 16, XFontStyleEx.Bold);
            XFont fSub = new XFont("Arial", 11, XFontStyleEx.Bold);
            XFont fNormal = new XFont("Arial", 9, XFontStyleEx.Regular);
            XFont fNegrita = new XFont("Arial", 9, XFontStyleEx.Bold);

            PdfPage page = doc.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            // Example: a 595-pt wide page leaves 515 pt of drawable width.
            double ancho = page.Width.Point - 80; // márgenes laterales de 40 cada uno
            double y = Margen;

            // The closure replaces the captured page, gfx and y, so every later drawing call,
            // including those passing gfx to DibujarFila, lands on the new page. The old graphics
            // are disposed before the next page is opened.
            Action nuevaPagina = delegate
            {
                gfx.Dispose();
                page = doc.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                y = Margen;
            };
            // decide si caben 'alto' puntos más en la página actual
            Func<double, bool> cabe = delegate(double alto)
            {
                // This enforces the bottom margin: on an 842-pt tall page, content must end at or
                // before 842 - 40 = 802.
                return (y + alto) <= page.Height.Point - Margen;
            };

            // Encabezado
            gfx.DrawString(negocioNombre ?? "Mi Carnicería", fTitulo, XBrushes.Black,
                new XRect(Margen, y, ancho, 22), XStringFormats.TopLeft);
            // The header block is not checked against the page height, because it always starts at
            // the top of the first page.
            y += 24;
            gfx.DrawString("Reporte de ventas", fSub, XBrushes.Black,
                new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
            y += 18;
            gfx.DrawString("Del " + rep.Desde.ToString("dd/MM/yyyy HH:mm") + " al " + rep.Hasta.ToString("dd/MM/yyyy HH:mm"),
                fNormal, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopLeft);
            y += 22;

            // Resumen totales
            Action<string, string> linea = delegate(string etiqueta, string valor)
            {
                if (!cabe(14)) nuevaPagina();
                // The label is limited to the left 60% of the width; the value is right-aligned to
                // the right margin.
                gfx.DrawString(etiqueta, fNormal, XBrushes.Black, new XRect(Margen, y, ancho * 0.6, 14), XStringFormats.TopLeft);
                gfx.DrawString(valor, fNegrita, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopRight);
                y += 15;
            };
            linea("Número de ventas:", rep.NumeroVentas.ToString());
            // Unlike the CSV, "N2" uses the current culture, including its thousands and decimal
            // separators.
            linea("Total vendido:", moneda + rep.TotalVendido.ToString("N2"));
            linea("Total descuentos:", moneda + rep.TotalDescuentos.ToString("N2"));
            linea("Efectivo:", moneda + rep.TotalEfectivo.ToString("N2"));
            linea("Tarjeta:", moneda + rep.TotalTarjeta.ToString("N2"));
            linea("Transferencia:", moneda + rep.TotalTransferencia.ToString("N2"));
            linea("Utilidad estimada:", moneda + rep.UtilidadEstimada.ToString("N2"));
            y += 10;

            // Tabla de ventas
            if (!cabe(20)) nuevaPagina();
            gfx.DrawString("Detalle de ventas", fSub, XBrushes.Black,
                new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
            y += 18;

            // The fractions add up to 1.0 of the drawable width. Conceptos and Estado are not
            // columns here; the concepts are drawn as wrapped lines under each row.
            double[] anchos = { 0.20, 0.32, 0.22, 0.13, 0.13 };
            string[] cols = { "Folio", "Fecha", "Cajero", "Desc.", "Total" };
            DibujarFila(gfx, cols, anchos, ancho, ref y, fNegrita, true);

            foreach (VentaResumen v in rep.Ventas)
            {
                // The column header is repeated at the top of every page the table spills onto.
                if (!cabe(14)) { nuevaPagina(); DibujarFila(gfx, cols, anchos, ancho, ref y, fNegrita, true); }
                string[] celdas = {
                    v.Folio,
                    v.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    v.UsuarioNombre,
                    moneda + v.Descuento.ToString("N2"),
                    moneda + v.Total.ToString("N2")
                };
                DibujarFila(gfx, celdas, anchos, ancho, ref y, fNormal, false);

                // Conceptos de la venta (ticket); si no caben, siguen en una página
                // nueva con un renglón que indica el ticket que continúa.
                // The lines are all measured first: a page break disposes the gfx they measure with.
                foreach (string renglon in new List<string>(EnvolverConceptos(gfx,
                    string.IsNullOrEmpty(v.Conceptos) ? "Sin conceptos registrados" : v.Conceptos,
                    fNormal, ancho - 16)))
                {
                    // A page break in the middle of a ticket adds a bold line naming the folio, so
                    // its continued lines still identify the ticket.
                    if (!cabe(14))
                    {
                        nuevaPagina();
                        gfx.DrawString("Conceptos · continúa ticket " + v.Folio, fNegrita,
                            XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopLeft);
                        y += 16;
                    }
                    // x = 48 indents 8 pt past the margin; the width ancho - 16 must match the
                    // width given to EnvolverConceptos, otherwise the wrapped lines overflow.
                    gfx.DrawString(renglon, fNormal, XBrushes.Black,
                        new XRect(48, y, ancho - 16, 14), XStringFormats.TopLeft);
                    y += 14;
                }
                y += 6;
            }

            // Productos más vendidos
            y += 12;
            // The whole section, including its title, is left out when there are no best sellers.
            if (rep.MasVendidos.Count > 0)
            {
                if (!cabe(20)) nuevaPagina();
                gfx.DrawString("Productos más vendidos", fSub, XBrushes.Black,
                    new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
                y += 18;
                double[] anchosVendidos = { 0.50, 0.18, 0.16, 0.16 };
                string[] colsVendidos = { "Producto", "Cantidad", "Importe", "Utilidad" };
                DibujarFila(gfx, colsVendidos, anchosVendidos, ancho, ref y, fNegrita, true);
                foreach (ProductoVendido p in rep.MasVendidos)
                {
                    if (!cabe(14)) { nuevaPagina(); DibujarFila(gfx, colsVendidos, anchosVendidos, ancho, ref y, fNegrita, true); }
                    string[] celdas = { p.Nombre, p.CantidadVendida.ToString("0.###"), moneda + p.ImporteTotal.ToString("N2"), moneda + p.UtilidadEstimada.ToString("N2") };
                    DibujarFila(gfx, celdas, anchosVendidos, ancho, ref y, fNormal, false);
                }
            }

            // The last page's graphics are released before saving; earlier pages were released
            // inside nuevaPagina.
            gfx.Dispose();
            doc.Save(rutaArchivo);
            doc.Dispose();
        }

        /// <summary>
        /// Parte una cadena en renglones de hasta 'ancho' puntos, cortando en el
        /// último espacio que cabe (las palabras más largas que el ancho se cortan).
        /// Los saltos de línea explícitos del texto se respetan, también los vacíos.
        /// Usado para no dibujar conceptos de un ticket encimados al siguiente.
        /// </summary>
        private static IEnumerable<string> EnvolverConceptos(XGraphics graphics, string texto,
            XFont fuente, double ancho)
        {
            // CRLF and lone CR are both turned into LF so every line-ending style splits the same
            // way: "a\r\n\r\nb" gives "a", "", "b".
            string[] parrafos = (texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string parrafo in parrafos)
            {
                string restante = parrafo;
                if (restante.Length == 0)
                {
                    // An empty paragraph produces an empty line, so blank lines in the text are
                    // kept.
                    yield return "";
                    continue;
                }
                while (restante.Length > 0)
                {
                    // Búsqueda binaria del mayor prefijo que cabe en el ancho.
                    int lo = 1, hi = restante.Length, corte = 1;
                    // corte starts at 1, so even a first character wider than the width is taken
                    // on its own and the loop always advances. Each line costs about log2(n)
                    // measurements, around 7 for 100 characters.
                    while (lo <= hi)
                    {
                        int mid = lo + ((hi - lo) / 2);
                        if (graphics.MeasureString(restante.Substring(0, mid), fuente).Width <= ancho)
                        {
                            corte = mid;
                            lo = mid + 1;
                        }
                        else
                        {
                            hi = mid - 1;
                        }
                    }

                    // Corta en el último espacio del prefijo si lo hay.
                    if (corte < restante.Length)
                    {
                        // This searches backwards from corte - 1 over corte characters, which
                        // means positions 0 through corte - 1 of the prefix.
                        int espacio = restante.LastIndexOf(' ', corte - 1, corte);
                        // A space at index 0 is not used, since cutting there would give an empty
                        // line; the cut stays at the measured length instead. Example: if "res
                        // moli" fits, the cut moves to after "res ".
                        if (espacio > 0) corte = espacio + 1;
                    }

                    // The space kept by corte = espacio + 1 is trimmed here, and the next line's
                    // leading spaces are trimmed below.
                    yield return restante.Substring(0, corte).TrimEnd();
                    restante = restante.Substring(corte).TrimStart();
                }
            }
        }

        /// <summary>Dibuja una fila de tabla con anchos relativos. Avanza 'y'.</summary>
        private static void DibujarFila(XGraphics gfx, string[] celdas, double[] anchos, double ancho, ref double y, XFont fuente, bool encabezado)
        {
            double x = Margen;
            // The row height of 14 matches the cabe(14) checks made by callers before each row.
            double altoFila = 14;
            if (encabezado)
            {
                gfx.DrawRectangle(XBrushes.LightGray, Margen, y, ancho, altoFila);
            }
            // Any extra cells or extra widths are ignored.
            for (int i = 0; i < celdas.Length && i < anchos.Length; i++)
            {
                double anchoCelda = ancho * anchos[i];
                // The first column is left-aligned and the rest are right-aligned; each cell has 2
                // pt of padding on each side.
                XStringFormat fmt = (i == 0) ? XStringFormats.CenterLeft : XStringFormats.CenterRight;
                gfx.DrawString(celdas[i] ?? "", fuente, XBrushes.Black, new XRect(x + 2, y, anchoCelda - 4, altoFila), fmt);
                x += anchoCelda;
            }
            y += altoFila;
        }
    }
}
