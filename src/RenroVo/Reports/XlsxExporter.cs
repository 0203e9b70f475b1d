/*
 * Builds a one-sheet .xlsx workbook from either a sales report or a product list. Each exporter
 * appends rows to a SheetData through small cell builders (T for text, N for numbers, F for dates)
 * and then hands the rows to Guardar, which writes the workbook, a fixed stylesheet and the sheet.
 * Style numbers on cells are indices into the four CellFormats that Estilos creates, so the
 * constants and that list must keep the same order. Cells carry no column reference and are placed
 * left to right, which is why a null cell becomes an empty one that still holds its column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.Reports
{
    /// <summary>
    /// Exportación a Excel (.xlsx) con las mismas columnas que CsvExporter. Los importes van
    /// como números con el símbolo de moneda y las fechas como fechas de Excel.
    /// </summary>
    public static class XlsxExporter
    {
        // Índices de CellFormats en Estilos().
        private const uint Normal = 0, Negrita = 1, Moneda = 2, Fecha = 3;

        public static void ExportarReporteVentas(ReporteVentas rep, string moneda, string ruta)
        {
            var datos = new SheetData();
            // The sections run top to bottom: title, date range, totals, the list of sales and the
            // best sellers, separated by empty rows.
            Fila(datos, T("Reporte de ventas", Negrita));
            Fila(datos, T("Desde"), F(rep.Desde));
            Fila(datos, T("Hasta"), F(rep.Hasta));
            // A call with no cells adds an empty separator row.
            Fila(datos);
            // The sale count keeps the Normal style, so it shows in Excel's general number format.
            Fila(datos, T("Número de ventas"), N(rep.NumeroVentas));
            Fila(datos, T("Total vendido"), N(rep.TotalVendido, Moneda));
            Fila(datos, T("Total descuentos"), N(rep.TotalDescuentos, Moneda));
            Fila(datos, T("Efectivo"), N(rep.TotalEfectivo, Moneda));
            Fila(datos, T("Tarjeta"), N(rep.TotalTarjeta, Moneda));
            Fila(datos, T("Transferencia"), N(rep.TotalTransferencia, Moneda));
            Fila(datos, T("Utilidad estimada"), N(rep.UtilidadEstimada, Moneda));
            Fila(datos);
            Encabezado(datos, "Folio", "Fecha", "Cajero", "Conceptos (cantidad x descripción; precio unitario = importe de línea)", "Descuento", "Total", "Estado");
            foreach (VentaResumen v in rep.Ventas)
                Fila(datos, T(v.Folio), F(v.Fecha), T(v.UsuarioNombre), T(v.Conceptos), N(v.Descuento, Moneda), N(v.Total, Moneda), T(v.Estado));
            Fila(datos);
            Fila(datos, T("Productos más vendidos", Negrita));
            Encabezado(datos, "Producto", "Cantidad", "Importe", "Utilidad estimada");
            foreach (ProductoVendido p in rep.MasVendidos)
                Fila(datos, T(p.Nombre), N(p.CantidadVendida), N(p.ImporteTotal, Moneda), N(p.UtilidadEstimada, Moneda));
            Guardar(ruta, "Ventas", datos, moneda);
        }

        public static void ExportarInventario(List<Producto> productos, string negocio, string moneda, string ruta)
        {
            // A null list still writes the headers and a totals row with zeros.
            if (productos == null) productos = new List<Producto>();
            var datos = new SheetData();
            Fila(datos, T(string.IsNullOrEmpty(negocio) ? "Inventario" : "Inventario - " + negocio, Negrita));
            Fila(datos);
            Encabezado(datos, "Código de barras", "Clave", "Nombre", "Categoría", "Unidad", "Existencia", "Stock mínimo", "Costo", "Precio venta", "Precio mayoreo", "Valor inventario", "Activo");
            decimal totalExistencias = 0m, totalValor = 0m;
            foreach (Producto p in productos)
            {
                // Valorizado a costo, como en el CSV.
                decimal valor = p.Existencia * p.Costo;
                // The two totals add up across every product. For example, 2 units at a cost of 50
                // and 3 units at 10 give values of 100 and 30, so the row shows an existence of 5
                // and a value of 130.
                totalExistencias += p.Existencia;
                totalValor += valor;
                Fila(datos, T(p.CodigoBarras), T(p.Clave), T(p.Nombre), T(p.CategoriaNombre), T(p.Unidad),
                    N(p.Existencia), N(p.StockMinimo), N(p.Costo, Moneda), N(p.PrecioVenta, Moneda),
                    p.PrecioMayoreo.HasValue ? N(p.PrecioMayoreo.Value, Moneda) : null,
                    N(valor, Moneda), T(p.Activo ? "Sí" : "No"));
            }
            // The totals row has 12 cells, so the sums fall under Existencia (the 6th column) and
            // Valor inventario (the 11th).
            Fila(datos, T("TOTALES", Negrita), null, null, null, null, N(totalExistencias), null, null, null, null, N(totalValor, Moneda), null);
            Guardar(ruta, "Inventario", datos, moneda);
        }

        private static void Guardar(string ruta, string nombreHoja, SheetData datos, string moneda)
        {
            // The package is written out when the document is disposed at the end of the using
            // block.
            using (var doc = SpreadsheetDocument.Create(ruta, SpreadsheetDocumentType.Workbook))
            {
                var libro = doc.AddWorkbookPart();
                libro.Workbook = new Workbook();
                // A null or empty currency falls back to "$".
                libro.AddNewPart<WorkbookStylesPart>().Stylesheet = Estilos(string.IsNullOrEmpty(moneda) ? "$" : moneda);
                var hoja = libro.AddNewPart<WorksheetPart>();
                // One width of 18 covers columns 1 through 12, enough for the 12 inventory
                // columns.
                hoja.Worksheet = new Worksheet(new Columns(new Column { Min = 1, Max = 12, Width = 18, CustomWidth = true }), datos);
                libro.Workbook.AppendChild(new Sheets(new Sheet { Id = libro.GetIdOfPart(hoja), SheetId = 1, Name = nombreHoja }));
            }
        }

        private static Stylesheet Estilos(string moneda)
        {
            return new Stylesheet(
                new NumberingFormats(
                    new NumberingFormat { NumberFormatId = 164, FormatCode = "\"" + moneda.Replace("\"", "") + "\"#,##0.00" },
                    new NumberingFormat { NumberFormatId = 165, FormatCode = "dd/mm/yyyy hh:mm" }) { Count = 2 },
                new Fonts(
                    new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Calibri" })) { Count = 2 },
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2 },
                new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder())) { Count = 1 },
                new CellFormats(Xf(0, 0), Xf(0, 1), Xf(164, 0), Xf(165, 0)) { Count = 4 });
        }

        private static CellFormat Xf(uint formato, uint fuente)
        {
            // The apply flags are set only when the number format or font differs from the default
            // one.
            return new CellFormat { NumberFormatId = formato, FontId = fuente, FillId = 0, BorderId = 0, ApplyNumberFormat = formato != 0, ApplyFont = fuente != 0 };
        }

        // Una celda null queda vacía pero conserva su columna.
        private static void Fila(SheetData datos, params Cell[] celdas)
        {
            var fila = new Row();
            foreach (Cell c in celdas) fila.AppendChild(c ?? new Cell());
            datos.AppendChild(fila);
        }

        private static void Encabezado(SheetData datos, params string[] titulos)
        {
            var celdas = new Cell[titulos.Length];
            for (int i = 0; i < titulos.Length; i++) celdas[i] = T(titulos[i], Negrita);
            Fila(datos, celdas);
        }

        private static Cell T(string texto, uint estilo = Normal)
        {
            // Null text gives an empty cell that still keeps its column.
            if (texto == null) return new Cell();
            // Inline strings avoid a shared-string table. Preserve keeps leading and trailing
            // spaces in the text.
            return new Cell(new InlineString(new Text(texto) { Space = SpaceProcessingModeValues.Preserve })) { DataType = CellValues.InlineString, StyleIndex = estilo };
        }

        private static Cell N(decimal valor, uint estilo = Normal)
        {
            // The invariant culture always writes a dot as the decimal mark. For example, 1234.5m
            // becomes "1234.5" whatever the system locale is.
            return new Cell(new CellValue(valor.ToString(CultureInfo.InvariantCulture))) { StyleIndex = estilo };
        }

        private static Cell F(DateTime fecha)
        {
            // The OLE Automation value counts days, with the time of day as a fraction, so noon
            // adds .5. The "R" format writes the double so it reads back exactly.
            return new Cell(new CellValue(fecha.ToOADate().ToString("R", CultureInfo.InvariantCulture))) { StyleIndex = Fecha };
        }
    }
}
