using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RenroVo.App;
using RenroVo.Data;
using RenroVo.Updates;

// VentaForm reaches UpdateCoordinator without a using, so it lives beside the forms.
namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Asks the update server for release.json and keeps a newer installer, verified, in the pending
    /// folder that RenroVo.Updater reads. Ready is its manifest, or null when there is none.
    /// </summary>
    public sealed class UpdateClient
    {
        private readonly HttpClient http;
        private int running;
        public string Pending { get; }
        public Version Current { get; }
        public UpdateManifest Ready { get; private set; }

        public UpdateClient(string baseUrl, string pending, Version current)
        {
            http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromMinutes(10) };
            Pending = pending;
            Current = current;
        }

        /// <summary>Throws on any failure; a check already running makes this one return at once.</summary>
        public async Task CheckAsync()
        {
            if (Interlocked.Exchange(ref running, 1) == 1) return;
            try
            {
                byte[] json;
                using (var response = await http.GetAsync("release.json").ConfigureAwait(false))
                {
                    // 404: nothing published.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound) { Ready = null; return; }
                    response.EnsureSuccessStatusCode();
                    json = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
                var manifest = UpdateTrust.Verify(json);
                if (new Version(manifest.Version) <= Current) { Ready = null; return; }
                Directory.CreateDirectory(Pending);
                string installer = Path.Combine(Pending, "RenroVo-Setup-" + manifest.Version + ".exe");
                if (!Verified(manifest, installer))
                {
                    string part = Path.Combine(Pending, "descarga.tmp");
                    string reply = await http.GetStringAsync("installer?Version=" + Uri.EscapeDataString(manifest.Version)).ConfigureAwait(false);
                    File.WriteAllBytes(part, Convert.FromBase64String((string)JObject.Parse(reply)["Data"]));
                    try { UpdateTrust.VerifyFile(manifest, part); }
                    catch { File.Delete(part); throw; }
                    // Installers of earlier releases are no longer needed.
                    foreach (var old in Directory.GetFiles(Pending, "RenroVo-Setup-*.exe")) File.Delete(old);
                    File.Move(part, installer);
                }
                File.WriteAllBytes(Path.Combine(Pending, "release.json"), json);
                Ready = manifest;
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        private static bool Verified(UpdateManifest manifest, string path)
        {
            try { UpdateTrust.VerifyFile(manifest, path); return true; }
            catch (IOException) { return false; }
        }
    }

    /// <summary>The update check and the dialog that hands over to RenroVo.Updater.</summary>
    public static class UpdateCoordinator
    {
        public static UpdateClient Client { get; } = new UpdateClient(
            Services.CloudBackupService.CloudUrl("https://pos.example/carniceria-local-actualizaciones/api/v1/"),
            Path.Combine(AppPaths.DataDirectory, "actualizaciones"),
            typeof(UpdateCoordinator).Assembly.GetName().Version);

        /// <summary>Never throws: it runs from async void handlers. A failed check is tried again on the next one.</summary>
        public static async Task BackgroundCheck()
        {
            try { await Client.CheckAsync().ConfigureAwait(false); }
            catch (Exception) { }
        }

        public static void Show(Form owner, AppServices s)
        {
            var ready = Client.Ready;
            if (ready != null) (owner as VentaForm)?.UpdateReviewed(ready.Version);
            // Only the installed copy is updated, and only by someone who may edit configuration.
            bool puede = ready != null && !AppPaths.EsPortable && s.Session.TienePermiso("configuracion.editar");
            using (var f = new Form
            {
                Text = "Actualizaciones",
                Icon = UiTheme.AppIcon,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(440, 250),
                BackColor = UiTheme.Panel,
                Font = UiTheme.FuenteBase
            })
            {
                f.Controls.Add(new Label { Text = "Versión instalada: " + Client.Current.ToString(3), Left = 20, Top = 18, Width = 400, Height = 28, Font = UiTheme.FuenteGrande });
                f.Controls.Add(new Label
                {
                    Name = "lblEstado",
                    Left = 20, Top = 56, Width = 400, Height = 100,
                    ForeColor = ready != null ? UiTheme.Exito : UiTheme.TextoSuave,
                    Text = ready == null ? "No hay actualizaciones."
                        : "Versión disponible: " + ready.Version + ". Ya se descargó y verificó.\n\n" +
                          (puede ? "Al instalarla se hace un respaldo, el programa se cierra y vuelve a abrirse al terminar."
                                 : AppPaths.EsPortable ? "La versión portable no se actualiza desde aquí."
                                                       : "Pide a un usuario con permiso de configuración que la instale.")
                });
                var instalar = new Button { Name = "btnInstalar", Text = "Instalar y reiniciar", Left = 20, Top = 180, Width = 220, Height = 50, Enabled = puede };
                var cerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Left = 250, Top = 180, Width = 170, Height = 50, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(instalar, UiTheme.Exito);
                UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
                instalar.Click += (a, b) => { if (Instalar(f, s)) f.DialogResult = DialogResult.OK; };
                f.Controls.Add(instalar); f.Controls.Add(cerrar);
                f.CancelButton = cerrar;
                // Under Mono Application.Exit ends only the innermost dialog. Closing every open window,
                // the innermost first, lets each ShowDialog return, so Program.Main ends as usual.
                if (f.ShowDialog(owner) == DialogResult.OK)
                    foreach (var abierta in Application.OpenForms.Cast<Form>().Reverse().ToList()) abierta.Close();
            }
        }

        /// <summary>
        /// Backs up, starts RenroVo.Updater and waits for its ready file, which it writes only after
        /// release.json and the installer pass its checks. True means the program must now close.
        /// </summary>
        private static bool Instalar(Form owner, AppServices s)
        {
            owner.Cursor = Cursors.WaitCursor;
            try
            {
                string destino = string.IsNullOrWhiteSpace(s.Config.RespaldoCarpeta) ? AppPaths.DefaultBackupsDirectory : s.Config.RespaldoCarpeta;
                s.Backup.CrearRespaldoYPodar(destino, s.Config.GetInt("respaldo.conservar", 14));
                string token = Guid.NewGuid().ToString("N");
                string listo = Path.Combine(Client.Pending, "ready-" + token);
                var start = new ProcessStartInfo(Path.Combine(AppPaths.AppDirectory, "RenroVo.Updater.exe"),
                    Process.GetCurrentProcess().Id + " \"" + Path.Combine(AppPaths.AppDirectory, "RenroVo.exe") + "\" \"" + Client.Pending + "\" " + token)
                { UseShellExecute = false, WorkingDirectory = AppPaths.AppDirectory };
                using (var updater = Process.Start(start))
                {
                    var limite = DateTime.UtcNow.AddMinutes(1);
                    while (!File.Exists(listo))
                    {
                        if (updater.HasExited || DateTime.UtcNow > limite)
                            throw new IOException("El actualizador no confirmó la instalación. El programa sigue abierto.");
                        Thread.Sleep(200);
                    }
                }
                File.Delete(listo);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "No se pudo iniciar la actualización.\n\n" + ex.Message, "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally { owner.Cursor = Cursors.Default; }
        }
    }
}
