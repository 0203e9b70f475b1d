/*
 * Drives two local setups that share one account on the test cloud NubeDePrueba. One setup
 * registers and binds branch Centro; the other logs in and joins the same business as Norte. Stock
 * sent from Centro reaches Norte only after both sides run their transfer ticks. A cloud backup
 * taken afterwards is restored to a staging folder and read directly with SQLite. A second test
 * opens the configuration window on the UI thread and checks the status text of the cloud backup
 * window for the bound branch.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;
using Microsoft.Data.Sqlite;
using RenroVo.UI.Forms;
using Xunit;

namespace RenroVo.Tests
{
    public class SucursalesTests
    {
        [Fact]
        public async Task ElStockEnviadoDeUnaSucursalLlegaALaOtraYElRespaldoSeRecupera()
        {
            using (var nube = new NubeDePrueba())
            {
                const string correo = "dueno@example.com", clave = "ClaveNube2026";
                var a = Ayudantes.Servicios();
                Ayudantes.Vendedor(a);
                var registro = a.CuentaCompartida.Start("register", correo, clave, clave);
                // The six-digit confirmation code is taken from the message that the test cloud
                // captured, matched by this pattern.
                var dueno = a.CuentaCompartida.Confirm(registro.RequestId, nube.Codigo(@"Tu código para .* es (\d{6})"));
                var centro = a.Nube.BindBranch(dueno, "Carnicería Prueba", "Centro");
                a.CuentaCompartida.Authorize(dueno);
                var arrachera = Ayudantes.Producto(a, "ARR", 180m, 10m);

                var b = Ayudantes.Servicios();
                Ayudantes.Vendedor(b);
                var entrada = b.CuentaCompartida.Start("login", correo, clave, clave);
                var duenoB = b.CuentaCompartida.Confirm(entrada.RequestId, nube.Codigo(@"Tu código para .* es (\d{6})"));
                var norte = b.Nube.JoinBusiness(duenoB, centro.BusinessId, "Norte");
                b.CuentaCompartida.Authorize(duenoB);
                var enB = Ayudantes.Producto(b, "ARR", 180m, 0m);

                // Centro's branch list holds only Norte, so a branch does not list itself.
                Assert.Equal(norte.Id, a.Traspasos.ListarSucursales().Single().Id);
                a.Traspasos.Enviar(norte.Id, arrachera.Id, 3.5m, "pedido");
                // Sending takes the stock out at once: 10 − 3.5 = 6.5.
                Assert.Equal(6.5m, a.Productos.ObtenerPorId(arrachera.Id).Existencia);
                // Each round ticks A and then B, and the loop repeats until Norte sees exactly one
                // pending transfer.
                await Ayudantes.Hasta(async () => { await a.Traspasos.TickAsync(); await b.Traspasos.TickAsync(); return b.Traspasos.Pendientes().Count == 1; });
                b.Traspasos.Recibir(b.Traspasos.Pendientes().Single().Id);
                // Receiving adds 3.5 to Norte's own product with the same code, which started at
                // 0.
                Assert.Equal(3.5m, b.Productos.ObtenerPorId(enB.Id).Existencia);

                a.Nube.BackupNow();
                var etapa = Path.Combine(Ayudantes.CarpetaTemporal(), "etapa");
                a.Nube.PrepareRestore(dueno, a.Nube.Branches(dueno).Single(x => x.Id == centro.Id), etapa);
                // The restored database is opened directly and must hold the 6.5 left after the
                // send, so the backup reflects the transfer.
                using (var c = new SqliteConnection("Data Source=" + Path.Combine(etapa, "renrovo.db")))
                    Assert.Equal(6.5m, c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE clave = 'ARR'"));
            }
        }

        [Fact]
        public void ConfiguracionAbreElRespaldoEnLaNubeDeEstaSucursal() => Ayudantes.EnHiloDeVentanas(() =>
        {
            using (var nube = new NubeDePrueba())
            using (var p = new Pantalla())
            {
                var s = Ayudantes.Servicios();
                Ayudantes.Vendedor(s);
                var dueno = s.CuentaCompartida.Confirm(s.CuentaCompartida.Start("register", "dueno@example.com", "ClaveNube2026", "ClaveNube2026").RequestId,
                    nube.Codigo(@"Tu código para .* es (\d{6})"));
                s.Nube.BindBranch(dueno, "Carnicería Prueba", "Centro");
                string estado = null;
                // Registered before the configuration window is shown, so it is already in place
                // when the click opens the cloud backup window; it reads the status label and then
                // closes that window.
                p.Cuando<CloudBackupForm>(f => { estado = Pantalla.Control<Label>(f, "EstadoNube").Text; f.Close(); });
                p.Mostrar(new ConfiguracionForm(s), f => { Pantalla.Control<Button>(f, "AbrirRespaldoNube").PerformClick(); f.Close(); });
                Assert.Contains("Sucursal Centro de Carnicería Prueba. Este equipo es el principal", estado);
            }
        });
    }
}
