using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Data.Database;
using RenroVo.Data.Repositories;
using RenroVo.UI.Forms;
using Xunit;

namespace RenroVo.Tests
{
    public class ArranqueTests
    {
        [Fact]
        public void ElArranqueConDemoLlegaAlLoginLaVentaCierraSesionYUnSegundoArranqueSeRechaza() => Ayudantes.EnHiloDeVentanas(() =>
        {
            // Como el programa portátil: los datos en "datos" junto a RenroVo.exe, que también lee
            // la segunda instancia.
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var datos = Path.Combine(bin, "datos");
            // Removing any earlier datos folder makes this a first start, which is where the
            // installation choice the first handler answers comes from.
            if (Directory.Exists(datos)) Directory.Delete(datos, true);
            File.WriteAllText(Path.Combine(bin, "portable.flag"), "");
            // Called for its side effects: it sets the cloud URL if none is set and points
            // AppPaths at datos before Main runs; the returned services are not used.
            Ayudantes.Servicios(datos);
            // -1 tells apart a second instance that never finished from one that exited with a
            // code.
            int salidaSegunda = -1, logins = 0;
            string enlace = null;
            try
            {
                int resultado;
                using (var p = new Pantalla())
                {
                    p.Cuando<InstallationChoiceForm>(f => Pantalla.Control<Button>(f, "ConfigurarNegocioInicial").PerformClick());
                    // LoginForm has two handlers, one for each time it shows; logins must reach 2
                    // to prove both ran.
                    p.Cuando<LoginForm>(f =>
                    {
                        logins++;
                        using (var segunda = Process.Start(new ProcessStartInfo("mono",
                            "\"" + Path.Combine(bin, "RenroVo.exe") + "\" \"renrovo://restablecer?solicitud=abc&codigo=123456\"") { UseShellExecute = false }))
                        {
                            segunda.WaitForExit(60000);
                            salidaSegunda = segunda.ExitCode;
                        }
                        // Pumps window messages for up to 100 × 50 ms = 5 s so the running
                        // instance can take in the link from the second one.
                        for (int i = 0; i < 100 && AccessLinkChannel.Peek == null; i++) { Application.DoEvents(); Thread.Sleep(50); }
                        enlace = AccessLinkChannel.Peek?.RequestId;
                        Pantalla.Control<TextBox>(f, "Usuario").Text = "admin";
                        Pantalla.Control<TextBox>(f, "Password").Text = "admin123";
                        // Same admin credentials as Ayudantes.Vendedor; the password-change form
                        // handled next follows this first login.
                        Pantalla.Control<Button>(f, "Entrar").PerformClick();
                    });
                    p.Cuando<CambioPasswordInicialForm>(f =>
                    {
                        Pantalla.Control<TextBox>(f, "NuevaPassword").Text = "ClaveNueva2026";
                        Pantalla.Control<TextBox>(f, "ConfirmarPassword").Text = "ClaveNueva2026";
                        Pantalla.Control<Button>(f, "GuardarPassword").PerformClick();
                    });
                    // The main menu's sell button is found by the text VENDER rather than by
                    // control name.
                    p.Cuando<MainForm>(f => Pantalla.Todos(f).OfType<Button>().First(b => b.Text.Contains("VENDER")).PerformClick());
                    p.Cuando<AperturaCajaForm>(f =>
                    {
                        Pantalla.Control<TextBox>(f, "txtMonto").Text = "500";
                        Pantalla.Control<Button>(f, "btnAceptar").PerformClick();
                    });
                    // "Cerrar sesi" matches the logout button without depending on its accented
                    // letter.
                    p.Cuando<VentaForm>(f => Pantalla.Todos(f).OfType<Button>().First(b => b.Text.Contains("Cerrar sesi")).PerformClick());
                    p.Cuando<LoginForm>(f => { logins++; Pantalla.Control<Button>(f, "Salir").PerformClick(); });

                    // Main returns int and takes the argument array; --demo asks for the demo
                    // start.
                    resultado = (int)typeof(AppServices).Assembly.GetType("RenroVo.Program")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--demo" } });
                }
                Assert.Equal(0, resultado);
                Assert.Equal(2, logins);
                // Exit code 1 from the second instance and id abc below show that it handed its
                // link to the first instance.
                Assert.Equal(1, salidaSegunda);
                Assert.Equal("abc", enlace);
                // The database left in datos must hold the admin user and at least one product,
                // active or not.
                var factory = new SqliteConnectionFactory(Path.Combine(datos, "renrovo.db"));
                Assert.NotNull(new UsuarioRepository(factory).ObtenerPorNombreUsuario("admin"));
                Assert.NotEmpty(new ProductoRepository(factory).Listar(true));
            }
            finally
            {
                File.Delete(Path.Combine(bin, "portable.flag"));
                // Clearing the link keeps it from showing up in later tests, which share the
                // process.
                if (AccessLinkChannel.Peek != null) AccessLinkChannel.Clear(AccessLinkChannel.Peek);
            }
        });

        [Fact]
        public void ElPrimerUsoRecuperaElRespaldoEnLaNubeDeUnaSucursal() => Ayudantes.EnHiloDeVentanas(() =>
        {
            using (var nube = new NubeDePrueba())
            {
                // codigo is a pattern with one group of six digits, used to pull the code out of
                // the test cloud's mails.
                const string correo = "dueno@example.com", clave = "ClaveNube2026", codigo = @"Tu código para .* es (\d{6})";
                var a = Ayudantes.Servicios();
                Ayudantes.Vendedor(a);
                new Services.FirstRunService(a.Factory).MarcarCompletado();
                // Registers a cloud account: Start returns the RequestId that Confirm needs
                // together with the mailed code.
                var dueno = a.CuentaCompartida.Confirm(a.CuentaCompartida.Start("register", correo, clave, clave).RequestId, nube.Codigo(codigo));
                a.Nube.BindBranch(dueno, "Carnicería Prueba", "Centro");
                Ayudantes.Producto(a, "ARR", 180m, 10m);
                // The backup holds product ARR with stock 10, which is the value checked after
                // recovery.
                a.Nube.BackupNow();

                // From here AppPaths points at a new empty folder, so Main starts as on a new
                // computer.
                var nueva = Ayudantes.UsarCarpetaDeDatos();
                bool recuperada = false;
                using (var p = new Pantalla())
                {
                    p.Cuando<InstallationChoiceForm>(f => Pantalla.Control<Button>(f, "RecuperarSucursalInicial").PerformClick());
                    p.Cuando<CloudBackupForm>(f =>
                    {
                        Pantalla.Control<TextBox>(f, "CorreoCuenta").Text = correo;
                        Pantalla.Control<TextBox>(f, "PasswordCuenta").Text = clave;
                        Pantalla.Control<Button>(f, "EnviarCodigoCuenta").PerformClick();
                        // El envío corre aparte: se espera a que termine, como quien espera el correo.
                        for (int i = 0; i < 200 && Pantalla.Todos(f).OfType<Label>().Any(l => l.Text == "Conectando…"); i++) { Application.DoEvents(); Thread.Sleep(50); }
                        Pantalla.Control<TextBox>(f, "CodigoCuenta").Text = nube.Codigo(codigo, 2);
                        Pantalla.Control<Button>(f, "VerificarCuenta").PerformClick();
                    });
                    // The branch prompt gets Centro, the branch name bound earlier.
                    p.Cuando<PromptForm>(f => { Pantalla.Todos(f).OfType<TextBox>().First().Text = "Centro"; Pantalla.Boton(f, "Aceptar").PerformClick(); });
                    // Reaching the login form means the recovery finished.
                    p.Cuando<LoginForm>(f => { recuperada = true; Pantalla.Control<Button>(f, "Salir").PerformClick(); });
                    var resultado = (int)typeof(AppServices).Assembly.GetType("RenroVo.Program")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
                    // On failure the messages Pantalla collected are joined into the assertion
                    // text.
                    Assert.True(recuperada, string.Join(" / ", p.Mensajes));
                    Assert.Equal(0, resultado);
                }
                var productos = new ProductoRepository(new SqliteConnectionFactory(Path.Combine(nueva, "renrovo.db"))).Listar(true);
                // The restored database in the new folder must keep ARR's stock of 10.
                Assert.Equal(10m, productos.Single(x => x.Clave == "ARR").Existencia);
            }
        });
    }
}
