/*
 * Runs password recovery by email in two stages. Send asks the access service to start a reset for
 * the address, and Save submits an authorization code with the new password. The code can be typed
 * by the user, taken from a clicked link by TakeLink, or be a saved emergency code, which skips
 * email and uses the offline reset. A 300 ms timer refreshes the resend countdown and polls for
 * links. The busy flag set around both async calls blocks polling, disables buttons and refuses
 * closing mid-request.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Kodomo.Access;
using RenroVo.App;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    public sealed class EmailPasswordRecoveryForm : Form
    {
        private readonly AppServices s;
        private readonly TextBox email, code, password, confirm;
        private readonly ComboBox accounts;
        private readonly Button send, save;
        private readonly Label status;
        private readonly CheckBox emergency;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls directly.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 300 };
        /// <summary>
        /// requestId is the reset begun by Send or a link. autoCode is a code taken from a link,
        /// and Save prefers it over the box text.
        /// </summary>
        private string requestId, autoCode;
        private DateTime resendAfter;
        private bool busy;
        public string RecoveredUsername { get; private set; }

        public EmailPasswordRecoveryForm(AppServices services, string initialUsername = null)
        {
            s = services;
            var c = AccessFormLayout.Start(this, "Recupera tu acceso", "Escribe tu correo registrado. Te enviaremos tu usuario y una autorización para elegir una contraseña nueva.");
            ClientSize = new Size(520, 690);
            email = AccessFormLayout.Field(c, "Correo registrado", "CorreoRecuperacion", false);
            accounts = new ComboBox { Name = "UsuarioRecuperacion", AccessibleName = "Usuario que deseas recuperar", DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new Padding(0, 5, 0, 6) };
            AccessFormLayout.Add(c, accounts); send = AccessFormLayout.Button(c, "Enviar correo", "EnviarRecuperacion");
            send.Click += async (_, __) => await Send();
            code = AccessFormLayout.Field(c, "Código de autorización", "CodigoAutorizacion", false);
            code.Enabled = false; code.MaxLength = 128;
            password = AccessFormLayout.Field(c, "Contraseña nueva (mínimo 8 caracteres)", "NuevaPassword", true); password.Enabled = false;
            confirm = AccessFormLayout.Field(c, "Confirmar contraseña nueva", "ConfirmarPassword", true); confirm.Enabled = false;
            AccessFormLayout.ShowPassword(c, password, confirm);
            save = AccessFormLayout.Button(c, "Guardar contraseña", "GuardarPassword"); save.Enabled = false;
            save.Click += async (_, __) => await Save();
            status = AccessFormLayout.Status(c);
            emergency = new CheckBox { Name = "UsarEmergencia", Text = "Usar un código de emergencia sin internet", AutoSize = true, Margin = new Padding(0, 16, 0, 4) };
            AccessFormLayout.Add(c, emergency);
            // Toggling emergency mode drops any link code and clears the box. The code, password
            // and save controls stay enabled if emergency is on or a request already exists.
            emergency.CheckedChanged += (_, __) => { autoCode = null; code.ReadOnly = false; code.Clear(); email.Enabled = send.Visible = !emergency.Checked; code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = emergency.Checked || requestId != null; status.Text = emergency.Checked ? "Escribe uno de los códigos que guardaste al verificar tu correo." : ""; };
            // Only user typing clears autoCode; while the box is read-only it shows placeholder
            // text, not the code.
            code.TextChanged += (_, __) => { if (!code.ReadOnly) autoCode = null; };
            // A new address invalidates the request, the link code and the account list, so Send
            // starts over.
            email.TextChanged += (_, __) => { requestId = null; autoCode = null; accounts.Items.Clear(); accounts.Visible = false; };
            var other = AccessFormLayout.Link(c, "No verifiqué un correo · Recuperar con ayuda del proveedor");
            other.Name = "RecuperarConProveedor";
            other.Click += (sender, args) => {
                using (var form = new PasswordRecoveryForm(s, initialUsername)) {
                    // Recovery through the other form reports initialUsername as the recovered
                    // user and closes this form with OK.
                    if (form.ShowDialog(this) == DialogResult.OK) { RecoveredUsername = initialUsername; DialogResult = DialogResult.OK; Close(); }
                }
            };
            var back = AccessFormLayout.Link(c, "Volver al inicio de sesión"); back.Click += (_, __) => Close(); AcceptButton = send;
            // The countdown rounds up: 4.2 s left shows "Reenviar en 5 s". A past resendAfter
            // gives a negative span, which is clamped to 0 and re-enables Send unless busy.
            timer.Tick += delegate { int seconds = (int)Math.Max(0, Math.Ceiling((resendAfter - DateTime.UtcNow).TotalSeconds)); send.Enabled = !busy && seconds == 0; send.Text = busy ? "Enviando…" : seconds > 0 ? "Reenviar en " + seconds + " s" : requestId == null ? "Enviar correo" : "Reenviar correo"; TakeLink(); };
            Shown += delegate { timer.Start(); TakeLink(); email.Focus(); };
            // Closing is refused while a request is in flight; otherwise both password boxes are
            // wiped.
            FormClosing += (_, e) => { if (busy) { e.Cancel = true; return; } timer.Stop(); password.Clear(); confirm.Clear(); };
        }

        private async Task Send()
        {
            SetBusy(true); status.ForeColor = UiTheme.TextoSuave;
            try {
                var options = s.CorreoAcceso.Accounts(email.Text);
                // If the address has several accounts and none is chosen, the first press only
                // shows the list; the next press sends. With no account chosen, 0 is sent as the
                // user id.
                if (options.Count > 1 && accounts.SelectedItem == null) {
                    accounts.Items.Clear();
                    foreach (var account in options) accounts.Items.Add(account);
                    accounts.Visible = true;
                    status.Text = "Selecciona el usuario que quieres recuperar y pulsa Enviar correo.";
                    return;
                }
                var selected = accounts.SelectedItem as AccessAccount;
                var result = await s.CorreoAcceso.BeginReset(email.Text, selected != null ? selected.UserId : 0);
                // The timer turns the returned RetryAfterSeconds into the resend countdown.
                requestId = result.RequestId; resendAfter = DateTime.UtcNow.AddSeconds(result.RetryAfterSeconds); autoCode = null;
                code.ReadOnly = false; code.Clear(); code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = true;
                AcceptButton = save;
                status.Text = result.Message + " Revisa también la carpeta de correo no deseado.";
                code.Focus();
            } catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
            finally { SetBusy(false); }
        }

        private void TakeLink()
        {
            if (busy) return;
            var link = AccessLinkChannel.Peek;
            if (link == null) return;
            var request = s.CorreoAcceso.Pending(link.RequestId);
            // Only pending requests of kind reset are applied; any other link is left on the
            // channel.
            if (request == null || request.Kind != "reset") return;
            // Order matters here. Unchecking emergency and setting email.Text both fire handlers
            // that clear requestId and autoCode, so those are assigned afterwards. ReadOnly is set
            // before the placeholder text so code.TextChanged keeps autoCode.
            emergency.Checked = false;
            email.Text = s.CorreoAcceso.Profile(request.UserId, false)?.Email ?? "";
            requestId = link.RequestId; autoCode = link.Code;
            code.ReadOnly = true; code.Text = "Autorización del enlace cargada";
            code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = true;
            status.Text = "La autorización está cargada. Elige tu contraseña nueva.";
            // The link is cleared only after it is applied, so each link is used once.
            AcceptButton = save; AccessLinkChannel.Clear(link); Activate(); password.Focus();
        }

        private async Task Save()
        {
            SetBusy(true);
            try {
                AccessSaved result;
                if (emergency.Checked) {
                    // Control values are read on the UI thread before Task.Run, because the
                    // offline reset runs on a pool thread.
                    var emergencyCode = code.Text; var newPassword = password.Text; var confirmation = confirm.Text;
                    result = await Task.Run(() => s.CorreoAcceso.ResetOffline(emergencyCode, newPassword, confirmation));
                } else {
                    result = await s.CorreoAcceso.Reset(requestId, autoCode ?? code.Text, password.Text, confirm.Text);
                }
                RecoveredUsername = result.Username; password.Clear(); confirm.Clear();
                status.ForeColor = UiTheme.Exito; status.Text = "Contraseña actualizada. Tu usuario es " + RecoveredUsername + ".";
                // busy must be false before DialogResult is set, since the FormClosing handler
                // cancels any close while busy.
                SetBusy(false);
                DialogResult = DialogResult.OK;
            } catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
            finally { SetBusy(false); }
        }

        private void SetBusy(bool value)
        {
            busy = value;
            // Save re-enables only when emergency is on or a request exists. Send is enabled here,
            // and the next tick reapplies any remaining cooldown.
            send.Enabled = !value; save.Enabled = !value && (emergency.Checked || requestId != null);
            save.Text = value ? "Guardando…" : "Guardar contraseña";
            email.Enabled = !value && !emergency.Checked; emergency.Enabled = !value;
        }

        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
