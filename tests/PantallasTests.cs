/*
 * Each test prepares data through the services, opens one screen modally with Pantalla, acts on
 * its controls by name or text, and then checks both what the screen showed and what the services
 * stored. Values read inside the action are kept in locals and asserted after ShowDialog returns.
 * Pop-up editors and the save-file dialog are answered by rules added with Cuando and
 * ElegirArchivo, and message-box texts are read back from Mensajes. Celda and ClicEnEncabezado are
 * the shared helpers for reading a grid cell and clicking a column header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;
using RenroVo.Core.Models;
using RenroVo.UI.Forms;
using Xunit;

namespace RenroVo.Tests
{
    /// <summary>Cada pantalla conducida como lo haría el usuario, sobre una base temporal.</summary>
    public class PantallasTests
    {
        /// <summary>
        /// Reads column 0 of the given row (row 0 by default); Convert.ToString turns a null cell
        /// into an empty string.
        /// </summary>
        private static string Celda(Form f, string grid, int fila = 0) =>
            Convert.ToString(Pantalla.Control<DataGridView>(f, grid).Rows[fila].Cells[0].Value);

        [Fact]
        public void LaAperturaDejaLaCajaAbiertaConElFondo() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            s.Auth.AsegurarUsuarioAdmin();
            var u = s.Auth.Login("admin", "admin123");
            // An admin session is started first, and the opened box is looked up by this user's id
            // below.
            s.Session.Iniciar(u, s.Auth.ObtenerPermisos(u.Id));
            using (var p = new Pantalla())
            {
                var r = p.Mostrar(new AperturaCajaForm(s), f =>
                {
                    Pantalla.Control<TextBox>(f, "txtMonto").Text = "500";
                    Pantalla.Control<Button>(f, "btnAceptar").PerformClick();
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal(500m, s.Caja.ObtenerAbiertaDeUsuario(u.Id).MontoInicial);
            }
        });

        [Fact]
        public void UnaSalidaYElCorteConLoContadoGuardanLaDiferencia() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            // With 500 passed to Vendedor and a 120 withdrawal, the cut expects 500 − 120 = 380,
            // and counting 370 gives 370 − 380 = −10.
            Ayudantes.Vendedor(s, 500m);
            using (var p = new Pantalla())
            {
                string fila = null;
                p.Mostrar(new MovimientoCajaForm(s), f =>
                {
                    Pantalla.Control<TextBox>(f, "txtMonto").Text = "120";
                    Pantalla.Control<TextBox>(f, "txtMotivo").Text = "Hielo";
                    Pantalla.Control<Button>(f, "btnSalida").PerformClick();
                    var ultima = Pantalla.Control<DataGridView>(f, "gridMovimientos").Rows.Cast<DataGridViewRow>().Last();
                    // Skip(1) drops the first column; the rest are joined with a bar, giving type,
                    // amount and reason.
                    fila = string.Join("|", ultima.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value));
                    f.Close();
                });
                Assert.Equal("salida|" + UiTheme.Money(120m) + "|Hielo", fila);

                string esperado = null, diferencia = null;
                var r = p.Mostrar(new CorteCajaForm(s), f =>
                {
                    esperado = Pantalla.Control<Label>(f, "lblEsperado").Text;
                    // Both labels are read before btnCerrarCaja, and the difference only after the
                    // counted amount is typed.
                    Pantalla.Control<TextBox>(f, "txtEfectivoContado").Text = "370";
                    diferencia = Pantalla.Control<Label>(f, "lblDiferencia").Text;
                    Pantalla.Control<Button>(f, "btnCerrarCaja").PerformClick();
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal(UiTheme.Money(380m), esperado);
                Assert.Equal("Diferencia: " + UiTheme.Money(-10m), diferencia);
                var corte = s.Caja.ListarCortes(DateTime.Today, DateTime.Today).Single();
                Assert.Equal(370m, corte.EfectivoReal);
                Assert.Equal(-10m, corte.Diferencia);
                // After the cut, no box remains open.
                Assert.Null(s.Caja.ObtenerAbierta());
            }
        });

        [Fact]
        public void UnProveedorNuevoApareceEnLaLista() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            using (var p = new Pantalla())
            {
                // Fills the editor that btnNuevo opens; the grid read right after the click is
                // expected to hold the new row.
                p.Cuando<ProveedorEditForm>(f =>
                {
                    Pantalla.Control<TextBox>(f, "txtNombre").Text = "Ganadera del Norte";
                    Pantalla.Control<TextBox>(f, "txtTelefono").Text = "555-0101";
                    Pantalla.Control<Button>(f, "btnGuardar").PerformClick();
                });
                string fila = null;
                p.Mostrar(new ProveedoresForm(s), f =>
                {
                    Pantalla.Control<Button>(f, "btnNuevo").PerformClick();
                    fila = Celda(f, "gridProveedores");
                    f.Close();
                });
                Assert.Equal("Ganadera del Norte", fila);
                // The phone is checked in the stored record because Celda reads only the first
                // column.
                Assert.Equal("555-0101", s.Proveedores.Listar(true).Single().Telefono);
            }
        });

        [Fact]
        public void UnClienteNuevoApareceEnLaLista() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            using (var p = new Pantalla())
            {
                p.Cuando<ClienteEditForm>(f =>
                {
                    // The first TextBox in control order is taken as the name field.
                    Pantalla.Todos(f).OfType<TextBox>().First().Text = "Doña Rosa";
                    Pantalla.Boton(f, "Guardar").PerformClick();
                });
                string fila = null;
                p.Mostrar(new ClientesForm(s), f =>
                {
                    Pantalla.Control<Button>(f, "btnNuevo").PerformClick();
                    fila = Celda(f, "gridClientes");
                    f.Close();
                });
                Assert.Equal("Doña Rosa", fila);
                Assert.Equal("Doña Rosa", s.Clientes.Listar(true).Single().Nombre);
            }
        });

        [Fact]
        public void ElReporteDelDiaSumaSusDosVentasYSeGuardaEnPdf() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var prod = Ayudantes.Producto(s, "201", 200m, 10m);
            decimal cambio;
            // Two sales of 1.5 kg and 0.75 kg at 200 each give 300 + 150 = 450, the total asserted
            // below.
            foreach (var kg in new[] { 1.5m, 0.75m })
                s.Ventas.RegistrarVenta(new List<VentaLinea> { new VentaLinea { ProductoId = prod.Id, Nombre = prod.Nombre, Unidad = "kg",
                    PrecioUnitario = 200m, PrecioNormal = 200m, Cantidad = kg } },
                    new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, 500m) }, 0m, u.Id, s.Session.CajaActual.Id, null, null, out cambio);
            var pdf = Path.Combine(Ayudantes.CarpetaTemporal(), "ventas.pdf");
            // ElegirArchivo answers the next file dialog with the pdf path, so btnPdf writes there
            // without user input.
            using (var p = new Pantalla().ElegirArchivo(pdf))
            {
                string totales = null;
                int filas = 0;
                p.Mostrar(new ReporteVentasForm(s), f =>
                {
                    Pantalla.Control<Button>(f, "btnHoy").PerformClick();
                    totales = Pantalla.Control<Label>(f, "lblTotales").Text;
                    filas = Pantalla.Control<DataGridView>(f, "gridVentas").Rows.Count;
                    Pantalla.Control<Button>(f, "btnPdf").PerformClick();
                    f.Close();
                });
                Assert.StartsWith("Ventas: 2    Total vendido: " + UiTheme.Money(450m), totales);
                Assert.Equal(2, filas);
                // The only message is the export confirmation; the file's first four bytes must
                // then read %PDF.
                Assert.Equal("Reporte exportado.", p.Mensajes.Single());
                Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
            }
        });

        [Fact]
        public void UnRespaldoHechoDesdeLaPantallaApareceEnSuLista() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            using (var p = new Pantalla())
            {
                string fila = null;
                p.Mostrar(new RespaldoForm(s), f =>
                {
                    Pantalla.Control<Button>(f, "btnRespaldar").PerformClick();
                    fila = Celda(f, "gridRespaldos");
                    f.Close();
                });
                // The backup path is the last line of the confirmation message, and the grid's
                // first cell must show its file name.
                var ruta = p.Mensajes.Single().Split('\n').Last();
                Assert.True(File.Exists(ruta));
                Assert.Equal(Path.GetFileName(ruta), fila);
            }
        });

        [Fact]
        public void FiadoYDevolucionesCierranDespuesDeElegirUnaFila() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var producto = Ayudantes.Producto(s, "701", 100m, 10m, "pieza");
            // Two credit sales of 100, each to a new client with a 1000 limit, give the accounts
            // grid two clients to choose from.
            foreach (var nombre in new[] { "Doña Rosa", "Don Beto" })
                s.Ventas.RegistrarVenta(Ayudantes.Carrito(producto, 1m),
                    new List<PagoInput> { new PagoInput(MetodoPago.Credito, 100m) }, 0m, u.Id, s.Session.CajaActual.Id, null,
                    s.Clientes.Crear(new Cliente { Nombre = nombre, LimiteCredito = 1000m }), out decimal cambio);
            using (var p = new Pantalla())
            {
                // Como en el menú: la ventana se cierra y luego se desecha.
                using (var f = new CuentasForm(s))
                    p.Mostrar(f, _ =>
                    {
                        // The clients grid is found by its Cliente column; row 1 is selected
                        // before Actualizar and Cerrar, so closing happens with a row chosen.
                        var grid = Pantalla.Todos(f).OfType<DataGridView>().First(g => g.Columns.Contains("Cliente"));
                        grid.CurrentCell = grid.Rows[1].Cells[0];
                        Pantalla.Boton(f, "Actualizar").PerformClick();
                        Pantalla.Boton(f, "Cerrar").PerformClick();
                    });
                // No assertions follow: both forms only have to open, close and be disposed
                // without an exception.
                using (var f = new DevolucionesForm(s))
                    p.Mostrar(f, _ => Pantalla.Boton(f, "Cerrar").PerformClick());
            }
        });
        /// <summary>Un clic en el encabezado de la columna, como el del usuario.</summary>
        private static void ClicEnEncabezado(DataGridView g, int columna) =>
            typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(g, new object[] { new DataGridViewCellMouseEventArgs(columna, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });

        [Fact]
        public void TrasUnClicEnElEncabezadoComprasYPendientesAbrenLaFilaElegida() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            var u = Ayudantes.Vendedor(s);
            var producto = Ayudantes.Producto(s, "801", 100m, 10m, "pieza");
            foreach (var cantidad in new[] { 1, 5 })
            {
                // Purchases of 1 and 5 units and pending tickets numbered 1 and 5 give each grid
                // two rows to reorder.
                s.Compras.RegistrarCompra(null, new List<CompraLinea> { new CompraLinea { ProductoId = producto.Id, Nombre = producto.Nombre, Cantidad = cantidad, CostoUnitario = 50m } }, null, true, u.Id);
                var pendiente = new Pendiente { Numero = cantidad, UsuarioId = u.Id };
                pendiente.Lineas.AddRange(Ayudantes.Carrito(producto, cantidad));
                s.Pendientes.Guardar(pendiente);
            }
            using (var p = new Pantalla())
            {
                string compra = null;
                p.Mostrar(new ComprasForm(s), f =>
                {
                    var grid = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    ClicEnEncabezado(grid, 0);
                    // After the header click, row 0 is whatever the grid now shows first, and the
                    // purchase message must name that same row.
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    compra = "Compra #" + grid.Rows[0].Cells[0].Value + " ";
                    // OnCellDoubleClick is invoked directly for cell (0,0), as a double-click on
                    // that row would raise it.
                    typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) });
                    f.Close();
                });
                Assert.StartsWith(compra, p.Mensajes.Single());

                string ticket = null;
                // Kept in a variable because PendienteSeleccionado is read after the dialog
                // closes.
                var pendientes = new TicketsPendientesForm(s, 0);
                p.Mostrar(pendientes, f =>
                {
                    var grid = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    ClicEnEncabezado(grid, 0);
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    ticket = Convert.ToString(grid.Rows[0].Cells[0].Value);
                    // The button is matched by text prefix, arrow included, ignoring case.
                    Pantalla.Boton(f, "↥ Recuperar").PerformClick();
                });
                // The chosen pending ticket must be the one shown in the clicked row.
                Assert.Equal(ticket, "#" + pendientes.PendienteSeleccionado.Numero);
            }
        });

        [Fact]
        public void ElAvisoDeLaNubeNoTapaLaListaDeProductos() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            Ayudantes.Vendedor(s);
            int finDeLaLista = 0, aviso = 0;
            using (var p = new Pantalla())
                p.Mostrar(new ProductosForm(s), f =>
                {
                    // The grid's Bottom and the link's Top are read after the form is shown, once
                    // layout has placed them.
                    finDeLaLista = Pantalla.Todos(f).OfType<DataGridView>().Single().Bottom;
                    aviso = Pantalla.Control<LinkLabel>(f, "InventarioInformesNube").Top;
                    f.Close();
                });
            Assert.True(finDeLaLista <= aviso);
        });

        [Fact]
        public void UnaBasculaQueFallaAlTomarElPesoSoloDaUnAviso() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            Ayudantes.Vendedor(s);
            using (var p = new Pantalla())
            {
                // The weight reader passed in throws an IOException, and clicking the button must
                // show its text in a single message.
                p.Mostrar(new EtiquetaForm(s, () => throw new IOException("El puerto COM3 no existe.")), f =>
                {
                    Pantalla.Boton(f, "Tomar de la báscula").PerformClick();
                    f.Close();
                });
                Assert.Contains("El puerto COM3 no existe.", p.Mensajes.Single());
            }
        });
    }
}
