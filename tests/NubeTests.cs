/*
 * Drives email verification, password reset, emergency-code reset and a daily report against
 * NubeDePrueba, taking each six-digit code from the mails it writes. Every test creates
 * NubeDePrueba before Ayudantes.Servicios, and each checks that a code works, or a report is sent,
 * once and not twice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;
using RenroVo.Data.Repositories;
using Xunit;

namespace RenroVo.Tests
{
    public class NubeTests
    {
        private const string Correo = "dueno@example.com";

        [Fact]
        public async Task UnCorreoVerificadoPermiteRestablecerConElCodigoUnaSolaVez()
        {
            using (var nube = new NubeDePrueba())
            {
                var s = Ayudantes.Servicios();
                Ayudantes.Vendedor(s);
                var inicio = await s.CorreoAcceso.BeginVerify(Correo);
                // Codigo waits for the verification mail and extracts its six digits; confirming
                // returns the emergency codes.
                var guardado = await s.CorreoAcceso.ConfirmEmail(inicio.RequestId, nube.Codigo(@"verificar este correo es (\d{6})"));
                Assert.NotEmpty(guardado.EmergencyCodes);

                var reset = await s.CorreoAcceso.BeginReset(Correo, 0);
                var codigo = nube.Codigo(@"Código de autorización: (\d{6})");
                await s.CorreoAcceso.Reset(reset.RequestId, codigo, "NuevaClave2026", "NuevaClave2026");
                Assert.NotNull(s.Auth.Login("admin", "NuevaClave2026"));

                // Reusing the same request and code must throw, and the password stays the one set
                // just before.
                await Assert.ThrowsAnyAsync<Exception>(() => s.CorreoAcceso.Reset(reset.RequestId, codigo, "OtraClave2026", "OtraClave2026"));
                Assert.Null(s.Auth.Login("admin", "OtraClave2026"));
                // Awaited while the process is still running, before the using block stops it.
                await s.CorreoAcceso.FlushNotifications();
            }
        }

        [Fact]
        public async Task UnCodigoDeEmergenciaRestableceSinConexionUnaSolaVez()
        {
            string codigo;
            App.AppServices s;
            using (var nube = new NubeDePrueba())
            {
                s = Ayudantes.Servicios();
                Ayudantes.Vendedor(s);
                var inicio = await s.CorreoAcceso.BeginVerify(Correo);
                // Only the first emergency code is kept; leaving the using block ends the process,
                // so the resets below run without it.
                codigo = (await s.CorreoAcceso.ConfirmEmail(inicio.RequestId, nube.Codigo(@"verificar este correo es (\d{6})"))).EmergencyCodes[0];
            }
            // Sin la nube: el código de emergencia sirve una vez.
            s.CorreoAcceso.ResetOffline(codigo, "ClaveDeEmergencia1", "ClaveDeEmergencia1");
            Assert.NotNull(s.Auth.Login("admin", "ClaveDeEmergencia1"));
            // A second use of the same code throws with this exact message.
            var ex = Assert.ThrowsAny<Exception>(() => s.CorreoAcceso.ResetOffline(codigo, "OtraDeEmergencia2", "OtraDeEmergencia2"));
            Assert.Equal("El código de emergencia no es válido o ya se usó.", ex.Message);
        }

        [Fact]
        public async Task UnInformeVencidoSeEnviaUnaSolaVez()
        {
            using (var nube = new NubeDePrueba())
            {
                var s = Ayudantes.Servicios();
                Ayudantes.Vendedor(s);
                await s.Informes.GuardarConfig(Correo, "diario");
                await s.Informes.Verificar(nube.Codigo(@"Código de confirmación: (\d{6})"));
                // With tomorrow's date passed to Tick, the expected row is a today-to-today period
                // marked aceptado.
                var manana = DateTime.Today.AddDays(1);
                // Each row of informes_envios is read as fecha, a space, then estado.
                Func<string[]> envios = () => { using (var c = s.Factory.CreateOpenConnection()) return c.Query<string>("SELECT fecha || ' ' || estado FROM informes_envios").ToArray(); };
                var aceptado = new[] { DateTime.Today.ToString("yyyy-MM-dd") + "/" + DateTime.Today.ToString("yyyy-MM-dd") + " aceptado" };
                // El arranque también corre un Tick en segundo plano: se repite hasta que el envío queda aceptado, y una vez más.
                await Ayudantes.Hasta(() => { s.Informes.Tick(manana); return Task.FromResult(envios().SequenceEqual(aceptado)); });
                // One more Tick after acceptance must add no row and send no second mail.
                s.Informes.Tick(manana);
                Assert.Equal(aceptado, envios());
                Assert.Equal(1, nube.Correos("Informe diario"));
            }
        }
    }
}
