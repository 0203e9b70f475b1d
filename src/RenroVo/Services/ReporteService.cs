/*
 * Builds sales reports and business summaries from the sales repository. It writes reports and
 * inventory lists to PDF, CSV or Excel, taking the business name and currency symbol from
 * configuration where a format uses them.
 */
using System;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;
using RenroVo.Reports;

namespace RenroVo.Services
{
    public class ReporteService
    {
        private readonly IVentaRepository _ventas;
        private readonly ConfiguracionService _config;

        public ReporteService(IVentaRepository ventas, ConfiguracionService config)
        {
            _ventas = ventas;
            _config = config;
        }

        public ReporteVentas VentasDelDia(DateTime dia, int topProductos = 20)
        {
            // Covers the whole calendar day from midnight to its last tick, whatever time dia
            // carries; VentasRango widens both ends the same way.
            return _ventas.GenerarReporte(dia.Date, dia.Date.AddDays(1).AddTicks(-1), topProductos);
        }

        public ReporteVentas VentasRango(DateTime desde, DateTime hasta, int topProductos = 20)
        {
            return _ventas.GenerarReporte(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), topProductos);
        }

        public ResumenNegocio ResumenNegocio(DateTime desde, DateTime hasta)
        {
            // Passes the end day at midnight as a third argument, in addition to the widened range
            // end.
            return _ventas.GenerarResumenNegocio(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), hasta.Date);
        }

        public void ExportarPdf(ReporteVentas rep, string rutaArchivo)
        {
            PdfReporter.GenerarReporteVentas(rep, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarCsv(ReporteVentas rep, string rutaArchivo)
        {
            // The CSV exports take no business name or currency symbol, unlike the PDF and Excel
            // ones.
            CsvExporter.ExportarReporteVentas(rep, rutaArchivo);
        }

        public void ExportarExcel(ReporteVentas rep, string rutaArchivo)
        {
            XlsxExporter.ExportarReporteVentas(rep, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarInventarioExcel(System.Collections.Generic.List<Core.Models.Producto> productos, string rutaArchivo)
        {
            XlsxExporter.ExportarInventario(productos, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarInventarioCsv(System.Collections.Generic.List<Core.Models.Producto> productos, string rutaArchivo)
        {
            CsvExporter.ExportarInventario(productos, rutaArchivo);
        }
    }
}
