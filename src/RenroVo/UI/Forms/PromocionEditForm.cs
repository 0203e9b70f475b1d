/*
 * Dialog that creates or edits a promotion by writing the form's values into a Promocion object
 * and handing it to the promotions service. A null promotion means creating one, which starts
 * active with an empty price. The product comes from the product search dialog, and each date is
 * optional through the checkbox on its picker. Guardar converts the price and dates, saves, and
 * closes with DialogResult.OK; any exception keeps the dialog open and shows its message.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Alta o cambio de una promoción: precio especial de un producto, con fechas opcionales.</summary>
    public class PromocionEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Promocion _promocion;
        private readonly bool _esNueva;
        private readonly TextBox _txtNombre, _txtPrecio;
        private readonly Label _lblProducto;
        private readonly CheckBox _chkActiva;
        private readonly DateTimePicker _dtDesde, _dtHasta;

        public PromocionEditForm(AppServices s, Promocion promocion)
        {
            _s = s;
            _esNueva = promocion == null;
            // When editing, the caller's object is changed in place: ElegirProducto and Guardar
            // write into it even if saving later fails or the dialog is cancelled.
            _promocion = promocion ?? new Promocion { Activa = true };

            Text = _esNueva ? "Nueva promoción" : "Editar promoción";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 400);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Nombre *", Left = 24, Top = 16, Width = 372 });
            _txtNombre = new TextBox { Left = 24, Top = 38, Width = 372, Text = _promocion.Nombre };
            Controls.Add(new Label { Text = "Producto *", Left = 24, Top = 76, Width = 372 });
            // A ProductoId above zero marks a chosen product; otherwise the label asks the user to
            // pick one.
            _lblProducto = new Label { Left = 24, Top = 102, Width = 240, Height = 24, AutoEllipsis = true, Text = _promocion.ProductoId > 0 ? _promocion.ProductoNombre : "(elige un producto)" };
            var btnProducto = new Button { Text = "Elegir…", Left = 276, Top = 96, Width = 120, Height = 32 };
            UiTheme.EstiloBoton(btnProducto, UiTheme.Acento);
            btnProducto.Click += (a, b) => ElegirProducto();
            Controls.Add(new Label { Text = "Precio de promoción *", Left = 24, Top = 140, Width = 372 });
            // A new promotion starts with an empty price box instead of showing 0.00.
            _txtPrecio = new TextBox { Left = 24, Top = 162, Width = 160, Text = _esNueva ? "" : _promocion.PrecioPromo.ToString("0.00", CultureInfo.CurrentCulture) };
            _chkActiva = new CheckBox { Text = "Activa", Left = 24, Top = 200, Width = 200, Checked = _promocion.Activa };
            // Sin marcar, la fecha no limita la promoción.
            Controls.Add(new Label { Text = "Desde", Left = 24, Top = 236, Width = 180 });
            _dtDesde = Fecha(24, _promocion.Desde);
            Controls.Add(new Label { Text = "Hasta", Left = 216, Top = 236, Width = 180 });
            _dtHasta = Fecha(216, _promocion.Hasta);

            var ok = new Button { Text = "Guardar", Left = 24, Top = 336, Width = 180, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 216, Top = 336, Width = 180, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            ok.Click += (a, b) => Guardar();
            Controls.AddRange(new Control[] { _txtNombre, _lblProducto, btnProducto, _txtPrecio, _chkActiva, _dtDesde, _dtHasta, ok, cancelar });
            AcceptButton = ok; CancelButton = cancelar;
        }

        /// <summary>
        /// Builds one picker at the given left edge; a missing date shows today but starts
        /// unchecked, so the date stays optional until the user ticks it.
        /// </summary>
        private DateTimePicker Fecha(int left, DateTime? valor)
        {
            return new DateTimePicker
            {
                Left = left, Top = 258, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true,
                Value = valor ?? DateTime.Today, Checked = valor.HasValue
            };
        }

        private void ElegirProducto()
        {
            using (var f = new BuscarProductoForm(_s))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Seleccionado == null) return;
                _promocion.ProductoId = f.Seleccionado.Id;
                _promocion.ProductoNombre = f.Seleccionado.Nombre;
                _lblProducto.Text = f.Seleccionado.Nombre + "   (" + UiTheme.Money(f.Seleccionado.PrecioVenta) + ")";
                // A name is suggested only when the box is blank or whitespace, so a typed name is
                // kept.
                if (string.IsNullOrWhiteSpace(_txtNombre.Text)) _txtNombre.Text = "Promo " + f.Seleccionado.Nombre;
            }
        }

        private void Guardar()
        {
            try
            {
                // Currency signs and spaces are stripped before parsing, so "$ 45.50" becomes
                // "45.50"; the decimal separator still follows the current culture.
                var txt = (_txtPrecio.Text ?? "").Replace("$", "").Replace(" ", "").Trim();
                if (!decimal.TryParse(txt, NumberStyles.Number, CultureInfo.CurrentCulture, out var precio))
                    throw new ArgumentException("El precio de promoción debe ser un número.");
                _promocion.Nombre = (_txtNombre.Text ?? "").Trim();
                _promocion.PrecioPromo = precio;
                _promocion.Activa = _chkActiva.Checked;
                // Desde is cut to midnight of the chosen day; Hasta, below, becomes the next
                // midnight minus one tick, which is 23:59:59.9999999 of its own day.
                _promocion.Desde = _dtDesde.Checked ? _dtDesde.Value.Date : (DateTime?)null;
                // Hasta cubre todo ese día.
                _promocion.Hasta = _dtHasta.Checked ? _dtHasta.Value.Date.AddDays(1).AddTicks(-1) : (DateTime?)null;
                // Crear returns the new Id, which is stored on the object; an existing promotion
                // is updated by its Id.
                if (_esNueva) _promocion.Id = _s.Promociones.Crear(_promocion);
                else _s.Promociones.Actualizar(_promocion);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Parse errors and service errors share this message box, and the dialog stays
                // open for correction.
                MessageBox.Show(this, ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
