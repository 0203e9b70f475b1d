/*
 * Asks for the opening cash amount, parses it and calls s.Caja.AbrirCaja with the current user's
 * id. The dialog closes with OK only when that call returns; any exception is shown and leaves the
 * dialog open for another try.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Apertura de caja con el fondo inicial. Cierra con OK solo si la caja quedó abierta; quien
    /// llama recarga la caja de la sesión.
    /// </summary>
    public class AperturaCajaForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtMonto;

        public AperturaCajaForm(AppServices s)
        {
            _s = s;
            Text = "Apertura de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(400, 220);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            // With no current user the label shows an empty cashier name.
            var u = _s.Session.UsuarioActual;
            Controls.Add(new Label { Text = "Cajero: " + (u != null ? u.Nombre : ""), Left = 24, Top = 16, Width = 352 });
            Controls.Add(new Label { Text = "Fondo inicial (efectivo en caja)", Left = 24, Top = 48, Width = 352 });
            _txtMonto = new TextBox { Name = "txtMonto", Left = 24, Top = 72, Width = 352, Font = UiTheme.FuenteGrande, Text = "0.00" };
            Controls.Add(_txtMonto);

            var btnOk = new Button { Name = "btnAceptar", Text = "Abrir caja", Left = 24, Top = 150, Width = 180, Height = 44 };
            var btnCan = new Button { Name = "btnCancelar", Text = "Cancelar", Left = 216, Top = 150, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk, UiTheme.Exito);
            UiTheme.EstiloBoton(btnCan, UiTheme.TextoSuave);
            btnOk.Click += (a, b) => Abrir();
            Controls.Add(btnOk);
            Controls.Add(btnCan);
            AcceptButton = btnOk;
            CancelButton = btnCan;
            // The default "0.00" is selected on Shown, so typing replaces it.
            Shown += (a, b) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Abrir()
        {
            decimal monto;
            // The "$" sign and surrounding spaces are stripped, then the text is parsed with the
            // current culture; NumberStyles.Number accepts group separators, so "$1,250.50" gives
            // 1250.50 where the comma groups digits.
            if (!decimal.TryParse(_txtMonto.Text.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out monto))
            {
                MessageBox.Show("Escriba un monto válido.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                _s.Caja.AbrirCaja(_s.Session.UsuarioActual.Id, monto);
                // DialogResult is set before Close, so the caller reads OK.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open, so the caller only sees OK after a real opening.
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
