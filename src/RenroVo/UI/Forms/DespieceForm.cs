/*
 * Records how one stock item is broken down into several cut products. The user picks the source
 * item, enters the kilos going in and their total cost, then adds each resulting cut with its
 * kilos. Every change to these inputs or to the cut list calls Refrescar. Refrescar has
 * DespieceCosteo.Repartir fill each cut's cost fields, rebuilds the grid from _cortes, and
 * recomputes loss and expected profit. Guardar validates and sends everything to
 * _s.Despieces.Registrar, then audits the result and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    public class DespieceForm : Form
    {
        /// <summary>
        /// Shared services used here for product search, the supplier list, breakdown registration,
        /// the audit log and the session whose current user is stamped on the record.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// The item being broken down. It stays null until ElegirOrigen gets a selection, and
        /// AgregarCorte and Guardar refuse to proceed while it is null.
        /// </summary>
        private Producto _origen;

        private Label _lblOrigen;
        private TextBox _txtCantidad;
        private TextBox _txtCosto;
        private TextBox _txtNota;
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        private Label _lblResumen;
        private Label _lblUtilidad;

        /// <summary>
        /// Cuts coming out of the origin, in the order they were added. This list is the single
        /// source for the grid: RefrescarInterno re-adds one row per entry, and Quitar removes by
        /// row index, so row i must always be _cortes[i].
        /// </summary>
        private readonly List<DespieceSalida> _cortes = new List<DespieceSalida>();

        public DespieceForm(AppServices s)
        {
            _s = s;
            // The controls must exist before Refrescar runs, because it writes the summary labels
            // and its error handler writes _lblUtilidad.
            ConstruirUi();
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Despiece de canal o pieza";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 164, Padding = new Padding(12) };

            var btnOrigen = new Button { Text = "Elegir pieza…", Left = 12, Top = 10, Width = 150, Height = 32 };
            UiTheme.EstiloBoton(btnOrigen, UiTheme.Acento);
            btnOrigen.Click += (a, b) => ElegirOrigen();
            header.Controls.Add(btnOrigen);

            _lblOrigen = new Label
            {
                Left = 172,
                Top = 16,
                Width = 660,
                Height = 24,
                Text = "(ninguna pieza seleccionada)",
                ForeColor = UiTheme.TextoSuave,
                AutoEllipsis = true
            };
            header.Controls.Add(_lblOrigen);

            header.Controls.Add(new Label { Text = "Kilos que entran:", Left = 12, Top = 58, Width = 130 });
            _txtCantidad = new TextBox { Left = 146, Top = 54, Width = 100 };
            // Each keystroke in the kilos or cost box recomputes the summary; the note box has no
            // handler because it feeds no total.
            _txtCantidad.TextChanged += (a, b) => Refrescar();
            header.Controls.Add(_txtCantidad);

            header.Controls.Add(new Label { Text = "Costo total:", Left = 266, Top = 58, Width = 90 });
            _txtCosto = new TextBox { Left = 358, Top = 54, Width = 110 };
            _txtCosto.TextChanged += (a, b) => Refrescar();
            header.Controls.Add(_txtCosto);

            header.Controls.Add(new Label { Text = "Nota:", Left = 490, Top = 58, Width = 44 });
            _txtNota = new TextBox { Left = 538, Top = 54, Width = 294 };
            header.Controls.Add(_txtNota);

            header.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 94, Width = 130 });
            _cboProveedor = new ComboBox
            {
                Left = 146,
                Top = 90,
                Width = 322,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // This first entry carries a null Id, so choosing it saves the breakdown without a
            // supplier.
            _cboProveedor.Items.Add(new ItemProveedor(null, "(no lo sé / varios)"));
            // If listing suppliers throws, the combo keeps only the null entry and the form still
            // opens.
            try
            {
                foreach (var p in _s.Proveedores.Listar(true))
                    _cboProveedor.Items.Add(new ItemProveedor(p.Id, p.Nombre));
            }
            catch
            {
                // Un proveedor ausente no impide despiezar.
            }
            _cboProveedor.SelectedIndex = 0;
            header.Controls.Add(_cboProveedor);

            header.Controls.Add(new Label
            {
                Left = 12,
                Top = 130,
                Width = 820,
                Height = 22,
                ForeColor = UiTheme.TextoSuave,
                Text = "El costo se reparte entre los cortes según su valor de venta, no por kilo: así el hueso no carga con el costo del bistec."
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Corte", "Corte", 300, false));
            _grid.Columns.Add(Col("Cantidad", "Kilos", 90, true));
            _grid.Columns.Add(Col("Precio", "Precio venta", 120, true));
            _grid.Columns.Add(Col("Costo", "Costo asignado", 140, true));
            _grid.Columns.Add(Col("CostoKg", "Costo por kilo", 130, true));
            _grid.Columns.Add(Col("Margen", "Margen por kilo", 130, true));

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 148, Padding = new Padding(12) };

            var btnAgregar = new Button { Text = "Agregar corte (Ins)", Left = 12, Top = 8, Width = 200, Height = 38 };
            UiTheme.EstiloBoton(btnAgregar, UiTheme.Primario);
            btnAgregar.Click += (a, b) => AgregarCorte();
            pie.Controls.Add(btnAgregar);

            var btnQuitar = new Button { Text = "Quitar", Left = 224, Top = 8, Width = 110, Height = 38 };
            UiTheme.EstiloBoton(btnQuitar, UiTheme.TextoSuave);
            btnQuitar.Click += (a, b) => Quitar();
            pie.Controls.Add(btnQuitar);

            _lblResumen = new Label
            {
                Left = 350,
                Top = 6,
                Width = 486,
                Height = 42,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = UiTheme.Texto
            };
            pie.Controls.Add(_lblResumen);

            _lblUtilidad = new Label
            {
                Left = 350,
                Top = 52,
                Width = 486,
                Height = 34,
                TextAlign = ContentAlignment.MiddleRight,
                Font = UiTheme.FuenteGrande
            };
            pie.Controls.Add(_lblUtilidad);

            var btnGuardar = new Button { Text = "Guardar despiece", Left = 12, Top = 94, Width = 200, Height = 44 };
            UiTheme.EstiloBoton(btnGuardar);
            btnGuardar.Click += (a, b) => Guardar();
            pie.Controls.Add(btnGuardar);

            var btnCancelar = new Button
            {
                Text = "Cancelar",
                Left = 224,
                Top = 94,
                Width = 110,
                Height = 44,
                DialogResult = DialogResult.Cancel
            };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            pie.Controls.Add(btnCancelar);

            // The Fill grid is added before the Top and Bottom panels. WinForms docks later-added
            // controls first, so the panels take their edges and the grid gets the space between
            // them.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(header);
            // Escape triggers this button, which closes the dialog with DialogResult.Cancel
            // without saving anything.
            CancelButton = btnCancelar;

            // KeyPreview lets the form see Insert even while a text box or the grid has focus.
            KeyPreview = true;
            KeyDown += (a, e) =>
            {
                if (e.KeyCode == Keys.Insert) AgregarCorte();
            };
        }

        /// <summary>
        /// Builds one text column. The right flag is set for numeric columns so their figures align
        /// on the right, and the Corte column fills whatever width the fixed columns leave.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (name == "Corte")
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right)
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Sets the source item from the product search dialog. Cancelling the dialog leaves the
        /// previous origin and all inputs unchanged.
        /// </summary>
        private void ElegirOrigen()
        {
            Producto p = null;
            using (var dlg = new BuscarProductoForm(_s))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) p = dlg.Seleccionado;
            }
            if (p == null) return;

            _origen = p;
            _lblOrigen.Text = p.Nombre + "   ·   hay " + p.Existencia.ToString("0.###") + " " + p.Unidad +
                              "   ·   costo " + UiTheme.Money(p.Costo) + " por " + p.Unidad;
            _lblOrigen.ForeColor = UiTheme.Texto;

            // Sugerir la cantidad y el costo del inventario para no capturarlos otra vez.
            if (_txtCantidad.Text.Trim().Length == 0)
                _txtCantidad.Text = p.Existencia.ToString("0.###");
            // Setting _txtCantidad.Text above already fired Refrescar through TextChanged.
            // SugerirCosto runs after that so it reads the kilos just filled in, and the final
            // Refrescar covers the case where neither text box changed.
            SugerirCosto();
            Refrescar();
        }

        /// <summary>
        /// Fills the cost box with kilos times the origin's unit cost, rounded to cents; for
        /// example, 12.5 kg at 80 per kg writes 1000.00. It replaces any cost already typed, and
        /// does nothing when the kilos or the unit cost are zero or unreadable.
        /// </summary>
        private void SugerirCosto()
        {
            var cantidad = Leer(_txtCantidad);
            if (_origen != null && cantidad > 0 && _origen.Costo > 0)
                _txtCosto.Text = Math.Round(cantidad * _origen.Costo, 2).ToString("0.00");
        }

        /// <summary>
        /// Adds one output cut. The source item itself is rejected, and so is a product already in
        /// the list, so each product appears at most once.
        /// </summary>
        private void AgregarCorte()
        {
            if (_origen == null)
            {
                MessageBox.Show("Primero elija la pieza que va a despiezar.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Producto p = null;
            using (var dlg = new BuscarProductoForm(_s))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) p = dlg.Seleccionado;
            }
            if (p == null) return;

            if (p.Id == _origen.Id)
            {
                MessageBox.Show("Un corte no puede ser la misma pieza que está despiezando.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_cortes.Exists(x => x.ProductoId == p.Id))
            {
                MessageBox.Show("Ese corte ya está en la lista; cambie su cantidad en vez de agregarlo dos veces.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var cantidad = PromptForm.Numero(this, "Kilos",
                "¿Cuántos kilos salieron de " + p.Nombre + "?", 0);
            // A cancelled prompt gives null. Null, zero and negative kilos all return without
            // touching the list.
            if (cantidad == null || cantidad <= 0) return;

            _cortes.Add(new DespieceSalida
            {
                ProductoId = p.Id,
                ProductoNombre = p.Nombre,
                Cantidad = cantidad.Value,
                // El precio del momento: si luego cambia, lo que va registrado es lo que se esperaba.
                PrecioVenta = p.PrecioVenta
            });
            Refrescar();
        }

        /// <summary>
        /// Removes the cut under the grid's current row. The bounds check skips any row past the
        /// end of the list, so only rows backed by a cut are removed.
        /// </summary>
        private void Quitar()
        {
            if (_grid.CurrentRow == null) return;
            var i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _cortes.Count) return;
            _cortes.RemoveAt(i);
            Refrescar();
        }

        /// <summary>
        /// Parses a text box as a decimal in the current culture. Empty or unreadable text reads as
        /// 0, which callers treat as nothing entered rather than as an error.
        /// </summary>
        private static decimal Leer(TextBox t)
        {
            decimal v;
            return decimal.TryParse(t.Text.Trim(), out v) ? v : 0;
        }

        /// <summary>
        /// Runs on every input change, so any exception from the recalculation is shown in the
        /// profit label in the danger color instead of escaping the event handler.
        /// </summary>
        private void Refrescar()
        {
            try { RefrescarInterno(); }
            catch (Exception ex)
            {
                _lblUtilidad.Text = ex.Message;
                _lblUtilidad.ForeColor = UiTheme.Peligro;
            }
        }

        private void RefrescarInterno()
        {
            var entra = Leer(_txtCantidad);
            var costoTotal = Leer(_txtCosto);

            // El costo se reparte según el valor de venta de cada corte, así que la
            // utilidad de cada uno es su precio menos su propio costo asignado.
            DespieceCosteo.Repartir(_cortes, costoTotal > 0 ? costoTotal : 0);

            // The cost columns show the CostoAsignado and CostoUnitario that Repartir left on each
            // cut; a negative typed cost is passed to it as 0. Rows are rebuilt from scratch so
            // they match _cortes after any add or removal.
            _grid.Rows.Clear();
            decimal salen = 0, valorVenta = 0;
            foreach (var c in _cortes)
            {
                // Margin per kilo is sale price minus the cut's cost per kilo. For example, a
                // price of 150 against a cost of 160 gives -10, and that row is painted red.
                var margenKg = c.PrecioVenta - c.CostoUnitario;
                var i = _grid.Rows.Add(c.ProductoNombre,
                    c.Cantidad.ToString("0.###"),
                    UiTheme.Money(c.PrecioVenta),
                    UiTheme.Money(c.CostoAsignado),
                    UiTheme.Money(c.CostoUnitario),
                    UiTheme.Money(margenKg));
                // Un margen por kilo negativo no puede pasar desapercibido: ese corte
                // se vende más barato de lo que cuesta entero.
                if (margenKg < 0)
                    _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;

                salen += c.Cantidad;
                valorVenta += c.Cantidad * c.PrecioVenta;
            }

            // Loss is kilos in minus kilos out: 100 kg in and 70 kg out gives 30 kg, or 30%. With
            // no kilos entered, entra is 0 and the percentage shows 0 instead of dividing by zero.
            var merma = entra - salen;
            var pct = entra > 0 ? Math.Round(merma * 100m / entra, 2) : 0m;
            _lblResumen.Text = "Entran " + entra.ToString("0.###") + " kg   ·   salen " + salen.ToString("0.###") + " kg" +
                               Environment.NewLine + "Merma " + merma.ToString("0.###") + " kg (" + pct.ToString("0.##") + "%)" +
                               "   ·   valor de venta " + UiTheme.Money(valorVenta);
            // Cuts weighing more than what went in point to a capture error, so the profit line is
            // replaced by a warning.
            if (merma < 0)
            {
                _lblResumen.ForeColor = UiTheme.Peligro;
                _lblUtilidad.Text = "Los cortes suman más de lo que entró";
                _lblUtilidad.ForeColor = UiTheme.Peligro;
            }
            else
            {
                _lblResumen.ForeColor = UiTheme.Texto;
                // Expected profit compares total sale value with the full typed cost. For example,
                // 10 kg at 150 is 1500, and against a cost of 1200 it shows 300 in the success
                // color.
                var utilidad = valorVenta - costoTotal;
                _lblUtilidad.Text = "Utilidad esperada: " + UiTheme.Money(utilidad);
                _lblUtilidad.ForeColor = utilidad >= 0 ? UiTheme.Exito : UiTheme.Peligro;
            }
        }

        /// <summary>
        /// Checks that an origin and at least one cut are present, asks for confirmation on a high
        /// loss, then registers, audits and closes with OK. An exception from registration or audit
        /// shows its message and leaves the form open with its data intact.
        /// </summary>
        private void Guardar()
        {
            if (_origen == null)
            {
                MessageBox.Show("Elija la pieza que va a despiezar.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_cortes.Count == 0)
            {
                MessageBox.Show("Agregue al menos un corte de salida.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var entra = Leer(_txtCantidad);
            var costo = Leer(_txtCosto);

            decimal salen = 0;
            foreach (var c in _cortes) salen += c.Cantidad;
            var merma = entra - salen;

            // Una merma muy alta casi siempre es una cantidad mal capturada, y si pasa
            // desapercibida se convierte en inventario "perdido" que nunca se encuentra.
            if (entra > 0 && merma > 0 && merma / entra > 0.35m)
            {
                // Reached when the loss exceeds 35% of the input. For example, 100 kg in and 60 kg
                // out gives 40 kg, a ratio of 0.4, so the user must answer Yes to go on.
                var r = MessageBox.Show("La merma sería de " + merma.ToString("0.###") + " kg, el " +
                                        Math.Round(merma * 100m / entra, 1).ToString("0.#") +
                                        "% de la pieza.\n\n¿Están bien capturadas las cantidades?",
                    "Merma muy alta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }

            try
            {
                // Every combo item is an ItemProveedor and one is always selected; the
                // unknown-supplier entry passes a null Id.
                var prov = _cboProveedor.SelectedItem as ItemProveedor;
                var d = _s.Despieces.Registrar(_origen.Id, entra, costo, _cortes, _txtNota.Text.Trim(),
                    _s.Session.UsuarioActual.Id, prov == null ? (int?)null : prov.Id);

                // The audit text is built from the record Registrar returned, not from the text
                // boxes.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "despiece", "despieces", d.Id.ToString(),
                    "Despiece #" + d.Id + " de " + d.ProductoOrigen + ": " + d.CantidadOrigen.ToString("0.###") +
                    " kg en " + d.Salidas.Count + " cortes, merma " + d.Merma.ToString("0.###") + " kg");

                MessageBox.Show("Despiece registrado.\n\nSalieron " + d.CantidadSalida.ToString("0.###") + " kg en " +
                                d.Salidas.Count + " cortes.\nMerma: " + d.Merma.ToString("0.###") + " kg (" +
                                d.MermaPorcentaje.ToString("0.##") + "%).\nUtilidad esperada: " +
                                UiTheme.Money(d.UtilidadEsperada) + ".",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult to OK tells the caller of ShowDialog that a breakdown was
                // saved.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Combo entry pairing a supplier Id with its name; the combo displays the ToString result.
        /// </summary>
        private class ItemProveedor
        {
            private readonly string _nombre;
            public int? Id { get; private set; }
            public ItemProveedor(int? id, string nombre) { Id = id; _nombre = nombre; }
            public override string ToString() { return _nombre; }
        }
    }
}
