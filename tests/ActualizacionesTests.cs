/*
 * Tests the update path: UpdateTrust's checks of a published release manifest against an
 * installer's size and SHA-256 and against the running version, the compiled updater run under
 * mono with wrong and right arguments, and the support form sending a request to a test cloud.
 * Each manifest is built from JSON text made by ReleaseJson and passed through UpdateTrust.Verify,
 * so every test starts from a manifest that Verify accepted. The updater tests start
 * RenroVo.Updater.exe as a child process and judge it by whether and when it exits, its exit code
 * and the files in its pending folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RenroVo.Licensing;
using RenroVo.UI.Forms;
using RenroVo.Updates;
using Xunit;

namespace RenroVo.Tests
{
    public class ActualizacionesTests
    {
        /// <summary>El release.json que publica una versión con ese instalador.</summary>
        private static string ReleaseJson(string version, byte[] instalador) =>
            "{\"Version\":\"" + version + "\",\"Size\":" + instalador.Length +
            ",\"Sha256\":\"" + BitConverter.ToString(SHA256.Create().ComputeHash(instalador)).Replace("-", "") + "\"}";

        /// <summary>
        /// The JSON goes through UpdateTrust.Verify as UTF-8 bytes, so a test only gets a manifest
        /// that Verify accepts; the digest inside is upper-case hex with the dashes from
        /// BitConverter removed.
        /// </summary>
        private static UpdateManifest Manifiesto(string version, byte[] instalador) =>
            UpdateTrust.Verify(Encoding.UTF8.GetBytes(ReleaseJson(version, instalador)));

        /// <summary>
        /// The updater is found by climbing from the test binaries to the folder that holds stubs,
        /// then into its Debug net48 build output; the updater tests need that build to exist.
        /// </summary>
        private static string Actualizador() =>
            Path.Combine(Ayudantes.Raiz(), "src", "RenroVo", "Updater", "bin", "Debug", "net48", "RenroVo.Updater.exe");

        [Fact]
        public void UnInstaladorQueNoCoincideConSuHuellaSeRechaza()
        {
            var ruta = Path.Combine(Ayudantes.CarpetaTemporal(), "RenroVo-Setup-2.0.0.exe");
            File.WriteAllBytes(ruta, Encoding.ASCII.GetBytes("instalador bueno"));
            // A manifest made from the file's own bytes must pass, so the later rejection can come
            // only from the mismatch.
            UpdateTrust.VerifyFile(Manifiesto("2.0.0", File.ReadAllBytes(ruta)), ruta);

            // Both texts are 16 bytes long, so the size in this manifest still matches the file
            // and only the SHA-256 differs; the rejection therefore shows that the digest itself
            // is checked.
            var otro = Manifiesto("2.0.0", Encoding.ASCII.GetBytes("instalador malo!"));
            var ex = Assert.Throws<IOException>(() => UpdateTrust.VerifyFile(otro, ruta));
            Assert.Equal("El instalador no coincide con la actualización publicada.", ex.Message);
        }

        [Fact]
        public void UnaVersionQueNoEsMasNuevaSeRechaza()
        {
            var m = Manifiesto("1.4.0", new byte[] { 1 });
            // RequireUpgrade passes only when the running version is older: 1.3.9 is below 1.4.0,
            // while 1.4.0 (equal) and 1.5 (newer) both throw.
            UpdateTrust.RequireUpgrade(m, new Version(1, 3, 9));
            Assert.Throws<InvalidOperationException>(() => UpdateTrust.RequireUpgrade(m, new Version(1, 4, 0)));
            Assert.Throws<InvalidOperationException>(() => UpdateTrust.RequireUpgrade(m, new Version(1, 5)));
        }

        [Fact]
        public void ElActualizadorConArgumentosEquivocadosTerminaSinHacerNada()
        {
            var exe = Actualizador();
            var pendiente = Ayudantes.CarpetaTemporal();
            string pid = Process.GetCurrentProcess().Id.ToString(), programa = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenroVo.exe");
            // Four wrong calls: no arguments, no token, a token that is not a GUID, and a program
            // path inside the pending folder with a valid GUID token.
            var casos = new[]
            {
                "",
                pid + " \"" + programa + "\" \"" + pendiente + "\"",
                pid + " \"" + programa + "\" \"" + pendiente + "\" no-es-un-guid",
                pid + " \"" + Path.Combine(pendiente, "RenroVo.exe") + "\" \"" + pendiente + "\" " + Guid.NewGuid().ToString("N")
            };
            // Each case runs under mono with a 20 s limit; a run that hangs is killed so the loop
            // goes on, and the arguments become the assertion message.
            foreach (var argumentos in casos)
                using (var proc = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false }))
                {
                    // Si siguiera adelante, mostraría un aviso y no terminaría.
                    bool termino = proc.WaitForExit(20000);
                    if (!termino) proc.Kill();
                    Assert.True(termino, argumentos);
                    Assert.Equal(0, proc.ExitCode);
                }
            // None of the wrong calls may leave anything in the pending folder.
            Assert.Empty(Directory.GetFileSystemEntries(pendiente));
        }

        [Fact]
        public void ElActualizadorEsperaAQueCierreElProgramaQueNoInicio()
        {
            var exe = Actualizador();
            var pendiente = Ayudantes.CarpetaTemporal();
            var instalador = Encoding.ASCII.GetBytes("instalador 9.0.0");
            File.WriteAllBytes(Path.Combine(pendiente, "RenroVo-Setup-9.0.0.exe"), instalador);
            File.WriteAllText(Path.Combine(pendiente, "release.json"), ReleaseJson("9.0.0", instalador));
            // The token is a GUID in "N" form, and listo is the ready-<token> file in the pending
            // folder whose appearance the test waits for.
            string token = Guid.NewGuid().ToString("N"), listo = Path.Combine(pendiente, "ready-" + token);
            // El "punto de venta" lo inicia la prueba, no el actualizador.
            using (var programa = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                // Arguments in the same order as the wrong cases, now all valid: the id of the
                // sleep process, the program path, the pending folder and the token.
                var inicio = new ProcessStartInfo("mono", "\"" + exe + "\" " + programa.Id + " \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenroVo.exe") +
                    "\" \"" + pendiente + "\" " + token) { UseShellExecute = false, RedirectStandardError = true };
                // Sin pantalla, el aviso con que termina el actualizador lo cierra sin esperar a nadie.
                inicio.EnvironmentVariables.Remove("DISPLAY");
                using (var actualizador = Process.Start(inicio))
                    try
                    {
                        // Polls for the ready file for up to 200 × 100 ms = 20 s.
                        for (int i = 0; i < 200 && !File.Exists(listo); i++) Thread.Sleep(100);
                        Assert.True(File.Exists(listo));
                        // While the process it was given is alive the updater must keep waiting,
                        // so it must still be running after 2 s.
                        Assert.False(actualizador.WaitForExit(2000));
                        programa.Kill();
                        // Once that process is killed, the updater has 20 s to finish.
                        Assert.True(actualizador.WaitForExit(20000));
                    }
                    finally { if (!actualizador.HasExited) actualizador.Kill(); }
            }
        }

        [Fact]
        public void LaSolicitudDeSoporteLlegaConElCodigoDelEquipo() => Ayudantes.EnHiloDeVentanas(() =>
        {
            using (var nube = new NubeDePrueba())
            using (var p = new Pantalla())
            {
                var s = Ayudantes.Servicios();
                string estado = null;
                // The callback fills name, contact and message, clicks send, keeps the status
                // label's text and closes the form.
                p.Mostrar(new CentroSoporteForm(s), f =>
                {
                    Pantalla.Control<TextBox>(f, "txtNombre").Text = "Rosa";
                    Pantalla.Control<TextBox>(f, "txtContacto").Text = "555-0199";
                    Pantalla.Control<TextBox>(f, "txtMensaje").Text = "La báscula no marca";
                    Pantalla.Control<Button>(f, "btnEnviar").PerformClick();
                    estado = Pantalla.Control<Label>(f, "lblEstado").Text;
                    f.Close();
                });
                // The status must give ticket S-00001, and the cloud's soporte.txt must hold this
                // machine's MachineFingerprint code on a line ending in "\n" along with the
                // message text.
                Assert.Equal("Recibimos tu solicitud. Tu número de ticket es S-00001.", estado);
                var soporte = File.ReadAllText(Path.Combine(nube.Datos, "soporte.txt"));
                Assert.Contains("Equipo: " + MachineFingerprint.ObtenerCodigo() + "\n", soporte);
                Assert.Contains("La báscula no marca", soporte);
            }
        });
    }
}
