/*
 * Modal dialog that asks where a discount applies (the chosen product or the whole sale), whether
 * it is a percentage or an amount in pesos, and its value. The caller reads AToda, EsPorcentaje
 * and Valor after the dialog returns OK. AToda and EsPorcentaje read the radio buttons live, while
 * Valor is only set by Aceptar once the typed text passes validation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Pedir un descuento para el producto elegido o para toda la venta, en porcentaje o en pesos.
    /// </summary>
    public class DescuentoForm : Form
    {
        private RadioButton _rbProducto;
        private RadioButton _rbVenta;
        private RadioButton _rbPorc;
        private RadioButton _rbMonto;
        private TextBox _txtValor;

        /// <summary>True si el descuento es de toda la venta; False si es del producto elegido.</summary>
        public bool AToda
        {
            get { return _rbVenta.Checked; }
        }

        /// <summary>True si el valor es porcentaje; False si es un importe en pesos.</summary>
        public bool EsPorcentaje
        {
            get { return _rbPorc.Checked; }
        }

        /// <summary>El número que se tecleó (porcentaje o pesos, según EsPorcentaje).</summary>
        public decimal Valor { get; private set; }

        /// <summary>
        /// With no product, the product option is disabled and the whole sale is pre-selected, so
        /// AToda is true unless the user can pick a product.
        /// </summary>
        public DescuentoForm(bool hayProducto, string nombreProducto)
        {
            ConstruirUi(hayProducto, nombreProducto);
        }

        private void ConstruirUi(bool hayProducto, string nombreProducto)
        {
            Text = "Descuento";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 280);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            Controls.Add(new Label
            {
                Text = "Aplicar el descuento a:",
                Left = 20, Top = 16, Width = 340,
                ForeColor = UiTheme.TextoSuave
            });

            // Each pair of options sits in its own panel, so the two choices are independent.
            var pnlDestino = new Panel { Left = 24, Top = 40, Width = 336, Height = 52 };
            var pnlTipo = new Panel { Left = 24, Top = 126, Width = 336, Height = 26 };
            Controls.Add(pnlDestino);
            Controls.Add(pnlTipo);

            _rbProducto = new RadioButton
            {
                Text = hayProducto ? "El producto: " + Recorta(nombreProducto) : "El producto seleccionado",
                Left = 0, Top = 0, Width = 336,
                Checked = hayProducto,
                Enabled = hayProducto
            };
            pnlDestino.Controls.Add(_rbProducto);

            _rbVenta = new RadioButton
            {
                Text = "Toda la venta",
                Left = 0, Top = 26, Width = 336,
                Checked = !hayProducto
            };
            pnlDestino.Controls.Add(_rbVenta);

            Controls.Add(new Label
            {
                Text = "Tipo de descuento:",
                Left = 20, Top = 102, Width = 340,
                ForeColor = UiTheme.TextoSuave
            });

            // Percentage is the default type.
            _rbPorc = new RadioButton { Text = "Porcentaje (%)", Left = 0, Top = 0, Width = 160, Checked = true };
            _rbMonto = new RadioButton { Text = "Cantidad ($)", Left = 176, Top = 0, Width = 160 };
            pnlTipo.Controls.Add(_rbPorc);
            pnlTipo.Controls.Add(_rbMonto);

            Controls.Add(new Label { Text = "Valor:", Left = 20, Top = 170, Width = 60 });
            _txtValor = new TextBox { Left = 84, Top = 162, Width = 270, Height = 30, Font = UiTheme.FuenteGrande };
            Controls.Add(_txtValor);

            var btnOk = new Button { Text = "Aplicar (Enter)", Left = 20, Top = 214, Width = 220, Height = 46 };
            UiTheme.EstiloBoton(btnOk, UiTheme.Exito);
            btnOk.Click += (_, __) => Aceptar();

            // Cancel closes through its DialogResult without calling Aceptar, so Valor stays at
            // zero.
            var btnCancel = new Button { Text = "Cancelar", Left = 252, Top = 214, Width = 104, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);

            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            // Enter runs Aceptar through the OK button, and Escape cancels.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Focus goes to the value box once the dialog is visible, so the user can type right
            // away.
            Shown += (_, __) => _txtValor.Focus();
        }

        /// <summary>
        /// Keeps the product name on one line: a 30-character name shows its first 28 characters
        /// plus an ellipsis, and null or empty gives an empty string.
        /// </summary>
        private static string Recorta(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > 28 ? s.Substring(0, 28) + "…" : s;
        }

        private void Aceptar()
        {
            decimal v;
            // "$" and "%" are removed so "15%" or "$20" parse; the current culture decides the
            // decimal and thousands separators, negatives are rejected, and zero is accepted.
            if (!decimal.TryParse((_txtValor.Text ?? "").Replace("$", "").Replace("%", "").Trim(),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out v)
                || v < 0)
            {
                MessageBox.Show("Escribe un valor válido.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Percentages are capped at 100, while amounts in pesos have no upper limit here.
            if (EsPorcentaje && v > 100)
            {
                MessageBox.Show("El porcentaje no puede ser mayor a 100.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Valor is set before DialogResult so the caller sees it as soon as ShowDialog returns
            // OK.
            Valor = v;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
