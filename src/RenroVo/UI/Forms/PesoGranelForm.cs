/*
 * Dialog that captures a weight for a bulk product and shows the amount to charge. The kilos box
 * may start with a weight from the caller, and each edit recomputes the amount from the fixed
 * price per kilo. When a scale reader is given, a timer polls it every 300 ms into a label, but
 * the box changes only when Tomar báscula copies the reading. Aceptar validates the box and
 * exposes the value through Kilos with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Captura los kilos de un producto a granel: se teclean o se toman de la báscula, que se lee
    /// en vivo mientras la ventana está abierta.
    /// </summary>
    public class PesoGranelForm : Form
    {
        private readonly decimal _precio;
        private readonly Func<decimal> _leerBascula;
        /// <summary>
        /// Polls the scale every 300 ms; it is started only when a reader exists and is disposed
        /// when the form closes.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 300 };
        private TextBox _txtKilos;
        private Label _lblImporte, _lblBascula;

        /// <summary>Kilos capturados; solo válido si la ventana aceptó.</summary>
        public decimal Kilos { get; private set; }

        public PesoGranelForm(string nombre, decimal precio, decimal peso, Func<decimal> leerBascula = null)
        {
            _precio = precio;
            _leerBascula = leerBascula;

            Text = "Venta a granel";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 300);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = nombre, Left = 20, Top = 14, Width = 380, Height = 28, Font = UiTheme.FuenteGrande, AutoEllipsis = true });
            Controls.Add(new Label { Text = UiTheme.Money(precio) + " por kg", Left = 20, Top = 44, Width = 380, ForeColor = UiTheme.TextoSuave });
            Controls.Add(new Label { Text = "Kilos", Left = 20, Top = 84, Width = 80 });
            // Con báscula el peso leído llega ya escrito; sin peso, el campo queda vacío.
            _txtKilos = new TextBox { Left = 110, Top = 78, Width = 150, Font = UiTheme.FuenteGrande, Text = peso > 0 ? peso.ToString("0.000", CultureInfo.CurrentCulture) : "" };
            // The handler is attached after the initial Text is set, so the starting weight is
            // priced by the Recalcular call at the end of the constructor, once _lblImporte
            // exists.
            _txtKilos.TextChanged += (a, b) => Recalcular();
            Controls.Add(_txtKilos);
            var btnBascula = new Button { Text = "Tomar báscula", Left = 270, Top = 76, Width = 130, Height = 34, Enabled = leerBascula != null };
            UiTheme.EstiloBoton(btnBascula, UiTheme.Acento);
            btnBascula.Click += (a, b) => TomarBascula();
            Controls.Add(btnBascula);
            _lblBascula = new Label { Left = 110, Top = 116, Width = 290, ForeColor = UiTheme.TextoSuave, Text = leerBascula == null ? "Báscula no disponible" : "" };
            Controls.Add(_lblBascula);
            _lblImporte = new Label { Left = 20, Top = 146, Width = 380, Height = 50, Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = UiTheme.Exito };
            Controls.Add(_lblImporte);

            var ok = new Button { Text = "Aceptar (Enter)", Left = 20, Top = 226, Width = 220, Height = 50 };
            var cancelar = new Button { Text = "Cancelar", Left = 250, Top = 226, Width = 150, Height = 50, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            ok.Click += (a, b) => Aceptar();
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;

            if (_leerBascula != null)
            {
                // The live reading only updates this label and never overwrites what the user
                // typed.
                _timer.Tick += (a, b) => _lblBascula.Text = "Báscula: " + _leerBascula().ToString("0.000") + " kg";
                _timer.Start();
            }
            FormClosed += (a, b) => _timer.Dispose();
            Shown += (a, b) => { _txtKilos.Focus(); _txtKilos.SelectAll(); };
            Recalcular();
        }

        /// <summary>
        /// Parsing uses the current culture, so the decimal separator must match it; text that
        /// fails to parse, zero and negative weights all count as invalid.
        /// </summary>
        private bool LeerKilos(out decimal kilos)
            => decimal.TryParse((_txtKilos.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out kilos) && kilos > 0;

        private void Recalcular()
        {
            // Example: 0.750 kg at 189.90 per kg is 142.425, which Math.Round's default to-even
            // rounding turns into 142.42; invalid input shows zero.
            _lblImporte.Text = LeerKilos(out var kilos) ? UiTheme.Money(Math.Round(kilos * _precio, 2)) : UiTheme.Money(0);
        }

        private void TomarBascula()
        {
            // Writing the reading into the box fires TextChanged, which reprices it; a zero or
            // negative reading leaves the box unchanged.
            var peso = _leerBascula();
            if (peso <= 0) { MessageBox.Show(this, "La báscula no marca peso.", "Mi Carnicería"); return; }
            _txtKilos.Text = peso.ToString("0.000", CultureInfo.CurrentCulture);
        }

        private void Aceptar()
        {
            // The OK button has no DialogResult of its own, so an invalid weight keeps the dialog
            // open; Cancel or Escape closes it with Kilos still 0.
            if (!LeerKilos(out var kilos))
            {
                MessageBox.Show(this, "Escriba los kilos (mayor a cero).", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Kilos = kilos;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
