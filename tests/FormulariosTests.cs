/*
 * Each test builds fresh services, opens one form modally through Pantalla inside
 * Ayudantes.EnHiloDeVentanas, and asserts on the dialog result, on the message boxes Pantalla
 * answered (their texts kept in order in Mensajes) and on the state left in the services. Actions
 * given to Mostrar run once the form is shown and must close it. Rules added with Cuando answer a
 * form that opens on top, once.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RenroVo.Core.Enums;
using RenroVo.Core.Models;
using RenroVo.UI.Forms;
using Xunit;

namespace RenroVo.Tests
{
    public class FormulariosTests
    {
        [Fact]
        public void ElLoginRechazaUnaContrasenaEquivocadaYDejaEntrarAlAdmin() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            // Must come before the login below, which expects the admin account to accept
            // admin123.
            s.Auth.AsegurarUsuarioAdmin();
            using (var p = new Pantalla())
            {
                // Registered before the login dialog opens: if a CambioPasswordInicialForm appears
                // while it is showing, this fills and saves the new password, and the last
                // assertion proves the save happened.
                p.Cuando<CambioPasswordInicialForm>(f =>
                {
                    Pantalla.Control<TextBox>(f, "NuevaPassword").Text = "ClaveNueva2026";
                    Pantalla.Control<TextBox>(f, "ConfirmarPassword").Text = "ClaveNueva2026";
                    Pantalla.Control<Button>(f, "GuardarPassword").PerformClick();
                });
                var r = p.Mostrar(new LoginForm(s), f =>
                {
                    Pantalla.Control<TextBox>(f, "Usuario").Text = "admin";
                    // The wrong password goes first, so the message box it raises is answered by
                    // Pantalla and becomes the first entry of Mensajes.
                    Pantalla.Control<TextBox>(f, "Password").Text = "mala";
                    Pantalla.Control<Button>(f, "Entrar").PerformClick();
                    // The same form is still open after the failure, so the correct password is
                    // retried in place and the dialog ends with OK.
                    Pantalla.Control<TextBox>(f, "Password").Text = "admin123";
                    Pantalla.Control<Button>(f, "Entrar").PerformClick();
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal("Usuario o contraseña incorrectos.", p.Mensajes.First());
                Assert.Equal("admin", s.Session.UsuarioActual.NombreUsuario);
                // Logging in with the new password succeeds only if the change-password rule ran
                // and saved it.
                Assert.NotNull(s.Auth.Login("admin", "ClaveNueva2026"));
            }
        });

        [Fact]
        public void ElCobroConEfectivoDeMasEntregaElPagoYElCambio() => Ayudantes.EnHiloDeVentanas(() =>
        {
            Ayudantes.Servicios();
            using (var p = new Pantalla())
            {
                // A total of 300 paid with 500 in cash should show a change of 500 − 300 = 200.
                var cobro = new CobroForm(300m);
                string cambio = null;
                var r = p.Mostrar(cobro, f =>
                {
                    Pantalla.Todos(f).OfType<TextBox>().First().Text = "500";
                    // Read before Aceptar closes the form, so it captures the change as displayed
                    // after typing.
                    cambio = Pantalla.Todos(f).OfType<Label>().First(l => l.Text.StartsWith("Cambio")).Text;
                    Pantalla.Boton(f, "Aceptar").PerformClick();
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.Equal("Cambio: " + UiTheme.Money(200m), cambio);
                // EfectivoRecibido keeps the full 500 handed over, not the 300 charged, and
                // exactly one cash payment is recorded.
                Assert.Equal(500m, cobro.EfectivoRecibido);
                Assert.Equal(MetodoPago.Efectivo, cobro.Pagos.Single().Metodo);
            }
        });

        [Fact]
        public void SinElPermisoNiQuienAutoriceLaAccionSeNiega() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            // A user with role 3 is created and put in the session; the test relies on that role
            // lacking CajaSalida.
            int id = s.Usuarios.Crear(new Usuario { Nombre = "Luis", NombreUsuario = "luis", RolId = 3 }, "ClaveLuis2026", "");
            var cajero = s.Auth.Login("luis", "ClaveLuis2026");
            s.Session.Iniciar(cajero, s.Auth.ObtenerPermisos(id));
            using (var p = new Pantalla())
            {
                // With null as the second argument, Asegurar returns false and shows exactly one
                // message; StartsWith leaves room for text after the action name.
                Assert.False(PermisoHelper.Asegurar(s, null, Permisos.CajaSalida, "Retirar efectivo"));
                Assert.StartsWith("No tienes permiso para: Retirar efectivo.", p.Mensajes.Single());
            }
        });

        [Fact]
        public void UnDescuentoEnPorcentajeATodaLaVentaSeLeeComoTal() => Ayudantes.EnHiloDeVentanas(() =>
        {
            using (var p = new Pantalla())
            using (var descuento = new DescuentoForm(true, "Bistec"))
            {
                var r = p.Mostrar(descuento, f =>
                {
                    // Only the scope and the value are set; EsPorcentaje is asserted true without
                    // choosing a type, so it comes from the form as opened.
                    Pantalla.Todos(f).OfType<RadioButton>().First(b => b.Text == "Toda la venta").PerformClick();
                    Pantalla.Todos(f).OfType<TextBox>().First().Text = "10";
                    Pantalla.Boton(f, "Aplicar").PerformClick();
                });
                Assert.Equal(DialogResult.OK, r);
                Assert.True(descuento.AToda);
                Assert.True(descuento.EsPorcentaje);
                Assert.Equal(10m, descuento.Valor);
            }
        });

        [Fact]
        public void LaRecuperacionPorCorreoAbreConElBotonDeEnvioHabilitado() => Ayudantes.EnHiloDeVentanas(() =>
        {
            var s = Ayudantes.Servicios();
            using (var p = new Pantalla())
            using (var recuperar = new EmailPasswordRecoveryForm(s))
            {
                bool habilitado = false;
                string texto = null;
                p.Mostrar(recuperar, f =>
                {
                    // Un tick del reloj de la ventana: la cuenta para reenviar aún no empieza.
                    var reloj = (Timer)typeof(EmailPasswordRecoveryForm).GetField("timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                    // Invoking the private OnTick raises the Tick event synchronously once,
                    // without waiting for the timer's interval.
                    typeof(Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(reloj, new object[] { EventArgs.Empty });
                    var enviar = Pantalla.Control<Button>(f, "EnviarRecuperacion");
                    habilitado = enviar.Enabled;
                    texto = enviar.Text;
                    // The action must close the form itself, or ShowDialog would not return.
                    f.Close();
                });
                Assert.True(habilitado);
                Assert.Equal("Enviar correo", texto);
            }
        });
    }
}
