/*
 * Dialog that captures a payment toward a customer's balance. The constructor builds a fixed
 * layout and proposes the full balance as the amount. Only Aceptar closes the dialog with OK, and
 * only after the amount parses, is above zero and is no more than the balance. The caller reads
 * Monto, Metodo and Nota after an OK result. On Cancel they keep their default values.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.Core.Enums;

namespace RenroVo.UI.Forms
{
    /// <summary>Captura un abono a la cuenta de un cliente: monto, forma de pago y nota.</summary>
    public class AbonoForm : Form
    {
        private readonly decimal _saldo;
        private readonly TextBox _txtMonto, _txtNota;
        private readonly ComboBox _cboMetodo;

        public decimal Monto { get; private set; }
        public MetodoPago Metodo { get; private set; }
        public string Nota { get; private set; }

        /// <summary>
        /// The saldo argument is both shown as the debt and used in Aceptar as the upper bound for
        /// the amount.
        /// </summary>
        public AbonoForm(string nombre, decimal saldo)
        {
            _saldo = saldo;
            Text = "Abono a cuenta";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(400, 340);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = nombre, Left = 24, Top = 14, Width = 352, Height = 26, Font = UiTheme.FuenteGrande, AutoEllipsis = true });
            Controls.Add(new Label { Text = "Debe " + UiTheme.Money(saldo), Left = 24, Top = 42, Width = 352, ForeColor = UiTheme.Peligro });
            Controls.Add(new Label { Text = "Monto del abono", Left = 24, Top = 76, Width = 352 });
            // Se propone liquidar todo lo que debe.
            _txtMonto = new TextBox { Left = 24, Top = 98, Width = 352, Font = UiTheme.FuenteGrande, Text = saldo.ToString("0.00", CultureInfo.CurrentCulture) };
            Controls.Add(new Label { Text = "Forma de pago", Left = 24, Top = 138, Width = 352 });
            _cboMetodo = new ComboBox { Left = 24, Top = 160, Width = 352, DropDownStyle = ComboBoxStyle.DropDownList };
            // El crédito no se ofrece: un abono no se paga fiando.
            _cboMetodo.Items.AddRange(new object[] { "Efectivo", "Tarjeta", "Transferencia" });
            // Index 0 preselects Efectivo. Aceptar casts this index straight to MetodoPago.
            _cboMetodo.SelectedIndex = 0;
            Controls.Add(new Label { Text = "Nota (opcional)", Left = 24, Top = 198, Width = 352 });
            _txtNota = new TextBox { Left = 24, Top = 220, Width = 352 };

            var ok = new Button { Text = "Registrar abono", Left = 24, Top = 276, Width = 200, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 236, Top = 276, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Exito);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            // The OK button has no DialogResult of its own, so a failed validation leaves the
            // dialog open. The cancel button closes it by itself with Cancel.
            ok.Click += (a, b) => Aceptar();
            Controls.Add(_txtMonto); Controls.Add(_cboMetodo); Controls.Add(_txtNota);
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
            // Focusing and selecting the proposed amount lets the user type over it at once.
            Shown += (a, b) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Aceptar()
        {
            // Currency signs and spaces are stripped before parsing. For example, "$ 1 250.00"
            // becomes "1250.00". NumberStyles.Number with the current culture also accepts that
            // culture's group and decimal separators.
            var txt = (_txtMonto.Text ?? "").Replace("$", "").Replace(" ", "").Trim();
            if (!decimal.TryParse(txt, NumberStyles.Number, CultureInfo.CurrentCulture, out var monto) || monto <= 0)
            {
                MessageBox.Show(this, "Escriba un monto mayor a cero.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The comparison uses the unrounded value. With a balance of 100.00, an entry of
            // 100.004 is rejected.
            if (monto > _saldo)
            {
                MessageBox.Show(this, "El abono no puede ser mayor a lo que debe (" + UiTheme.Money(_saldo) + ").", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Math.Round on a decimal with two places rounds midpoints to even, so 10.125 becomes
            // 10.12.
            Monto = Math.Round(monto, 2);
            // The cast maps indexes 0, 1 and 2 to MetodoPago's numeric values 0, 1 and 2. The item
            // order above must therefore follow the enum's order.
            Metodo = (MetodoPago)_cboMetodo.SelectedIndex;
            // A blank or whitespace note is stored as null, and any other note is trimmed.
            Nota = string.IsNullOrWhiteSpace(_txtNota.Text) ? null : _txtNota.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
