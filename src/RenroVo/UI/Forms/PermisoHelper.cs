/*
 * Gates an action behind a permission key and lets another user override it with a PIN. Asegurar
 * returns true at once when the session holds the key. Otherwise it checks whether any PIN
 * authorizer exists, asks for a PIN through the modal PedirPin dialog, and verifies it with the
 * auth service. Only the PIN path writes an audit entry, filed under the authorizing user's Id.
 */
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Revisa un permiso antes de una acción. Sin el permiso, otro usuario que lo tenga puede
    /// autorizarla con su PIN; la autorización queda en la auditoría.
    /// </summary>
    public static class PermisoHelper
    {
        public static bool Asegurar(AppServices s, IWin32Window owner, string clave, string accion)
        {
            if (s.Session.TienePermiso(clave)) return true;
            // With nobody able to authorize, a PIN prompt would lead nowhere, so the user gets a
            // warning and false instead.
            if (!s.Auth.HayAutorizadorPorPin(clave))
            {
                MessageBox.Show(owner, "No tienes permiso para: " + accion + ".\n\nPide al administrador que te dé el permiso.",
                    "Permiso requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string pin = PedirPin(owner, accion);
            // Cancelar no autoriza ni avisa.
            if (pin == null) return false;
            // AutorizarPorPin returns the authorizing user, or null when the PIN is wrong or its
            // owner lacks the key; both cases share one message.
            var autoriza = s.Auth.AutorizarPorPin(pin, clave);
            if (autoriza == null)
            {
                MessageBox.Show(owner, "PIN incorrecto o sin permiso para: " + accion + ".",
                    "Permiso requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var actual = s.Session.UsuarioActual;
            // The detail reads "accion: autorizó A a B", where A is the PIN owner and B the
            // session user; with no user logged in, the " a B" part is left off.
            s.Auditoria.Registrar(autoriza.Id, "autorizacion", "permisos", clave,
                accion + ": autorizó " + autoriza.Nombre + (actual != null ? " a " + actual.Nombre : ""));
            return true;
        }

        /// <summary>Pide el PIN enmascarado; null si se cancela.</summary>
        private static string PedirPin(IWin32Window owner, string accion)
        {
            using (var f = new Form())
            {
                f.Text = "Autorización";
                f.Icon = UiTheme.AppIcon;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.BackColor = UiTheme.Panel;
                f.Font = UiTheme.FuenteBase;
                f.ClientSize = new Size(360, 190);
                f.Controls.Add(new Label
                {
                    Text = "No tienes permiso para: " + accion + ".\nUn usuario autorizado puede escribir su PIN:",
                    Left = 16, Top = 14, Width = 328, Height = 48
                });
                // MaxLength caps the PIN at 8 characters and the mask hides it; Enter presses
                // Autorizar and Escape presses Cancelar through AcceptButton and CancelButton.
                var txt = new TextBox { Left = 16, Top = 68, Width = 328, UseSystemPasswordChar = true, Font = UiTheme.FuenteGrande, MaxLength = 8 };
                var ok = new Button { Text = "Autorizar", Left = 16, Top = 124, Width = 160, Height = 44, DialogResult = DialogResult.OK };
                var cancelar = new Button { Text = "Cancelar", Left = 184, Top = 124, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(ok);
                UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
                f.Controls.Add(txt); f.Controls.Add(ok); f.Controls.Add(cancelar);
                f.AcceptButton = ok; f.CancelButton = cancelar;
                f.Shown += (a, b) => txt.Focus();
                // An empty box accepted with Enter returns "" rather than null, so it goes on to
                // AutorizarPorPin; closing the window counts as Cancel and returns null. The text
                // is read before the using block disposes the form.
                return f.ShowDialog(owner) == DialogResult.OK ? txt.Text : null;
            }
        }
    }
}
