/*
 * Adds two online sections to an existing settings form: recovery-email verification, and buttons
 * that open the account, reports and cloud-backup windows. Attach finds the form's scrolling panel
 * and starts below its lowest control. Add places each control at a running y and moves y down,
 * and a step of 0 lets the next control share the same row. The email flow runs in two steps:
 * "Enviar código" asks the service for a request id and enables "Verificar", which then confirms
 * that id with the typed code. Run carries each blocking service call off the UI thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Online sections of the settings window: the signed-in user's recovery e-mail and the way
    /// to the account, reports and cloud backup screens. They go below the last control of its
    /// scrolling panel.
    /// </summary>
    public static class OnlineSettingsSections
    {
        public static void Attach(Form form, AppServices s)
        {
            // The form must have a direct child Panel with AutoScroll set that already holds at
            // least one control. Otherwise First or Max throws.
            var panel = form.Controls.OfType<Panel>().First(p => p.AutoScroll);
            // New content starts 8 px below the lowest existing control.
            int y = panel.Controls.Cast<Control>().Max(c => c.Bottom) + 8;
            var user = s.Session.UsuarioActual;

            Title(panel, "Correo de recuperación", ref y);
            // With nobody signed in there is no profile, and the send button is disabled below.
            var profile = user == null ? null : s.CorreoAcceso.Profile(user.Id, false);
            var state = Add(panel, new Label { Name = "EstadoCorreoRecuperacion", Width = 500, Height = 40, ForeColor = UiTheme.TextoSuave }, ref y, 44);
            state.Text = profile?.Email != null
                ? "Correo verificado de " + user.NombreUsuario + ": " + profile.Email + ". Para cambiarlo, verifica otro."
                : "Verifica un correo para recuperar tu acceso si olvidas la contraseña.";
            Add(panel, new Label { Text = "Correo", Width = 500 }, ref y, 22);
            // A step of 0 keeps y on this row, so the send button placed next lands beside the
            // text box at Left 366.
            var email = Add(panel, new TextBox { Name = "CorreoRecuperacion", Width = 340, Text = profile?.Email ?? "" }, ref y, 0);
            var send = Add(panel, new Button { Name = "EnviarCodigoCorreo", Text = "Enviar código", Left = 366, Width = 150, Height = 30 }, ref y, 38);
            Add(panel, new Label { Text = "Código que recibiste", Width = 500 }, ref y, 22);
            var code = Add(panel, new TextBox { Name = "CodigoCorreo", Width = 340 }, ref y, 0);
            var confirm = Add(panel, new Button { Name = "VerificarCorreo", Text = "Verificar", Left = 366, Width = 150, Height = 30, Enabled = false }, ref y, 38);
            var status = Add(panel, new Label { Name = "EstadoCorreo", Width = 500, Height = 40, ForeColor = UiTheme.TextoSuave }, ref y, 44);
            UiTheme.EstiloBoton(send, UiTheme.Acento);
            UiTheme.EstiloBoton(confirm);
            send.Enabled = user != null;
            // The request id is shared by both click handlers. It is set only by a successful send
            // and then consumed by Verificar.
            string requestId = null;
            send.Click += async (_, __) =>
            {
                var address = email.Text;
                // The address is read on the UI thread before the work starts, because the work
                // runs on a pool thread. GetResult blocks that pool thread and rethrows the
                // service's exception unwrapped, so Run shows its own message.
                if (await Run(panel, status, () => { var r = s.CorreoAcceso.BeginVerify(address).GetAwaiter().GetResult(); requestId = r.RequestId; return r.Message; }))
                { confirm.Enabled = true; code.Focus(); }
            };
            confirm.Click += async (_, __) =>
            {
                var typed = code.Text;
                AccessSaved saved = null;
                // On failure Verificar stays enabled, so the user can retype the code.
                if (!await Run(panel, status, () => { saved = s.CorreoAcceso.ConfirmEmail(requestId, typed).GetAwaiter().GetResult(); return "Correo verificado."; })) return;
                confirm.Enabled = false; code.Clear();
                // The label shows the typed address trimmed and lowercased.
                state.Text = "Correo verificado de " + user.NombreUsuario + ": " + email.Text.Trim().ToLowerInvariant() + ".";
                // The codes are shown only now; the database keeps their hashes.
                using (var f = new TextoForm("Códigos de emergencia",
                    "Guarda estos códigos en un lugar seguro. Cada uno sirve una vez para elegir una contraseña nueva sin internet.\n" +
                    "No se volverán a mostrar.\n\n" + string.Join("\n", saved.EmergencyCodes)))
                    f.ShowDialog(form);
            };

            Title(panel, "Cuenta y nube", ref y);
            var account = Add(panel, new Button { Name = "AbrirCuentaNube", Text = "Cuenta y sucursales", Width = 246, Height = 34 }, ref y, 0);
            var reports = Add(panel, new Button { Name = "AbrirInformes", Text = "Informes por correo", Left = 270, Width = 246, Height = 34 }, ref y, 44);
            UiTheme.EstiloBoton(account);
            UiTheme.EstiloBoton(reports);
            // Both buttons open AccountCloudForm. The reports button passes "informes" as the
            // third argument.
            account.Click += (_, __) => { using (var f = new AccountCloudForm(s, null, null)) f.ShowDialog(form); };
            reports.Click += (_, __) => { using (var f = new AccountCloudForm(s, null, "informes")) f.ShowDialog(form); };
            // The cloud backup of this database: its state, "Respaldar ahora" and taking over as the main device.
            var backup = Add(panel, new Button { Name = "AbrirRespaldoNube", Text = "Respaldo en la nube", Width = 246, Height = 34 }, ref y, 44);
            UiTheme.EstiloBoton(backup);
            // Each window is modal to the settings form and disposed when it closes.
            backup.Click += (_, __) => { using (var f = new CloudBackupForm(s, null, null, true, false, null)) f.ShowDialog(form); };
        }

        private static void Title(Panel p, string text, ref int y)
        {
            // A 6 px gap separates a section title from the content above it.
            y += 6;
            Add(p, new Label { Text = text, Width = 500, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario }, ref y, 32);
        }

        /// <summary>Places the control at y (at Left 16 unless it has its own) and moves y down by step.</summary>
        private static T Add<T>(Panel p, T c, ref int y, int step) where T : Control
        {
            // A Left of 0 counts as unset, so a control cannot be placed at x = 0 through this
            // helper.
            if (c.Left == 0) c.Left = 16;
            c.Top = y;
            p.Controls.Add(c);
            y += step;
            return c;
        }

        /// <summary>
        /// Runs work off the UI thread with host disabled and shows its message in status, or the
        /// error in red. True when the work succeeded.
        /// </summary>
        internal static async Task<bool> Run(Control host, Label status, Func<string> work)
        {
            // Disabling the host prevents a second click while the call is running.
            host.Enabled = false;
            status.ForeColor = UiTheme.TextoSuave;
            status.Text = "Conectando…";
            try
            {
                // Task.Run executes the work on the thread pool. The await resumes on the UI
                // thread, so setting the label here is allowed.
                status.Text = await Task.Run(work);
                status.ForeColor = UiTheme.Exito;
                return true;
            }
            catch (Exception ex)
            {
                status.ForeColor = UiTheme.Peligro;
                // The exception's message is shown in red and false is returned, so callers skip
                // their follow-up steps.
                status.Text = ex.Message;
                return false;
            }
            finally { if (!host.IsDisposed) host.Enabled = true; }
        }
    }
}
