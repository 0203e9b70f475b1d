/*
 * Checks TicketBuilder output for a fixed one-line sale, both as a text preview and as printer
 * bytes. The preview is split into lines and measured against the column count for each paper
 * width. The byte output is searched for the folio, the cut sequence and the drawer pulse.
 * Contiene does a plain sliding-window search over the byte array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenroVo.Core.Dtos;
using RenroVo.Printing;
using Xunit;

namespace RenroVo.Tests
{
    public class TicketBuilderTests
    {
        private static TicketData Venta(int ancho, bool cajon) => new TicketData
        {
            NegocioNombre = "Carnicería La Prueba", AnchoMm = ancho, Folio = "V000001", Fecha = new DateTime(2026, 5, 1, 10, 30, 0),
            Cajero = "Ana", Subtotal = 250m, Total = 250m, Recibido = 300m, Cambio = 50m, AbrirCajon = cajon,
            Lineas = { new TicketLinea { Nombre = "Bistec de res", Cantidad = 1.25m, PrecioUnitario = 200m, Importe = 250m } },
            Pagos = { new TicketPago { Metodo = "efectivo", Monto = 300m } }
        };

        /// <summary>
        /// Tries every start position from 0 to datos.Length − patron.Length and compares a slice
        /// of patron's length at each one.
        /// </summary>
        private static bool Contiene(byte[] datos, byte[] patron) =>
            Enumerable.Range(0, datos.Length - patron.Length + 1).Any(i => datos.Skip(i).Take(patron.Length).SequenceEqual(patron));

        [Theory]
        [InlineData(58, 32)]
        [InlineData(80, 48)]
        public void TicketDeVentaRespetaElAnchoYLlevaTotalesPagosYCorte(int mm, int columnas)
        {
            var d = Venta(mm, false);
            var vista = TicketBuilder.BuildPreview(d).Replace("\r", "").Split('\n');
            Assert.True(vista.All(l => l.Length <= columnas));
            Assert.Contains(vista, l => l.Length == columnas);
            Assert.Contains(vista, l => l.Contains("TOTAL") && l.Contains("250.00"));
            Assert.Contains(vista, l => l.Contains("300.00"));
            Assert.Contains(vista, l => l.Contains("50.00"));

            var bytes = TicketBuilder.BuildBytes(d);
            Assert.True(Contiene(bytes, Encoding.ASCII.GetBytes("V000001")));
            // The cut sequence must be present, and with AbrirCajon false the drawer pulse prefix
            // must not appear anywhere.
            var corte = new byte[] { 0x1D, 0x56, 0x42, 0x00 };
            Assert.True(Contiene(bytes, corte));
            Assert.False(Contiene(bytes, new byte[] { 0x1B, 0x70, 0x00 }));
        }

        [Fact]
        public void ElCajonSoloAbreCuandoSePide()
        {
            var bytes = TicketBuilder.BuildBytes(Venta(80, true));
            var pulso = new byte[] { 0x1B, 0x70, 0x00, 25, 250 };
            // With AbrirCajon true, the pulse must be the last five bytes of the output.
            Assert.Equal(pulso, bytes.Skip(bytes.Length - pulso.Length).ToArray());
        }

        [Fact]
        public void ElEstadoDeCuentaEligeLaTablaDeAcentosAntesDelTexto()
        {
            var bytes = TicketBuilder.BuildEstadoCuentaBytes(new EstadoCuenta { ClienteNombre = "Doña Peña", Saldo = 85m }, "Carnicería", 80);
            // The first 'C' byte marks where the business name starts, and the table selection
            // sequence that the test name refers to must appear before it.
            var texto = Array.IndexOf(bytes, (byte)'C');
            Assert.True(Contiene(bytes.Take(texto).ToArray(), new byte[] { 0x1B, 0x74, 0x13 }));
        }
    }
}
