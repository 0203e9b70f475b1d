/*
 * Runs a full sale through the sale window on the UI thread and checks that the ticket is printed
 * as a file. Print output is sent to a temporary folder through environment variables. The payment
 * window is answered by a handler registered beforehand. The product is added the way a barcode
 * reader would add it, by typing the code and pressing Enter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RenroVo.Core.Models;
using RenroVo.UI.Forms;
using Xunit;

namespace RenroVo.Tests
{
    public class VentaTests
    {
        [Fact]
        public void UnaVentaEnLaPantallaDeVentaImprimeSuTicketEnLaImpresora() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            Ayudantes.Vendedor(s);
            var p = Ayudantes.Producto(s, "601", 85m, 10m, "pieza");
            var carpeta = Ayudantes.CarpetaTemporal();
            Environment.SetEnvironmentVariable("RENROVO_IMPRESION_DIR", carpeta);
            // Puts the stubs/cups folder first on PATH, with a ':' separator, so that commands in
            // it are found before any others.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Ayudantes.Raiz(), "stubs", "cups") + ":" + Environment.GetEnvironmentVariable("PATH"));
            s.Config.Guardar(ConfigKeys.TicketImpresora, "ticket");
            using (var pantalla = new Pantalla())
            {
                pantalla.Cuando<CobroForm>(f =>
                {
                    // Types 100 into the first text box of the payment window before accepting.
                    Pantalla.Todos(f).OfType<TextBox>().First().Text = "100";
                    Pantalla.Boton(f, "Aceptar").PerformClick();
                });
                pantalla.Mostrar(new VentaForm(s), f =>
                {
                    // El lector de código escribe el código y Enter.
                    var busqueda = (TextBox)typeof(VentaForm).GetField("_txtBusqueda", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    busqueda.Text = p.CodigoBarras;
                    // The search box is a private field reached by reflection, and OnKeyDown is
                    // invoked by reflection because it is protected.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(busqueda, new object[] { new KeyEventArgs(Keys.Return) });
                    Pantalla.Todos(f).OfType<Button>().First(b => b.Text.Contains("FINALIZAR VENTA")).PerformClick();
                    f.Close();
                });
                // Paying 100 for one piece at 85 leaves 15 of change.
                Assert.StartsWith("Venta registrada. Cambio: " + UiTheme.Money(15m), pantalla.Mensajes.Single());
            }
            var ticket = File.ReadAllBytes(Directory.GetFiles(carpeta, "ticket-*.bin").Single());
            Assert.Contains("Producto 601", Encoding.ASCII.GetString(ticket));
            // Exactly one ticket file is expected, and stock drops from 10 to 9.
            Assert.Equal(9m, s.Productos.ObtenerPorId(p.Id).Existencia);
        });
    }
}
