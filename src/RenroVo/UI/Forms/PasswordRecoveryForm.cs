/*
 * Walks a provider-assisted password reset in two steps on one dialog. Generar asks the recovery
 * service for a request text for the typed user and shows it read-only for copying. Restablecer
 * then sends the provider's authorization and the new password to the same service. Both steps
 * report failures by putting the exception message in the status label through Estado, so the
 * dialog stays open for another try. Success closes the dialog with DialogResult.OK, and the
 * password boxes are emptied whenever the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Recuperación con ayuda del proveedor: se genera una solicitud ligada a este equipo, el
    /// proveedor devuelve una autorización firmada y con ella se elige la contraseña nueva.
    /// </summary>
    public sealed class PasswordRecoveryForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _usuario, _solicitud, _autorizacion, _password, _confirmar;
        private readonly Label _estado;

        public PasswordRecoveryForm(AppServices s, string usuario)
        {
            _s = s;
            var c = AccessFormLayout.Start(this, "Recuperar con el proveedor", "Genera una solicitud y envíala a tu proveedor. Él te dará una autorización para elegir una contraseña nueva.");
            ClientSize = new Size(520, 690);
            _usuario = AccessFormLayout.Field(c, "Usuario", "UsuarioRecuperacion", false);
            // A null user becomes an empty box, so Generar always passes a string to
            // CrearSolicitud.
            _usuario.Text = usuario ?? "";
            var generar = AccessFormLayout.Button(c, "Generar solicitud", "GenerarSolicitud");
            generar.Click += (a, b) => Generar();
            _solicitud = AccessFormLayout.Field(c, "Solicitud para el proveedor", "SolicitudRecuperacion", false);
            _solicitud.ReadOnly = true;
            _solicitud.Multiline = true;
            _solicitud.Height = 60;
            _solicitud.ScrollBars = ScrollBars.Vertical;
            var copiar = AccessFormLayout.Link(c, "Copiar solicitud");
            // Clipboard.SetText throws on an empty string, so copying is skipped until a request
            // has been generated.
            copiar.Click += (a, b) => { if (_solicitud.TextLength > 0) Clipboard.SetText(_solicitud.Text); };
            _autorizacion = AccessFormLayout.Field(c, "Autorización del proveedor", "AutorizacionRecuperacion", false);
            _password = AccessFormLayout.Field(c, "Contraseña nueva (mínimo 8 caracteres)", "NuevaPassword", true);
            _confirmar = AccessFormLayout.Field(c, "Confirmar contraseña nueva", "ConfirmarPassword", true);
            AccessFormLayout.ShowPassword(c, _password, _confirmar);
            var guardar = AccessFormLayout.Button(c, "Guardar contraseña", "GuardarPassword");
            guardar.Click += (a, b) => Restablecer();
            _estado = AccessFormLayout.Status(c);
            var volver = AccessFormLayout.Link(c, "Volver");
            volver.Click += (a, b) => Close();
            // Clearing on FormClosing covers every way out, including Volver, the window's close
            // box and a successful save.
            FormClosing += (a, b) => { _password.Clear(); _confirmar.Clear(); };
        }

        private void Generar()
        {
            try
            {
                _solicitud.Text = _s.Recuperacion.CrearSolicitud(_usuario.Text);
                Estado("Envía la solicitud a tu proveedor y escribe aquí la autorización que te dé.", false);
            }
            catch (Exception ex) { Estado(ex.Message, true); }
        }

        private void Restablecer()
        {
            // Only the match of the two boxes is checked here; any other rejection arrives as an
            // exception from Restablecer and is shown in the status label.
            if (_password.Text != _confirmar.Text) { Estado("Las contraseñas no coinciden.", true); return; }
            try
            {
                // Surrounding spaces or line breaks picked up when pasting are trimmed off the
                // authorization; the password is passed exactly as typed.
                var u = _s.Recuperacion.Restablecer(_autorizacion.Text.Trim(), _password.Text);
                MessageBox.Show(this, "Contraseña cambiada para " + u.NombreUsuario + ". Ya puedes iniciar sesión.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Estado(ex.Message, true); }
        }

        /// <summary>
        /// When error is true the message is painted in the danger color, otherwise in the soft
        /// text color; the text replaces whatever the previous step left.
        /// </summary>
        private void Estado(string texto, bool error)
        {
            _estado.ForeColor = error ? UiTheme.Peligro : UiTheme.TextoSuave;
            _estado.Text = texto;
        }
    }
}
