/*
 * Shows this machine's code from LicenseService so it can be sent for a key, with a button to copy
 * it. The key typed in the box is passed to LicenseService.Activar, and the returned message is
 * shown in the status label. The label turns green-dark on success and red otherwise. If reading
 * the machine code throws, the exception text is shown instead and the current licence status is
 * not displayed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Activación de la licencia: muestra el código del equipo para pedir la llave y recibe la
    /// llave. LicenseService la comprueba; si la rechaza se dice por qué.
    /// </summary>
    public class ActivacionForm : Form
    {
        private readonly LicenseService _lic;
        private TextBox _txtCodigo, _txtLlave;
        private Label _lblEstado;

        public ActivacionForm(LicenseService lic)
        {
            _lic = lic;
            Text = "Licencia";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 380);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            _lblEstado = new Label { Name = "lblEstado", Left = 24, Top = 16, Width = 512, Height = 48, Font = UiTheme.FuenteGrande };
            Controls.Add(_lblEstado);

            Controls.Add(new Label { Text = "Código de este equipo (envíelo para recibir su llave):", Left = 24, Top = 72, Width = 512 });
            // On failure codigo becomes empty; the check at the end of the constructor uses that
            // to avoid overwriting the error text.
            string codigo;
            try { codigo = _lic.CodigoMaquina; }
            catch (Exception ex) { codigo = ""; _lblEstado.Text = ex.Message; }
            _txtCodigo = new TextBox { Name = "txtCodigoMaquina", Left = 24, Top = 96, Width = 400, ReadOnly = true, Text = codigo,
                Font = new Font("Consolas", 11), BackColor = Color.White };
            Controls.Add(_txtCodigo);
            var btnCopiar = new Button { Name = "btnCopiar", Text = "Copiar", Left = 432, Top = 94, Width = 104, Height = 30 };
            UiTheme.EstiloBoton(btnCopiar, UiTheme.TextoSuave);
            // Copies only non-empty text, since Clipboard.SetText throws on an empty string.
            btnCopiar.Click += (a, b) => { if (_txtCodigo.Text.Length > 0) Clipboard.SetText(_txtCodigo.Text); };
            Controls.Add(btnCopiar);

            Controls.Add(new Label { Text = "Llave de activación:", Left = 24, Top = 144, Width = 512 });
            _txtLlave = new TextBox { Name = "txtLlave", Left = 24, Top = 168, Width = 512, Height = 100, Multiline = true,
                Font = new Font("Consolas", 11) };
            Controls.Add(_txtLlave);

            var btnActivar = new Button { Name = "btnActivar", Text = "Activar", Left = 24, Top = 316, Width = 200, Height = 44 };
            var btnCerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Left = 376, Top = 316, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnActivar, UiTheme.Exito);
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            btnActivar.Click += (a, b) => Activar();
            Controls.Add(btnActivar);
            Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            // Shown only when the machine code was read, so an error message from that read stays
            // on screen.
            if (codigo.Length > 0) MostrarEstado(_lic.EstadoActual, _lic.Activa);
        }

        private void MostrarEstado(string texto, bool activa)
        {
            _lblEstado.Text = texto;
            // The colour follows the activa flag: ExitoOscuro when active, Peligro otherwise.
            _lblEstado.ForeColor = activa ? UiTheme.ExitoOscuro : UiTheme.Peligro;
        }

        private void Activar()
        {
            // Surrounding spaces and line breaks from pasting into the multiline box are trimmed
            // before the key is checked.
            var llave = _txtLlave.Text.Trim();
            // An empty key is refused here without calling the service.
            if (llave.Length == 0) { MostrarEstado("Escriba la llave de activación.", false); return; }
            string mensaje;
            bool ok;
            // Any exception from Activar becomes a refusal, with its message shown in red.
            try { ok = _lic.Activar(llave, out mensaje); }
            catch (Exception ex) { ok = false; mensaje = ex.Message; }
            // A refused key leaves the saved licence as it was; the reason is shown as given.
            MostrarEstado(mensaje, ok);
        }
    }
}
