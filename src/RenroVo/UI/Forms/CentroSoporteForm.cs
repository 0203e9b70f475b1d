/*
 * Collects a name, a contact and a message, posts them as JSON to the support service together
 * with the machine code, the assembly version and the business name, and shows the number that
 * comes back. Enviar validates the fields, disables the send button and calls Solicitar, which
 * blocks on the HTTP call, so the form waits until the reply arrives or the 30-second timeout
 * expires. Solicitar turns each failure into an InvalidOperationException with a message for the
 * user, and Enviar writes that message into the status label.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenroVo.App;
using RenroVo.Licensing;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Solicitud al centro de soporte, antes o después de iniciar sesión. Con el mensaje van el
    /// código de este equipo y la versión; la respuesta trae el número de ticket.
    /// </summary>
    public class CentroSoporteForm : Form
    {
        /// <summary>
        /// Base address handed to CloudBackupService.CloudUrl; the request goes to its result
        /// followed by tickets.
        /// </summary>
        private const string Servicio = "https://pos.example/carniceria-local-soporte/api/v1/";
        private readonly AppServices _s;
        /// <summary>
        /// Keeps major, minor and build only, dropping the revision part; the same text is shown in
        /// the notice label and sent with the request.
        /// </summary>
        private readonly string _version = typeof(CentroSoporteForm).Assembly.GetName().Version.ToString(3);
        private TextBox _txtNombre, _txtContacto, _txtMensaje;
        private Label _lblEstado;
        private Button _btnEnviar;

        public CentroSoporteForm(AppServices s)
        {
            _s = s;
            Text = "Centro de soporte";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "¿En qué te ayudamos?", Left = 20, Top = 14, Width = 420, Height = 32, Font = UiTheme.FuenteTitulo });
            Controls.Add(new Label { Text = "Tu nombre", Left = 20, Top = 58, Width = 420 });
            // Prefilled with the signed-in user's name. The null-conditional chain lets the form
            // open before login or without services, and then the box is left empty.
            _txtNombre = new TextBox { Name = "txtNombre", Left = 20, Top = 80, Width = 420, Text = s?.Session?.UsuarioActual?.Nombre ?? "" };
            Controls.Add(new Label { Text = "Teléfono o correo para responderte", Left = 20, Top = 116, Width = 420 });
            _txtContacto = new TextBox { Name = "txtContacto", Left = 20, Top = 138, Width = 420 };
            Controls.Add(new Label { Text = "Mensaje", Left = 20, Top = 174, Width = 420 });
            _txtMensaje = new TextBox { Name = "txtMensaje", Left = 20, Top = 196, Width = 420, Height = 130, Multiline = true, ScrollBars = ScrollBars.Vertical };
            // The machine code is read here for display and read again in Enviar for the request
            // itself.
            Controls.Add(new Label
            {
                Text = "Se envían también el código de este equipo (" + MachineFingerprint.ObtenerCodigo() + ") y la versión " + _version + ".",
                Left = 20, Top = 332, Width = 420, Height = 36, ForeColor = UiTheme.TextoSuave
            });
            _lblEstado = new Label { Name = "lblEstado", Left = 20, Top = 372, Width = 420, Height = 48 };
            _btnEnviar = new Button { Name = "btnEnviar", Text = "Enviar", Left = 20, Top = 430, Width = 240, Height = 50 };
            var cerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Left = 270, Top = 430, Width = 170, Height = 50, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnEnviar);
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            _btnEnviar.Click += (a, b) => Enviar();
            Controls.AddRange(new Control[] { _txtNombre, _txtContacto, _txtMensaje, _lblEstado, _btnEnviar, cerrar });
            CancelButton = cerrar;
        }

        private void Enviar()
        {
            string nombre = _txtNombre.Text.Trim(), contacto = _txtContacto.Text.Trim(), mensaje = _txtMensaje.Text.Trim();
            // The check runs after trimming, so a field holding only spaces counts as empty and
            // nothing is sent.
            if (nombre.Length == 0 || contacto.Length == 0 || mensaje.Length == 0)
            {
                Estado("Escribe tu nombre, un teléfono o correo y tu mensaje.", UiTheme.Peligro);
                return;
            }
            // Disabled while the blocking request runs; finally re-enables the button and restores
            // the cursor whether the request succeeds or throws.
            _btnEnviar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The anonymous object is serialized with these property names, so they become the
                // JSON keys the service receives; Business is null when there are no services or
                // no config.
                string ticket = Solicitar(new
                {
                    Name = nombre, Contact = contacto, Message = mensaje,
                    Machine = MachineFingerprint.ObtenerCodigo(), Version = _version,
                    Business = _s?.Config?.NegocioNombre
                });
                // Only the message is cleared after a success, so the name and contact stay filled
                // for another request.
                _txtMensaje.Clear();
                Estado("Recibimos tu solicitud. Tu número de ticket es " + ticket + ".", UiTheme.Exito);
            }
            catch (Exception ex) { Estado(ex.Message, UiTheme.Peligro); }
            finally { _btnEnviar.Enabled = true; Cursor = Cursors.Default; }
        }

        private void Estado(string texto, Color color) { _lblEstado.Text = texto; _lblEstado.ForeColor = color; }

        /// <summary>Envía la solicitud y devuelve el número de ticket; los errores llegan como mensajes para el usuario.</summary>
        private static string Solicitar(object solicitud)
        {
            // Network failures and the 30-second timeout, which HttpClient raises as
            // TaskCanceledException, become user messages. The InvalidOperationExceptions thrown
            // inside pass through these catches unchanged.
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var cuerpo = new StringContent(JsonConvert.SerializeObject(solicitud), Encoding.UTF8, "application/json"))
                using (var respuesta = http.PostAsync(Services.CloudBackupService.CloudUrl(Servicio) + "tickets", cuerpo).GetAwaiter().GetResult())
                {
                    JObject r;
                    // A body that is not JSON, such as an HTML error page, is reported as the
                    // service being unavailable, whatever the status code.
                    try { r = JObject.Parse(respuesta.Content.ReadAsStringAsync().GetAwaiter().GetResult()); }
                    catch (JsonException) { throw new InvalidOperationException("El centro de soporte no está disponible. Inténtalo más tarde."); }
                    // A success status without a Ticket value is also treated as a rejection. The
                    // service's own Message is shown when present, and the generic text otherwise.
                    if (!respuesta.IsSuccessStatusCode || string.IsNullOrEmpty((string)r["Ticket"]))
                        throw new InvalidOperationException((string)r["Message"] ?? "El centro de soporte rechazó la solicitud.");
                    return (string)r["Ticket"];
                }
            }
            catch (HttpRequestException) { throw new InvalidOperationException("No hay conexión con el centro de soporte. Revisa el internet e inténtalo de nuevo."); }
            catch (TaskCanceledException) { throw new InvalidOperationException("El centro de soporte tardó demasiado. Inténtalo de nuevo."); }
        }
    }
}
