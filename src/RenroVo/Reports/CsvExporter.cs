using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.Reports
{
    /// <summary>
    /// Exportación a CSV (texto separado por comas, fácil de abrir en Excel).
    /// Se escribe en UTF-8 con BOM para que los acentos se lean correctamente en Excel.
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// Exporta el reporte de ventas: un renglón-resumen, la lista de ventas y
        /// los productos más vendidos.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string rutaArchivo)
        {
            // Text cells go through Campo and numbers through Num, so a value containing a comma
            // can never shift the columns.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Reporte de ventas");
            // The "/" and ":" in the format are replaced by the current culture's separators, so
            // the date goes through Campo in case that produces a comma.
            sb.AppendLine("Desde," + Campo(rep.Desde.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine("Hasta," + Campo(rep.Hasta.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine();
            sb.AppendLine("Número de ventas," + rep.NumeroVentas.ToString());
            sb.AppendLine("Total vendido," + Num(rep.TotalVendido, "0.00"));
            sb.AppendLine("Total descuentos," + Num(rep.TotalDescuentos, "0.00"));
            sb.AppendLine("Efectivo," + Num(rep.TotalEfectivo, "0.00"));
            sb.AppendLine("Tarjeta," + Num(rep.TotalTarjeta, "0.00"));
            sb.AppendLine("Transferencia," + Num(rep.TotalTransferencia, "0.00"));
            sb.AppendLine("Utilidad estimada," + Num(rep.UtilidadEstimada, "0.00"));
            sb.AppendLine();

            // Header literals are written unescaped, so they must not contain commas or quotes;
            // the semicolon inside the Conceptos header is deliberate for that reason.
            sb.AppendLine("Folio,Fecha,Cajero,Conceptos (cantidad x descripción; precio unitario = importe de línea),Descuento,Total,Estado");
            foreach (VentaResumen v in rep.Ventas)
            {
                sb.AppendLine(string.Join(",", new string[]
                {
                    Campo(v.Folio),
                    Campo(v.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Campo(v.UsuarioNombre),
                    Campo(v.Conceptos),
                    Num(v.Descuento, "0.00"),
                    Num(v.Total, "0.00"),
                    Campo(v.Estado)
                }));
            }

            sb.AppendLine();
            sb.AppendLine("Productos más vendidos");
            sb.AppendLine("Producto,Cantidad,Importe,Utilidad estimada");
            foreach (ProductoVendido p in rep.MasVendidos)
            {
                sb.AppendLine(string.Join(",", new string[]
                {
                    Campo(p.Nombre),
                    Num(p.CantidadVendida, "0.###"),
                    Num(p.ImporteTotal, "0.00"),
                    Num(p.UtilidadEstimada, "0.00")
                }));
            }

            Escribir(rutaArchivo, sb.ToString());
        }

        /// <summary>
        /// Exporta el inventario con su valorización: clave, categoría, existencia,
        /// costo, precio de venta y valor total en inventario.
        /// </summary>
        public static void ExportarInventario(List<Producto> productos, string rutaArchivo)
        {
            // A null list still produces a file with the header and a totals row of zeros.
            if (productos == null) productos = new List<Producto>();

            StringBuilder sb = new StringBuilder();
            // The header has 12 columns; every product row and the totals row must keep the same
            // 12 positions (Existencia at index 5, Valor inventario at index 10).
            sb.AppendLine("Código de barras,Clave,Nombre,Categoría,Unidad,Existencia,Stock mínimo,Costo,Precio venta,Precio mayoreo,Valor inventario,Activo");

            decimal totalExistencias = 0m, totalValor = 0m;
            foreach (Producto p in productos)
            {
                // Valuation is at cost, not sale price: 2.5 units at a cost of 120.00 gives
                // 300.00.
                decimal valor = p.Existencia * p.Costo;
                // Inactive products are included in both totals, and Existencia is added
                // regardless of Unidad.
                totalExistencias += p.Existencia;
                totalValor += valor;

                // A missing wholesale price becomes an empty cell, not zero, so it stays
                // distinguishable from a real 0.00.
                sb.AppendLine(string.Join(",", new string[]
                {
                    Campo(p.CodigoBarras),
                    Campo(p.Clave),
                    Campo(p.Nombre),
                    Campo(p.CategoriaNombre),
                    Campo(p.Unidad),
                    Num(p.Existencia, "0.###"),
                    Num(p.StockMinimo, "0.###"),
                    Num(p.Costo, "0.00"),
                    Num(p.PrecioVenta, "0.00"),
                    p.PrecioMayoreo.HasValue ? Num(p.PrecioMayoreo.Value, "0.00") : "",
                    Num(valor, "0.00"),
                    p.Activo ? "Sí" : "No"
                }));
            }

            // Renglón de totales
            sb.AppendLine(string.Join(",", new string[]
            {
                "TOTALES", "", "", "", "", Num(totalExistencias, "0.###"),
                "", "", "", "", Num(totalValor, "0.00"), ""
            }));

            Escribir(rutaArchivo, sb.ToString());
        }

        // Decimal numérico siempre con punto decimal: un CSV no usa cultura local.
        private static string Num(decimal v, string formato)
        {
            // None of the formats used add thousands separators, so the output never contains a
            // comma and never needs quoting.
            return v.ToString(formato, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Exporta una tabla genérica.
        /// </summary>
        public static void ExportarTabla(string titulo, IList<string> encabezados,
            IEnumerable<IList<string>> filas, string rutaArchivo)
        {
            StringBuilder sb = new StringBuilder();
            // With a null or empty title the file starts directly with the header row.
            if (!string.IsNullOrEmpty(titulo))
            {
                sb.AppendLine(Campo(titulo));
                sb.AppendLine();
            }

            List<string> celdasEncabezado = new List<string>();
            foreach (string h in encabezados) celdasEncabezado.Add(Campo(h));
            sb.AppendLine(string.Join(",", celdasEncabezado));

            // Row lengths are not checked against the header; each row is written with as many
            // cells as it has.
            foreach (IList<string> fila in filas)
            {
                List<string> celdas = new List<string>();
                foreach (string c in fila) celdas.Add(Campo(c));
                sb.AppendLine(string.Join(",", celdas));
            }

            Escribir(rutaArchivo, sb.ToString());
        }

        private static void Escribir(string ruta, string contenido)
        {
            // UTF-8 con BOM (true) para que Excel reconozca la codificación.
            File.WriteAllText(ruta, contenido, new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapa un campo para CSV: si contiene comas, comillas o saltos de
        /// línea, se encierra entre comillas dobles (y las comillas internas se duplican).
        /// </summary>
        private static string Campo(string valor)
        {
            // A null value is written as an empty cell, the same as an empty string.
            if (valor == null) return "";
            // "\r" is tested on its own as well, so a field with CRLF or a lone CR is also quoted.
            if (valor.Contains(",") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r"))
            {
                // Example: the value 5" cut becomes "5"" cut", wrapped in quotes with the inner
                // quote doubled.
                return "\"" + valor.Replace("\"", "\"\"") + "\"";
            }
            return valor;
        }
    }
}
