/*
 * A modal dialog that collects a description, price and quantity for an item that is not taken
 * from the catalog. It validates the three fields and only then sets the read-only properties. The
 * caller should read Descripcion, Precio and Cantidad only after ShowDialog returns OK; otherwise
 * they stay at their defaults.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>Captura un producto «genérico»: no está en el catálogo.</summary>
    public class ProductoComunForm : Form
    {
        private TextBox _txtDesc, _txtPrecio, _txtCant;
        public string Descripcion { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }

        public ProductoComunForm()
        {
            Text = "Producto común";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(360, 280);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // y is a running vertical cursor that each Campo call advances by 66. Labels therefore
            // land at 16, 82 and 148, and the last box ends around 198, above the buttons at 220.
            int y = 16;
            _txtDesc = Campo("Descripción *", ref y, "Producto");
            _txtPrecio = Campo("Precio *", ref y, "");
            _txtCant = Campo("Cantidad *", ref y, "1");

            var ok = new Button { Text = "Agregar", Left = 16, Top = 220, Width = 170, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 194, Top = 220, Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            ok.Click += (s, e) => Aceptar();
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;

            // Focusing on Shown selects the prefilled "Producto", so typing replaces it at once.
            Shown += (s, e) => { _txtDesc.Focus(); _txtDesc.SelectAll(); };
        }

        private TextBox Campo(string etq, ref int y, string val)
        {
            var l = new Label { Text = etq, Left = 16, Top = y, Width = 320 };
            y += 22;
            var t = new TextBox { Left = 16, Top = y, Width = 320, Height = 28, Text = val, Font = UiTheme.FuenteGrande };
            y += 44;
            Controls.Add(l); Controls.Add(t);
            return t;
        }

        private void Aceptar()
        {
            if (string.IsNullOrWhiteSpace(_txtDesc.Text)) { MessageBox.Show("La descripción es obligatoria.", "Mi Carnicería"); return; }
            // Parsing uses the current culture, so the decimal separator follows the regional
            // settings. Zero and negative values are rejected, and each failure shows a message
            // and returns while the dialog stays open.
            if (!decimal.TryParse(_txtPrecio.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var precio) || precio <= 0)
            { MessageBox.Show("Precio inválido.", "Mi Carnicería"); return; }
            if (!decimal.TryParse(_txtCant.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var cantidad) || cantidad <= 0)
            { MessageBox.Show("Cantidad inválida.", "Mi Carnicería"); return; }
            // The properties are set only after all three checks pass, and the description is
            // trimmed.
            Descripcion = _txtDesc.Text.Trim(); Precio = precio; Cantidad = cantidad;
            // Setting DialogResult makes ShowDialog return OK. The Cancel button closes with
            // Cancel through its own DialogResult.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
