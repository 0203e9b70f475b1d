/*
 * Builds a one-sale sales report by hand and checks that ReporteService writes it as CSV, PDF and
 * XLSX. The service gets a sales repository and a configuration service, both built over the value
 * that Ayudantes.BaseNueva returns. The business name saved beforehand is expected in the PDF.
 * Each format is checked by reading the written file back: plain text for CSV, raw bytes for PDF,
 * and the first worksheet XML inside the XLSX package.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;
using RenroVo.Data.Repositories;
using RenroVo.Services;
using Xunit;

namespace RenroVo.Tests
{
    public class ReportesTests
    {
        [Fact]
        public void ElReporteDelDiaSeExportaACsvPdfYXlsx()
        {
            string ruta;
            var f = Ayudantes.BaseNueva(out ruta);
            var config = new ConfiguracionService(new ConfiguracionRepository(f));
            // Saved before ExportarPdf runs, because the PDF assert looks for this name in the
            // output bytes.
            config.Guardar(ConfigKeys.NegocioNombre, "Carniceria Prueba");
            var reportes = new ReporteService(new VentaRepository(f), config);
            var rep = new ReporteVentas
            {
                Desde = DateTime.Today, Hasta = DateTime.Today, NumeroVentas = 1, TotalVendido = 345.5m, TotalEfectivo = 345.5m,
                Ventas = { new VentaResumen { Id = 1, Folio = "V000001", Fecha = DateTime.Now, UsuarioNombre = "Ana", Total = 345.5m, Estado = "completada", Conceptos = "Bistec" } },
                MasVendidos = { new ProductoVendido { ProductoId = 1, Nombre = "Bistec", CantidadVendida = 1.5m, ImporteTotal = 345.5m } }
            };
            var dir = Ayudantes.CarpetaTemporal();

            reportes.ExportarCsv(rep, Path.Combine(dir, "r.csv"));
            var csv = File.ReadAllText(Path.Combine(dir, "r.csv"));
            Assert.Contains("V000001", csv);
            Assert.Contains("345.5", csv);

            reportes.ExportarPdf(rep, Path.Combine(dir, "r.pdf"));
            var pdf = File.ReadAllBytes(Path.Combine(dir, "r.pdf"));
            // The first four bytes must be the PDF header. The name check decodes the whole file
            // as ASCII, so it passes only if the name's bytes appear literally in it.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            Assert.Contains("Carniceria Prueba", Encoding.ASCII.GetString(pdf));

            reportes.ExportarExcel(rep, Path.Combine(dir, "r.xlsx"));
            using (var zip = ZipFile.OpenRead(Path.Combine(dir, "r.xlsx")))
            {
                // An XLSX file is a zip package, so the test opens the first entry under
                // xl/worksheets/ and reads its XML, where the folio and the amount must appear as
                // text.
                var hoja = zip.Entries.First(e => e.FullName.StartsWith("xl/worksheets/sheet"));
                string xml;
                using (var r = new StreamReader(hoja.Open())) xml = r.ReadToEnd();
                Assert.Contains("V000001", xml);
                Assert.Contains("345.5", xml);
            }
        }
    }
}
