/*
 * Lets the owner confirm a cloud account in two steps: a code is requested with the address and
 * password, and then the code is typed back. The form also shows this database's cloud branch, its
 * last backup and its last error. Each button runs its call through OnlineSettingsSections.Run,
 * which reports to the status label, and then ShowState recomputes every text and which controls
 * are enabled. requestId carries the first step into the second, and VerifiedAccount holds the
 * confirmed account; the form ends with OK when that account is set and Bound holds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Verifies the owner's cloud account with a mailed code and shows this database's cloud
    /// backup. It ends with DialogResult.OK once VerifiedAccount is set.
    /// </summary>
    public sealed class CloudBackupForm : Form
    {
        private readonly AppServices s;
        private readonly bool ownerOnly, closeWhenVerified;
        private readonly TextBox email, password, code;
        private readonly Button send, verify, backup, primary;
        private readonly Label state, status;
        /// <summary>
        /// Set by the send step and read by the verify step; it stays null until a code has been
        /// requested.
        /// </summary>
        private string requestId;
        /// <summary>
        /// Starts as the account passed in or, when that is null, the one CuentaNube.Current
        /// returns; only a successful verification replaces it.
        /// </summary>
        public CloudReply VerifiedAccount { get; private set; }

        /// <param name="account">An owner already verified, or null.</param>
        /// <param name="ownerOnly">Only the account this database is bound to may be verified.</param>
        /// <param name="closeWhenVerified">Close with OK as soon as the account is verified.</param>
        /// <param name="reason">Why the account is asked for; null for the backup text.</param>
        public CloudBackupForm(AppServices services, CloudReply account, string email, bool ownerOnly,
            bool closeWhenVerified, string reason)
        {
            s = services;
            this.ownerOnly = ownerOnly;
            this.closeWhenVerified = closeWhenVerified;
            VerifiedAccount = account ?? s.CuentaNube.Current();
            var c = AccessFormLayout.Start(this, "Respaldo en la nube", reason ?? "Verifica la cuenta del dueño con el código que te enviamos por correo. El equipo principal de la sucursal sube un respaldo cada día.");
            ClientSize = new Size(520, 600);
            state = new Label { Name = "EstadoNube", AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 4, 0, 8) };
            AccessFormLayout.Add(c, state);
            this.email = AccessFormLayout.Field(c, "Correo de la cuenta del dueño", "CorreoCuenta", false);
            // An explicit address wins over the verified account's address; with neither, the box
            // starts empty.
            this.email.Text = email ?? VerifiedAccount?.Email ?? "";
            password = AccessFormLayout.Field(c, "Contraseña de la cuenta", "PasswordCuenta", true);
            send = AccessFormLayout.Button(c, "Enviar código", "EnviarCodigoCuenta");
            code = AccessFormLayout.Field(c, "Código que te enviamos", "CodigoCuenta", false);
            verify = AccessFormLayout.Button(c, "Verificar", "VerificarCuenta");
            backup = AccessFormLayout.Button(c, "Respaldar ahora", "RespaldarAhora");
            primary = AccessFormLayout.Button(c, "Usar este equipo como principal", "HacerPrincipal");
            status = AccessFormLayout.Status(c);
            send.Click += async (_, __) =>
            {
                // Copied into locals before Run, so the call uses the values typed at the moment
                // of the click.
                string address = this.email.Text, typedPassword = password.Text;
                // Focus moves to the code box only when Run reports success.
                if (await OnlineSettingsSections.Run(c, status, () => { var r = s.CuentaCompartida.Start("login", address, typedPassword, null); requestId = r.RequestId; return r.Message; }))
                    code.Focus();
                ShowState();
            };
            verify.Click += async (_, __) =>
            {
                // Uses the requestId from the last send; if no code was requested, it is null and
                // Confirm decides the outcome.
                string id = requestId, typed = code.Text;
                CloudReply owner = null;
                if (await OnlineSettingsSections.Run(c, status, () => { owner = s.CuentaCompartida.Confirm(id, typed); return "Cuenta verificada: " + owner.Email + "."; }))
                {
                    // The password and code are cleared once the account is verified; with
                    // closeWhenVerified, the OK result closes the dialog and ShowState is skipped.
                    password.Clear(); code.Clear();
                    VerifiedAccount = owner;
                    if (closeWhenVerified) { DialogResult = DialogResult.OK; return; }
                }
                ShowState();
            };
            backup.Click += async (_, __) =>
            {
                await OnlineSettingsSections.Run(c, status, () => { s.Nube.BackupNow(); return "Respaldo guardado en la nube."; });
                ShowState();
            };
            primary.Click += async (_, __) =>
            {
                // Captured before the await; this button is enabled only when VerifiedAccount is
                // set, as ShowState arranges.
                var verified = VerifiedAccount;
                await OnlineSettingsSections.Run(c, status, () => { var b = s.Nube.MakePrimary(verified); return "Este equipo es ahora el principal de " + b.Name + "."; });
                ShowState();
            };
            ShowState();
            // An account that is already verified on entry closes the dialog at once, when
            // closeWhenVerified asks for it and Bound holds.
            Shown += (_, __) => { if (VerifiedAccount != null && closeWhenVerified && Bound()) DialogResult = DialogResult.OK; };
            // Any close, including the window's close button, turns into OK while a verified
            // account is set and Bound holds, so the caller can read VerifiedAccount.
            FormClosing += (_, __) => { if (VerifiedAccount != null && Bound()) DialogResult = DialogResult.OK; };
        }

        /// <summary>
        /// With ownerOnly, the database must already have cloud state; without ownerOnly, any
        /// account counts.
        /// </summary>
        private bool Bound() { return !ownerOnly || s.Nube.State() != null; }

        private void ShowState()
        {
            var st = s.Nube.State();
            bool principal = s.Nube.IsPrimary();
            // Config is reloaded before reading nube.ultimo-respaldo, so a value stored since the
            // form opened is shown.
            s.Config.Recargar();
            DateTime last;
            // The stored time is parsed as round-trip text in the invariant culture and shown in
            // local time; an empty or unreadable value gives the no-backups line instead.
            var text = st?.Branch == null
                ? "Esta base aún no está en la nube. Vincúlala como sucursal en Cuenta y sucursales."
                : "Sucursal " + st.Branch.Name + " de " + st.Branch.Business + ". " +
                  (principal ? "Este equipo es el principal y sube los respaldos." : "Otro equipo es el principal y sube los respaldos.") +
                  (DateTime.TryParse(s.Config.Get("nube.ultimo-respaldo", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
                      ? "\nÚltimo respaldo: " + last.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "." : "\nAún no hay respaldos en la nube.") +
                  (s.Nube.LastError != null ? "\nÚltimo error: " + s.Nube.LastError : "");
            if (VerifiedAccount != null) text = "Cuenta verificada: " + VerifiedAccount.Email + ".\n" + text;
            state.Text = text;
            // Verification is offered only while no account is verified and, with ownerOnly, only
            // once the database has cloud state.
            bool canVerify = VerifiedAccount == null && (!ownerOnly || st != null);
            email.Enabled = password.Enabled = send.Enabled = code.Enabled = verify.Enabled = canVerify;
            // Only the primary computer of a linked branch can back up now. The make-primary
            // button appears on the other computers and needs a verified account.
            backup.Enabled = st?.Branch != null && principal;
            primary.Visible = st?.Branch != null && !principal;
            primary.Enabled = VerifiedAccount != null;
        }
    }
}
